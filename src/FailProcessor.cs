/*
 * Routes the failure messages Revit raises in a transaction into a GeneratorReactor log. A caller
 * registers a reactor with a log path, lets transactions run with this class as their failures
 * preprocessor, then unregisters, optionally saving the log. The instance returned by Instance
 * keeps the current reactor between those calls. While no reactor is registered, failures pass
 * through untouched and processing continues.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using IWBridge.ShapeImport;

namespace Autodesk.IWExportToRevit
{
    /// <summary>
    ///     This class processes the failures generated during IW import to Revit
    /// </summary>
    public class FailProcessor : IFailuresPreprocessor
    {
        /// <summary>
        /// Created on the first call to Instance and reused by later calls; the constructor is
        /// public, so other instances can exist alongside it.
        /// </summary>
        static FailProcessor mInstance;

        /// <summary>
        /// Null until RegisterFailProcessor runs and null again after UnregisterFailProcessor;
        /// while it is null, PreprocessFailures logs nothing.
        /// </summary>
        GeneratorReactor _gReactor;

        public static FailProcessor Instance()
        {
            if (mInstance == null)
                mInstance = new FailProcessor();

            return mInstance;
        }

        /// <summary>
        /// Replaces any reactor registered earlier without saving that reactor's log.
        /// </summary>
        public GeneratorReactor RegisterFailProcessor(string logPathFile)
        {
            _gReactor = new GeneratorReactor(logPathFile);
            return _gReactor;
        }

        /// <summary>
        /// The log is saved only when asked and a reactor exists; the reactor is dropped either
        /// way, so a second call does nothing.
        /// </summary>
        public void UnregisterFailProcessor(bool saveLogFiles)
        {
            if (saveLogFiles && _gReactor != null)
                _gReactor.SaveLogFile();

            _gReactor = null;
        }

        #region Constructors

        public FailProcessor()
        {
        }

        #endregion

        #region Public Methods

        public void Dismiss(Document document)
        {
        }

        /// <summary>
        /// Each logged warning is deleted and each logged failure with a resolution is resolved, so the
        /// transaction goes on; one without a resolution is left to the host. The logged
        /// severity is one step above the host's: Warning becomes INFORMATION, Error becomes
        /// WARNING, and DocumentCorruption becomes ERROR.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            if (_gReactor != null)
            {
                // Reset at the start of each pass and set to true by each logged message; a
                // message of any other severity sets it back to false, so the value left reflects
                // the last message handled.
                _gReactor.SetHasFailures(false);
                foreach (var failureMessageAccessor in failuresAccessor.GetFailureMessages())
                {
                    // Messages with this failure definition are skipped entirely: they are neither
                    // logged nor deleted or resolved.
                    if (failureMessageAccessor.GetFailureDefinitionId() == BuiltInFailures.AlignmentFailures
                            .AlignmentCheckStationLabels)
                        continue;

                    switch (failureMessageAccessor.GetSeverity())
                    {
                        case FailureSeverity.Warning:
                            _gReactor.SetHasFailures(true);
                            _gReactor.MessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.INFORMATION,
                                failureMessageAccessor.GetDescriptionText()));
                            failuresAccessor.DeleteWarning(failureMessageAccessor);
                            continue;

                        case FailureSeverity.Error:
                            _gReactor.SetHasFailures(true);
                            _gReactor.MessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.WARNING,
                                failureMessageAccessor.GetDescriptionText()));
                            if (failureMessageAccessor.HasResolutions())
                                failuresAccessor.ResolveFailure(failureMessageAccessor);
                            continue;

                        case FailureSeverity.DocumentCorruption:
                            _gReactor.SetHasFailures(true);
                            _gReactor.MessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.ERROR,
                                failureMessageAccessor.GetDescriptionText()));
                            if (failureMessageAccessor.HasResolutions())
                                failuresAccessor.ResolveFailure(failureMessageAccessor);
                            continue;

                        default:
                            _gReactor.SetHasFailures(false);
                            continue;
                    }
                }
            }

            // Continue is returned in every case, including when no reactor is registered.
            return FailureProcessingResult.Continue;
        }

        #endregion
    }
}
