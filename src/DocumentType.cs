/*
 * Two values tell a Local document from a WorkShared one.
 */
namespace Autodesk.IWExportToRevit {
    internal enum DocumentType {
        Local,
        WorkShared,
    }
}
