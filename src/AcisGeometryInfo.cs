using Autodesk.Revit.DB;

namespace Autodesk.IWExportToRevit
{
    /// <summary>
    /// One ACIS body of a feature: its data guid (the cache key of the converted geometry), the
    /// SAT file written for it ("" when the content was not extracted) and its index. The
    /// transform and category are taken but not kept, as nothing reads them back.
    /// </summary>
    public class AcisGeometryInfo
    {
        public AcisGeometryInfo(string guid, string fileName, Transform transform, int index, string category)
        {
            Guid = guid;
            FileName = fileName;
            Index = index;
        }

        public string Guid { get; }
        public string FileName { get; }
        public int Index { get; }
    }
}
