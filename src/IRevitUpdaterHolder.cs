/*
 * Implementers take a request to apply a RevitUpdateStatus to the document named by docName.
 */
namespace Autodesk.IWExportToRevit {
    internal interface IRevitUpdaterHolder {
        void RequestApplyUpdate(string docName, RevitUpdateStatus update);
    }
}
