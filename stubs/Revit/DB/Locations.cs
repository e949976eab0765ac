// Stand-in for the Revit API (Autodesk.Revit.DB): the project location (shared coordinates) and the site's geographic coordinate system.
using System;

namespace Autodesk.Revit.DB
{
    public class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        {
            EastWest = eastWest;
            NorthSouth = northSouth;
            Elevation = elevation;
            Angle = angle;
        }

        /// <summary>
        /// These three are internal here, while Revit exposes EastWest, NorthSouth and Elevation as
        /// public properties like Angle.
        /// </summary>
        internal double EastWest { get; }
        internal double NorthSouth { get; }
        internal double Elevation { get; }
        public double Angle { get; }
    }

    // Shared coordinates of an internal point p: Rotation(Angle) * p + Origin, about the Z axis.
    public class ProjectLocation : Element
    {
        private XYZ _origin = XYZ.Zero;
        private double _angle;

        public ProjectPosition GetProjectPosition(XYZ point)
        {
            XYZ shared = Transform.CreateRotation(XYZ.BasisZ, _angle).OfPoint(point) + _origin;
            return new ProjectPosition(shared.X, shared.Y, shared.Z, _angle);
        }

        // The internal point takes the given shared position.
        public void SetProjectPosition(XYZ point, ProjectPosition position)
        {
            XYZ oldOrigin = _origin;
            double oldAngle = _angle;
            _angle = position.Angle;
            _origin = new XYZ(position.EastWest, position.NorthSouth, position.Elevation) - Transform.CreateRotation(XYZ.BasisZ, _angle).OfPoint(point);
            Document?.LogUndo(() =>
            {
                _origin = oldOrigin;
                _angle = oldAngle;
            });
        }

        // Maps shared coordinates to internal ones.
        public Transform GetTotalTransform() =>
            Transform.CreateRotation(XYZ.BasisZ, -_angle).Multiply(Transform.CreateTranslation(-_origin));
    }

    public class SiteLocation : ElementType
    {
        public string GeoCoordinateSystemDefinition { get; private set; } = "";
        public string GeoCoordinateSystemId { get; private set; } = "";

        // Takes a WKT definition (its id is the first quoted name) or a coordinate system id.
        public void SetGeoCoordinateSystem(string coordinateSystem)
        {
            string text = coordinateSystem?.Trim() ?? "";
            if (text.Length == 0)
            {
                throw new ArgumentException("The coordinate system is empty.", nameof(coordinateSystem));
            }
            string id = text;
            if (text.IndexOf('[') >= 0)
            {
                int start = text.IndexOf('"');
                int end = start < 0 ? -1 : text.IndexOf('"', start + 1);
                if (end < 0)
                {
                    throw new ArgumentException("The coordinate system definition has no name.", nameof(coordinateSystem));
                }
                id = text.Substring(start + 1, end - start - 1);
            }
            string oldDefinition = GeoCoordinateSystemDefinition;
            string oldId = GeoCoordinateSystemId;
            GeoCoordinateSystemDefinition = text;
            GeoCoordinateSystemId = id;
            Document?.LogUndo(() =>
            {
                GeoCoordinateSystemDefinition = oldDefinition;
                GeoCoordinateSystemId = oldId;
            });
        }

        // Compatible when both have the same system: the same id, or the same definition apart from white space.
        public bool IsCompatibleWith(SiteLocation other)
        {
            if (other == null || GeoCoordinateSystemDefinition.Length == 0 || other.GeoCoordinateSystemDefinition.Length == 0)
            {
                return false;
            }
            return GeoCoordinateSystemId == other.GeoCoordinateSystemId
                || Normalize(GeoCoordinateSystemDefinition) == Normalize(other.GeoCoordinateSystemDefinition);
        }

        private static string Normalize(string wkt) => string.Concat(wkt.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();

        public ElementType Duplicate(string name)
        {
            SiteLocation copy = new SiteLocation
            {
                Name = name,
                Category = Category,
                GeoCoordinateSystemDefinition = GeoCoordinateSystemDefinition,
                GeoCoordinateSystemId = GeoCoordinateSystemId
            };
            return Document.AddElement(copy);
        }
    }
}
