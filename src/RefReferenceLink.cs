namespace Autodesk.IWExportToRevit
{
    /// <summary>
    /// The JSON held in a parametric reference's Path: the family's entry in the exchange zip
    /// ('/' separated) and its original path, possibly in storage form.
    /// </summary>
    public class RefReferenceLink
    {
        public string ZipPath { get; set; }
        public string OriginalPath { get; set; }
    }
}
