/*
 * Turns one extrusion's sections into lofted Revit geometry in two stages. The constructor makes
 * each profile of each section a closed loop of straight lines, dropping points closer than the
 * generator's short-curve tolerance. It records a plane, unit normal and origin per loop while
 * plane fitting keeps succeeding, and marks a profile as a crease where a point turns sharply
 * between consecutive profiles. GetGeometries then cuts each section's loops into segments at
 * creases or where normals turn too far. It lofts each segment through LoftedGeometry and adds the
 * result to the solid or void list according to the section's Exterior flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using IWBridge.ShapeImport;
using IWBridge;
using Autodesk.IWExportToRevit.Properties;

namespace Autodesk.IWExportToRevit
{
    public class ParsedExtrusion
    {
        /// <summary>
        /// Indexed by section, then by profile. Curves and Smooth get one entry per profile that
        /// has positions. Planes, Normals and Origins get entries only until plane fitting first
        /// fails in a section, so they can be shorter.
        /// </summary>
        private List<List<CurveLoop>> Curves;
        private List<List<bool>> Smooth;
        private List<List<Plane>> Planes;
        private List<List<XYZ>> Normals;
        private List<List<XYZ>> Origins;
        /// <summary>
        /// Cleared when parsing a section throws, which makes GetGeometries return false.
        /// </summary>
        private bool _parsed = true;
        private Generator _generator;
        private IWBridge.ShapeImport.Extrusion _extrusion;
        private string _elementId;
        private int _extrusionNum;
        /// <summary>
        /// Threshold on the dot product of the unit direction vectors that one position index
        /// follows across consecutive profiles; a value below it marks a crease.
        /// </summary>
        private const double _loftSmoothingTolerance = 0.996;

        
        public ParsedExtrusion(Generator generator, IWBridge.ShapeImport.Extrusion extrusion, string elementId, int extrusionNum)
        {
            _generator = generator;
            _extrusion = extrusion;
            _elementId = elementId;
            _extrusionNum = extrusionNum;

            Curves = new List<List<CurveLoop>>();
            Smooth = new List<List<bool>>();
            Planes = new List<List<Plane>>();
            Normals = new List<List<XYZ>>();
            Origins = new List<List<XYZ>>();

            // Per-section lists are added before parsing, even when Profiles is null, so every
            // list stays index-aligned with extrusion.Sections, which GetGeometries reads by the
            // same index.
            for (int i = 0; i < extrusion.Sections.Count; i++)
            {
                string sectionString = string.Format(Resources.ExtrusionSection, _elementId, _extrusionNum, i);
                List<CurveLoop> circumferenceCurves = new List<CurveLoop>();
                Curves.Add(circumferenceCurves);
                List<bool> circumferenceSmooth = new List<bool>();
                Smooth.Add(circumferenceSmooth);
                List<Plane> circumferencePlanes = new List<Plane>();
                Planes.Add(circumferencePlanes);
                List<XYZ> circumferenceNormals = new List<XYZ>();
                Normals.Add(circumferenceNormals);
                List<XYZ> circumferenceOrigins = new List<XYZ>();
                Origins.Add(circumferenceOrigins);

                ExtrudedSection section = extrusion.Sections[i];
                if (section.Profiles != null)
                {
                    try
                    {
                        // After the first plane failure, later profiles of this section get no
                        // plane, normal or origin, so normals and origins still line up with the
                        // leading loops.
                        bool firstNormal = true;

                        for (int j = 0; j < section.Profiles.Count; j++)
                        {
                            string profileString = sectionString + ", profile=" + j;
                            IWBridge.ShapeImport.Profile prof = section.Profiles[j];
                            List<XYZ> loopPoints = new List<XYZ>();

                            if (prof.Positions.Count > 0)
                            {
                                // The first position seeds lastPoint. The loop below visits it
                                // again and skips it, since its distance to itself is zero.
                                XYZ lastPoint = _generator.IWToRevit(prof.Positions.First());
                                loopPoints.Add(lastPoint);
                                foreach (Position iwpt in prof.Positions)
                                {
                                    XYZ pt = _generator.IWToRevit(iwpt);
                                    // A point is kept only if it is farther than the tolerance
                                    // from the last kept point. Example: with tolerance 0.01,
                                    // positions at 0, 0.005 and 1 along a line keep 0 and 1.
                                    if (lastPoint.DistanceTo(pt) > _generator.ShortCurveTolerance())
                                    {
                                        loopPoints.Add(pt);
                                        lastPoint = pt;
                                    }
                                }
                                // Drops a closing point that repeats the start; a profile that
                                // collapses to one point ends up with no points.
                                if (loopPoints.First().DistanceTo(loopPoints.Last()) <= _generator.ShortCurveTolerance())
                                {
                                    loopPoints.RemoveAt(loopPoints.Count - 1);
                                }

                                CurveLoop circumferenceCurveLoop = new CurveLoop();
                                IList<Curve> normalCurveList = new List<Curve>();
                                int nextPointIdx = 0;
                                for (int k = 1; k <= loopPoints.Count(); k++)
                                {
                                    int pointIdx = (k == loopPoints.Count()) ? 0 : k;
                                    if (loopPoints[pointIdx].DistanceTo(loopPoints[nextPointIdx]) > _generator.ShortCurveTolerance())
                                    {
                                        Line curve = Line.CreateBound(loopPoints[nextPointIdx], loopPoints[pointIdx]);
                                        circumferenceCurveLoop.Append(curve);
                                        normalCurveList.Add(curve);
                                        nextPointIdx = pointIdx;
                                    }
                                }

                                circumferenceCurves.Add(circumferenceCurveLoop);
                                // Every loop starts out smooth; the crease check below can clear
                                // the flag.
                                circumferenceSmooth.Add(true);

                                if (firstNormal)
                                {
                                    try
                                    {
                                        // Fits the plane on a new CurveLoop built from the same
                                        // lines.
                                        Plane circumferencePlane = CurveLoop.Create(normalCurveList).GetPlane();
                                        circumferencePlanes.Add(circumferencePlane);
                                    }
                                    catch (Exception ex)
                                    {
                                        _generator.FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.Severity_Error, string.Format(Resources.Error19String, profileString, ex.Message)));
                                        firstNormal = false;
                                    }

                                    if (firstNormal)
                                    {
                                        // The normal's index matches the plane's index because
                                        // both are added only while fitting has succeeded.
                                        circumferenceNormals.Add(circumferencePlanes[circumferencePlanes.Count - 1].Normal.Normalize());
                                        circumferenceOrigins.Add(loopPoints[0]);

                                        // Flips the last two normals to point along the step from
                                        // the previous origin to this one. Example: origins
                                        // (0,0,0) then (0,0,2) with both normals (0,0,-1) turn
                                        // both into (0,0,1).
                                        if (circumferencePlanes.Count > 1)
                                        {
                                            XYZ CofOPath = circumferenceOrigins[circumferencePlanes.Count - 1] - circumferenceOrigins[circumferencePlanes.Count - 2];
                                            if (CofOPath.DotProduct(circumferenceNormals[circumferencePlanes.Count - 2]) < 0.0)
                                                circumferenceNormals[circumferencePlanes.Count - 2] = - circumferenceNormals[circumferencePlanes.Count - 2];
                                            if (CofOPath.DotProduct(circumferenceNormals[circumferencePlanes.Count - 1]) < 0.0)
                                                circumferenceNormals[circumferencePlanes.Count - 1] = - circumferenceNormals[circumferencePlanes.Count - 1];
                                        }
                                    }
                                }
                            }

                            // Needs three profiles to form two steps at each position index. It
                            // works on raw position coordinates and only up to the shortest of the
                            // three position lists.
                            if (j > 1)
                            {
                                IWBridge.ShapeImport.Profile prev2prof = section.Profiles[j - 2];
                                IWBridge.ShapeImport.Profile prev1prof = section.Profiles[j - 1];
                                int nMinPositions = Math.Min(prof.Positions.Count, Math.Min(prev2prof.Positions.Count, prev1prof.Positions.Count));
                                for (int kmp = 0; kmp < nMinPositions; kmp++)
                                {
                                    Position prev2ipt = prev2prof.Positions[kmp];
                                    Position prev1ipt = prev1prof.Positions[kmp];
                                    Position ipt = prof.Positions[kmp];
                                    XYZ prev2pt = new XYZ(prev2ipt.X, prev2ipt.Y, prev2ipt.Z);
                                    XYZ prev1pt = new XYZ(prev1ipt.X, prev1ipt.Y, prev1ipt.Z);
                                    XYZ pt = new XYZ(ipt.X, ipt.Y, ipt.Z);
                                    XYZ v1 = (prev1pt - prev2pt);
                                    XYZ v2 = (pt - prev1pt);
                                    XYZ v1Norm = v1.Normalize();
                                    v2 = v2.Normalize();

                                    // A sharp turn at any point marks profile j - 1 as a crease
                                    // and stops the scan; lofting is split there. Profiles j - 1
                                    // and j both have positions here, so theirs are the last two
                                    // loops.
                                    if (v1Norm.DotProduct(v2) < _loftSmoothingTolerance)
                                    {
                                        circumferenceSmooth[circumferenceSmooth.Count - 2] = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The rest of this section is abandoned. Loops built so far stay and are
                        // still lofted.
                        _generator.FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.Severity_Warning, "Incomplete lofting for element: " + sectionString + "; " + ex.Message));
                        _parsed = false;           
                    }                  
                }
            }
        }

        /// <summary>
        /// dpThreshold is the lowest dot product a loop's normal may have with the segment's
        /// flagged normals before the segment is cut. Returns false when a pairwise loft fails, a
        /// section throws, or parsing was incomplete.
        /// </summary>
        internal bool GetGeometries(double dpThreshold, ElementId graphicsStyleId, BaseMaterial material, bool reportErrors, List<LoftedGeometry> solidGeometries, List<LoftedGeometry> voidGeometries)
        {
            bool result = true;
            for (int i = 0;  i < Curves.Count;  i++)
            {
                string sectionString = string.Format(Resources.ExtrusionSection, _elementId, _extrusionNum, i);
                List<CurveLoop> circumferenceCurves = Curves[i];
                List<bool> circumferenceSmooth = Smooth[i];
                List<Plane> circumferencePlanes = Planes[i];
                List<XYZ> circumferenceNormals = Normals[i];
                List<XYZ> circumferenceOrigins = Origins[i];
                bool extrudedSectionIsExterior = _extrusion.Sections[i].Exterior;
                try
                {
                    // Normals are read by loop index only when every loop of the section got a
                    // plane.
                    bool normalsCalculated = circumferencePlanes.Count >= circumferenceCurves.Count;
                    // segment starts.
                    int segmentStartIdx = 0;
                    // segment end.
                    int segmentEndIdx = -1;
                    List<CurveLoop> segmentCurveLoops = new List<CurveLoop>();
                    List<int> flaggedFaceIndexes = new List<int>();

                    foreach (CurveLoop curveLoop in circumferenceCurves)
                    {
                        // Equals the index of curveLoop, because segmentEndIdx advances once for
                        // every loop.
                        int currentIdx = segmentEndIdx + 1;
                        // Starts above any dot product of unit vectors, so with no flagged
                        // normals, or without normals, the threshold test can't trigger.
                        double MinDP = Math.Max(3, (dpThreshold + 1)); 
                        double MaxDP = -1;
                        bool smooth = true;
                        if (currentIdx > 0)
                        {
                            // Uses the previous loop's flag, so a crease at loop currentIdx - 1
                            // closes the segment at that loop.
                            smooth = circumferenceSmooth[currentIdx - 1];
                        }
                        if (normalsCalculated && smooth)
                        {
                            // This normal does a detection to see if the current normal is aligned to any of the normals of the flagged frames.
                            foreach (int flaggedIdx in flaggedFaceIndexes)
                            {
                                double dp = circumferenceNormals[flaggedIdx].DotProduct(circumferenceNormals[currentIdx]);
                                MinDP = Math.Min(MinDP, dp);
                                MaxDP = Math.Max(MaxDP, dp);
                            }

                            // A normal whose dot product with every flagged normal is below 0.6 is
                            // flagged too, widening the set that later loops are compared against.
                            // With an empty list MaxDP stays -1, so the first loop is always
                            // flagged.
                            if (MaxDP < 0.6)
                            {
                                flaggedFaceIndexes.Add(currentIdx);
                            }
                        }

                        // Closes the segment at the previous loop and restarts from it, so
                        // neighbouring segments share that loop. Example: with loops 0..4 and a
                        // crease at 2, reaching loop 3 lofts loops 0-2, and the next segment
                        // starts with loops 2 and 3.
                        if (MinDP < dpThreshold || !smooth)
                        {
                            LoftedGeometry segment = new LoftedGeometry(_generator, circumferenceNormals, circumferenceOrigins, segmentStartIdx, segmentEndIdx, extrudedSectionIsExterior, segmentCurveLoops, graphicsStyleId, material.Id, "");                                                        
                            if (segment.Geometry == null)
                            {
                                // A failed loft stops segmenting for this section. The cleared
                                // list also skips the final segment, so the pairwise lofts below
                                // start from the last good start.
                                segmentCurveLoops.Clear();
                                break;
                            }
                            if (extrudedSectionIsExterior)
                            {                                
                                solidGeometries.Add(segment);
                            }
                            else
                            {                                
                                voidGeometries.Add(segment);
                            }
                            segmentCurveLoops.Clear();
                            segmentStartIdx = segmentEndIdx;
                            CurveLoop previousLoop = circumferenceCurves[segmentStartIdx];
                            segmentCurveLoops.Add(previousLoop);
                            flaggedFaceIndexes = new List<int>();
                            flaggedFaceIndexes.Add(segmentStartIdx);
                        }
                        segmentCurveLoops.Add(curveLoop);
                        segmentEndIdx++;
                    }

                    // The open segment is lofted only if it holds at least two loops. On success,
                    // segmentStartIdx moves past the last loop, so the pairwise loop below does
                    // nothing.
                    if (segmentCurveLoops.Count > 1)
                    {
                        LoftedGeometry lastSegment = new LoftedGeometry(_generator, circumferenceNormals, circumferenceOrigins, segmentStartIdx, segmentEndIdx, extrudedSectionIsExterior, segmentCurveLoops, graphicsStyleId, material.Id, "");                                                
                        if (lastSegment.Geometry != null)
                        {
                            if (extrudedSectionIsExterior)
                            {                                
                                solidGeometries.Add(lastSegment);
                            }
                            else
                            {                                
                                voidGeometries.Add(lastSegment);
                            }
                            segmentStartIdx = segmentEndIdx + 1;
                        }
                    }

                    // Lofts each consecutive pair of loops from segmentStartIdx onward, so loops
                    // not covered by a segment loft are still covered pair by pair. A failed pair
                    // makes the result false, and the error text is built only when reportErrors
                    // is set.
                    for (int j = segmentStartIdx + 1; j < circumferenceCurves.Count; j++)
                    {
                        List<CurveLoop> linearCurveLoops = new List<CurveLoop>();
                        CurveLoop previousCurveLoop = circumferenceCurves[j - 1];
                        linearCurveLoops.Add(previousCurveLoop);
                        CurveLoop currentCurveLoop = circumferenceCurves[j];
                        linearCurveLoops.Add(currentCurveLoop);

                        string failureReportString = reportErrors ? string.Format(Resources.Error20String, sectionString, j-1, j) : "";

                        LoftedGeometry loft = new LoftedGeometry(_generator, circumferenceNormals, circumferenceOrigins, j - 1, j, extrudedSectionIsExterior, linearCurveLoops, graphicsStyleId, material.Id, failureReportString);
                        if (loft.Geometry != null)
                        {
                            if (extrudedSectionIsExterior)
                                solidGeometries.Add(loft);
                            else
                                voidGeometries.Add(loft);
                        }
                        else
                        {
                            result = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is reported and the result is set to false, but later sections
                    // are still processed.
                    _generator.FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.Severity_Warning, string.Format(Resources.Error21String, sectionString, ex.Message)));
                    result = false;
                }
            }
            return (result && _parsed);
        }
    }
}
