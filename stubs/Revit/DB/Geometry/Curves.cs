// Stand-in for the Revit API (Autodesk.Revit.DB): curves (straight lines only), curve loops and curve/reference arrays.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class Curve : GeometryObject
    {
        // Lines, loop joints and planarity are checked to the short curve tolerance.
        internal const double Tolerance = ApplicationServices.Application.ShortCurveToleranceFeet;

        public abstract XYZ GetEndPoint(int index);

        public double Distance(XYZ point) => throw new NotSupportedException();

        public Reference Reference => new Reference();
    }

    public class Line : Curve
    {
        private readonly XYZ _start;
        private readonly XYZ _end;

        private Line(XYZ start, XYZ end)
        {
            _start = start;
            _end = end;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.DistanceTo(endpoint2) < Tolerance)
            {
                throw new ArgumentException("The points are too close to make a line.");
            }
            return new Line(endpoint1, endpoint2);
        }

        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;

        internal override GeometryObject Transformed(Transform transform) => new Line(transform.OfPoint(_start), transform.OfPoint(_end));

        public override string ToString() => $"Line {_start} - {_end}";
    }

    public class CurveLoop
    {
        private readonly List<Curve> _curves = new List<Curve>();

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (Curve curve in curves)
            {
                loop.Append(curve);
            }
            return loop;
        }

        // Curves are appended in order; each must start where the previous one ends.
        public void Append(Curve curve)
        {
            if (_curves.Count > 0 && _curves[_curves.Count - 1].GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) > Curve.Tolerance)
            {
                throw new ArgumentException("The curve is not contiguous with the loop.");
            }
            _curves.Add(curve);
        }

        public bool IsOpen() => _curves.Count < 2 || _curves[_curves.Count - 1].GetEndPoint(1).DistanceTo(_curves[0].GetEndPoint(0)) > Curve.Tolerance;

        internal List<XYZ> Points => _curves.Select(c => c.GetEndPoint(0)).ToList();

        // The plane through the loop (Newell normal, oriented by the loop's direction); throws when
        // the loop has no area or is not planar.
        public Plane GetPlane()
        {
            List<XYZ> points = Points;
            if (_curves.Count > 0)
            {
                points.Add(_curves[_curves.Count - 1].GetEndPoint(1));
            }
            XYZ normal = XYZ.Zero;
            for (int i = 0; i < points.Count; i++)
            {
                normal += points[i].CrossProduct(points[(i + 1) % points.Count]);
            }
            if (normal.GetLength() < Curve.Tolerance * Curve.Tolerance)
            {
                throw new InvalidOperationException("The curve loop does not define a plane.");
            }
            normal = normal.Normalize();
            if (points.Any(p => Math.Abs(normal.DotProduct(p - points[0])) > Curve.Tolerance))
            {
                throw new InvalidOperationException("The curve loop is not planar.");
            }
            return Plane.CreateByNormalAndOrigin(normal, points[0]);
        }

        internal CurveLoop Transformed(Transform transform) => Create(_curves.Select(c => (Curve)c.Transformed(transform)).ToList());
    }

    // Its curves would only be read by the family-editing calls, which are not supported here.
    public class CurveArray
    {
        public void Append(Curve curve) { }
    }

    public class CurveArrArray : IEnumerable
    {
        private readonly List<CurveArray> _arrays = new List<CurveArray>();

        public int Size => _arrays.Count;

        public CurveArray this[int index] => _arrays[index];

        public void Append(CurveArray array) => _arrays.Add(array);

        public IEnumerator GetEnumerator() => _arrays.GetEnumerator();
    }

    public class Reference
    {
    }

    public class ReferenceArray
    {
        public void Append(Reference reference) { }
    }

    public class ReferenceArrayArray
    {
        public int Size { get; private set; }

        public void Append(ReferenceArray array) => Size++;

        public void Clear() => Size = 0;
    }
}
