// Stand-in for the Revit API (Autodesk.Revit.DB): geometry objects, lofted and tessellated solids, meshes and booleans.
// The geometry kernel is not rebuilt: a solid keeps what it was made from (loops, faces or a source file) and the cuts
// applied to it; transforms act on all of it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class GeometryObject
    {
        internal abstract GeometryObject Transformed(Transform transform);
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects)
        {
            _objects = objects.ToList();
        }

        public GeometryElement GetTransformed(Transform transform) => (GeometryElement)Transformed(transform);

        internal override GeometryObject Transformed(Transform transform) => new GeometryElement(_objects.Select(o => o.Transformed(transform)));

        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Options
    {
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public class Solid : GeometryObject
    {
        internal List<CurveLoop> Loops = new List<CurveLoop>();
        internal List<XYZ[]> Faces = new List<XYZ[]>();
        internal string Source;
        internal List<Solid> Cuts = new List<Solid>();
        internal ElementId MaterialId;

        internal Solid Copy(Transform transform) => new Solid
        {
            Loops = Loops.Select(l => l.Transformed(transform)).ToList(),
            Faces = Faces.Select(f => f.Select(transform.OfPoint).ToArray()).ToList(),
            Source = Source,
            Cuts = Cuts.Select(c => c.Copy(transform)).ToList(),
            MaterialId = MaterialId
        };

        internal override GeometryObject Transformed(Transform transform) => Copy(transform);

        public override string ToString()
        {
            string made = Source != null ? "body of " + Source : Loops.Count > 0 ? $"loft through {Loops.Count} loops" : $"{Faces.Count} faces";
            return $"Solid ({made}, {Cuts.Count} cuts)";
        }
    }

    public class Mesh : GeometryObject
    {
        internal List<XYZ[]> Triangles;

        internal Mesh(List<XYZ[]> triangles)
        {
            Triangles = triangles;
        }

        public int NumTriangles => Triangles.Count;

        internal override GeometryObject Transformed(Transform transform) => new Mesh(Triangles.Select(f => f.Select(transform.OfPoint).ToArray()).ToList());

        public override string ToString() => $"Mesh ({NumTriangles} triangles)";
    }

    public class SolidOptions
    {
        /// <summary>
        /// The graphics style id is ignored and only the material is kept, unlike Revit, whose
        /// SolidOptions also stores it as GraphicsStyleId.
        /// </summary>
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId)
        {
            MaterialId = materialId;
        }

        public ElementId MaterialId { get; }
    }

    public static class GeometryCreationUtilities
    {
        // A loft needs two or more closed planar loops, each off the plane of the one before.
        public static Solid CreateLoftGeometry(IList<CurveLoop> profileLoops, SolidOptions solidOptions)
        {
            if (profileLoops.Count < 2)
            {
                throw new ArgumentException("A loft needs at least two profile loops.");
            }
            Plane previous = null;
            foreach (CurveLoop loop in profileLoops)
            {
                if (loop.IsOpen())
                {
                    throw new ArgumentException("A profile loop is open.");
                }
                Plane plane = loop.GetPlane();
                if (previous != null && loop.Points.All(p => Math.Abs(previous.Normal.DotProduct(p - previous.Origin)) <= Curve.Tolerance))
                {
                    throw new ArgumentException("Two consecutive profile loops lie in one plane.");
                }
                previous = plane;
            }
            return new Solid { Loops = profileLoops.ToList(), MaterialId = solidOptions.MaterialId };
        }
    }

    /// <summary>
    /// Only Difference is defined in this stub, while Revit's enumeration also offers Union and
    /// Intersect.
    /// </summary>
    public enum BooleanOperationsType
    {
        Difference
    }

    public static class BooleanOperationsUtils
    {
        // The result is the first solid with the second recorded as a cut.
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            if (solid0 == null || solid1 == null)
            {
                throw new ArgumentNullException(solid0 == null ? nameof(solid0) : nameof(solid1));
            }
            // The operation type is ignored and no geometry is computed, whereas Revit returns the
            // actual result of the boolean operation.
            Solid result = solid0.Copy(Transform.Identity);
            result.Cuts.Add(solid1);
            return result;
        }
    }

    public class TessellatedFace
    {
        internal XYZ[] Vertices;
        internal ElementId MaterialId;

        public TessellatedFace(IList<XYZ> outerLoop, ElementId materialId)
        {
            Vertices = outerLoop.ToArray();
            MaterialId = materialId;
        }
    }

    public enum TessellatedShapeBuilderTarget
    {
        Solid,
        Mesh
    }

    public enum TessellatedShapeBuilderFallback
    {
        Abort,
        Mesh
    }

    public class TessellatedShapeBuilderResult
    {
        private readonly IList<GeometryObject> _objects;

        internal TessellatedShapeBuilderResult(IList<GeometryObject> objects)
        {
            _objects = objects;
        }

        public IList<GeometryObject> GetGeometricalObjects() => _objects;
    }

    public class TessellatedShapeBuilder
    {
        private readonly List<List<TessellatedFace>> _faceSets = new List<List<TessellatedFace>>();
        private List<TessellatedFace> _openSet;
        private TessellatedShapeBuilderResult _result;

        public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.Solid;
        public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;
        /// <summary>
        /// Build never reads this style in this stub, whereas Revit assigns it to the geometry it
        /// builds.
        /// </summary>
        public ElementId GraphicsStyleId { get; set; }

        /// <summary>
        /// The isSolid argument is ignored here, while in Revit it says whether the set is meant to
        /// enclose a volume; Build decides from the faces alone.
        /// </summary>
        public void OpenConnectedFaceSet(bool isSolid)
        {
            _openSet = new List<TessellatedFace>();
            _faceSets.Add(_openSet);
        }

        public void AddFace(TessellatedFace face)
        {
            if (_openSet == null)
            {
                throw new InvalidOperationException("No connected face set is open.");
            }
            _openSet.Add(face);
        }

        public void CloseConnectedFaceSet() => _openSet = null;

        // Each face set becomes a solid when its faces close (every edge shared by exactly two
        // faces), otherwise a mesh; with the Abort fallback an open set fails the build.
        public void Build()
        {
            _result = null;
            var objects = new List<GeometryObject>();
            foreach (List<TessellatedFace> set in _faceSets)
            {
                List<XYZ[]> faces = set.Select(f => f.Vertices).ToList();
                bool solid = Target == TessellatedShapeBuilderTarget.Solid && IsClosed(faces);
                if (!solid && Target == TessellatedShapeBuilderTarget.Solid && Fallback == TessellatedShapeBuilderFallback.Abort)
                {
                    throw new InvalidOperationException("The faces do not form a closed solid.");
                }
                ElementId materialId = set.Count > 0 ? set[0].MaterialId : null;
                objects.Add(solid ? new Solid { Faces = faces, MaterialId = materialId } : (GeometryObject)new Mesh(faces));
            }
            _result = new TessellatedShapeBuilderResult(objects);
        }

        public TessellatedShapeBuilderResult GetBuildResult() => _result ?? throw new InvalidOperationException("The shape has not been built.");

        private static bool IsClosed(List<XYZ[]> faces)
        {
            Func<XYZ, string> key = p => $"{Math.Round(p.X * 1e6)},{Math.Round(p.Y * 1e6)},{Math.Round(p.Z * 1e6)}";
            var edges = new Dictionary<string, int>();
            foreach (XYZ[] face in faces)
            {
                for (int i = 0; i < face.Length; i++)
                {
                    string a = key(face[i]);
                    string b = key(face[(i + 1) % face.Length]);
                    string edge = string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
                    edges[edge] = edges.TryGetValue(edge, out int count) ? count + 1 : 1;
                }
            }
            return faces.Count > 0 && edges.Values.All(c => c == 2);
        }
    }
}
