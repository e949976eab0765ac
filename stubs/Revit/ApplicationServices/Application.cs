// Stand-in for the Revit API (Autodesk.Revit.ApplicationServices): the application, its version, shared parameter file and analytics hand-off.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.ADPDesktopSDK.Facets;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        // Curves shorter than this (in feet) cannot be made.
        internal const double ShortCurveToleranceFeet = 1.0 / 256;

        internal Application()
        {
        }

        public string VersionBuild => "21.1.0.0 (21.1.0.0)";
        public string SubVersionNumber => "2021.1";
        public string SharedParametersFilename { get; set; } = "";
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
        public double ShortCurveTolerance => ShortCurveToleranceFeet;

        // Analytics envelopes handed over by add-ins; nothing is sent, the host shows them.
        internal List<Core> SentAdpData { get; } = new List<Core>();
        internal event Action<Document, Core> AdpDataSent;

        // The file at SharedParametersFilename; null when none is set or it is not a shared parameter file.
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename))
            {
                return null;
            }
            return DefinitionFile.Open(SharedParametersFilename);
        }

        public Document OpenDocumentFile(string modelPath) => throw new NotSupportedException("Documents are opened by the host.");

        public void SendAdpData(Document document, Core core)
        {
            SentAdpData.Add(core);
            AdpDataSent?.Invoke(document, core);
        }
    }
}
