using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.IWExportToRevit
{
    /// <summary>
    /// To help layout and build rebar bundles
    /// </summary>
    public class LoftedGeometry
    {
        GeometryObject _geometry;

        XYZ _startPlanePoint;
        XYZ _startPlaneNormal;

        XYZ _endPlanePoint;
        XYZ _endPlaneNormal;

        private const double DOT_TOLERANCE = 0.001;

        /// <summary>
        /// startIndex and endIndex index both origins and normals. If the loft fails or endIndex is
        /// out of range, the plane fields stay null and GE then returns false.
        /// </summary>
        public LoftedGeometry(Generator generator, List<XYZ> normals, List<XYZ> origins, int startIndex, int endIndex, bool exterior, List<CurveLoop> profileLoops, ElementId graphicsStyleId, ElementId materialId, string logError)
        {
            // This solid is what we'll lay out
            _geometry = generator.CreateDirectLoft(profileLoops, graphicsStyleId, materialId, logError);

            // This is the extent of the bundle is lengthwise terms, constrained to the start/end
            // indices passed in from the global lists of normal and origin.
            if (_geometry != null && endIndex < Math.Min(origins.Count, normals.Count))
            {
                _startPlanePoint = origins[startIndex];
                _startPlaneNormal = normals[startIndex];

                _endPlanePoint = origins[endIndex];
                _endPlaneNormal = normals[endIndex];
            }
        }

        public GeometryObject Geometry { get { return _geometry; } }

        public XYZ StartPlanePoint { get{ return _startPlanePoint; } set { _startPlanePoint = value; } }
        public XYZ StartPlaneNormal { get{ return _startPlaneNormal; } set { _startPlaneNormal = value; } }

        public XYZ EndPlanePoint { get { return _endPlanePoint; } set { _endPlanePoint = value; } }
        public XYZ EndPlaneNormal { get{ return _endPlaneNormal; } set { _endPlaneNormal = value; } }

        /// <summary>
        /// Test to see if the two planes unique to each of these bundles overlap.
        /// This test will see a bundle intersecting with a one adjacent to it, which
        /// are OK to overlap at the ends.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Overlaps(LoftedGeometry other)
        {
            // Test this bundle's start plane with the other end point
            if (GE(other))
            {
                return false;
            }

            // Repeat with the bundle order reversed
            if (other.GE(this))
            {
                return false;
            }

            // Overlap is reported only when neither bundle's end point lies on or behind the
            // other's start plane.
            return true;
        }

        /// <summary>
        /// True when other's end point is within DOT_TOLERANCE of this start point, or on or behind
        /// the start plane. Example: start normal (1,0,0) at (5,0,0) and other end at (4,0,0) give
        /// v = (-1,0,0) and dot -1, so true.
        /// </summary>
        public bool GE(LoftedGeometry other)
        {
            if ((_startPlaneNormal is null) || (_startPlanePoint is null) || (other.EndPlanePoint is null))
            {
                return false;
            }

            // Check if this bundle is empty; otherwise normal could be zero length
            if (_startPlaneNormal.GetLength() < DOT_TOLERANCE)
            {
                return false;
            }

            // Get a vector from the start (exterior) plane in this bundle to the underlying
            // plane.
            XYZ v = other.EndPlanePoint - _startPlanePoint;

            // Bundles touching at the ends usually generate an empty vector; avoid dot product problems
            if (v.GetLength() < DOT_TOLERANCE)
            {
                return true;
            }

            if (_startPlaneNormal.DotProduct(v) < DOT_TOLERANCE)
            {
                return true;
            }
            return false;
        }
    }
}
