/*
 * Collects helpers used around importing into Revit. ADPClient turns an import file path and two
 * fingerprint GUIDs into a DataExchange analytics envelope and sends it through the document's
 * application. PropertyDefinitions keeps, per component, a map from property key to a freshly
 * generated GUID, split into static, data-identity and per-part groups, and reads those GUIDs back
 * using the same key-prefix rules. LocalFileSystemWatcher parses a JSON update-status file once at
 * creation and again after each debounced change, then hands the request to its
 * IRevitUpdaterHolder parent. SupportedImportTypes maps import type keys to translated labels and
 * default Revit categories.
 */
using Autodesk.ADPDesktopSDK;
using Autodesk.ADPDesktopSDK.Facets;
using Autodesk.Revit.DB;
using GlobalConstants;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Timers;
using System.Xml.Serialization;

namespace Autodesk.IWExportToRevit
{
    class ADPClient
    {
        /// <summary>
        /// Component names that tag an analytics event as an import or an update; reportAnalytics
        /// writes one of them as the waypoint component name.
        /// </summary>
        private static string waypointImport = "Rvt.Content.ImportIMX";
        private static string waypointUpdate = "Rvt.Content.UpdateIMX";

        /// <summary>
        /// Sends the envelope tagged with the import waypoint; every argument passes through
        /// unchanged to reportAnalytics.
        /// </summary>
        public static void reportImportAnalytics(Autodesk.Revit.DB.Document doc, string imxPath, string fingerprintOriginalGuid,
        string fingerprintUpdateGuid)
        {
            reportAnalytics(doc, imxPath, waypointImport, fingerprintOriginalGuid, fingerprintUpdateGuid);
        }

        /// <summary>
        /// Sends the envelope tagged with the update waypoint; every argument passes through
        /// unchanged to reportAnalytics.
        /// </summary>
        public static void reportUpdateAnalytics(Autodesk.Revit.DB.Document doc, string imxPath, string fingerprintOriginalGuid,
        string fingerprintUpdateGuid)
        {
            reportAnalytics(doc, imxPath, waypointUpdate, fingerprintOriginalGuid, fingerprintUpdateGuid);
        }

        /// <summary>
        /// Builds a DataExchange envelope with a component facet naming the waypoint and a content
        /// facet holding both fingerprint GUIDs, a SHA-256 hash of the file name and the file
        /// extension, then sends it for doc.
        /// </summary>
        private static void reportAnalytics(Autodesk.Revit.DB.Document doc, string imxPath, string waypoint, string fingerprintOriginalGuid,
            string fingerprintUpdateGuid)
        {
            // Without a document or its application there is nothing to send through, so the event
            // is silently dropped.
            if (doc?.Application == null)
                return;

            // The content facet gets only a hash of the name, not the name itself. For example
            // "C:\jobs\Bridge.imx" gives name "Bridge" and type "imx", because TrimStart removes
            // the leading dot; a path with no extension gives an empty type.
            var fileName = Path.GetFileNameWithoutExtension(imxPath);
            var fileType = Path.GetExtension(imxPath).TrimStart('.');

            Autodesk.ADPDesktopSDK.Facets.Core core = new Autodesk.ADPDesktopSDK.Facets.Core()
            {
                Scope = Autodesk.ADPDesktopSDK.Facets.Core.ScopeEnum.DataExchange,
                Type = Autodesk.ADPDesktopSDK.Facets.Core.TypeEnum.Envelope
            };

            // Both facets are taken from core and filled in place before core is sent.
            Autodesk.ADPDesktopSDK.Facets.Component componentFacet = core.Facet<Autodesk.ADPDesktopSDK.Facets.Component>();
            componentFacet.ComponentName = waypoint;
            componentFacet.ComponentType = "waypoint";

            Autodesk.ADPDesktopSDK.Facets.Content contentFacet = core.Facet<Autodesk.ADPDesktopSDK.Facets.Content>();
            contentFacet.SetContentMeta("file.original_import_id", fingerprintOriginalGuid);
            contentFacet.SetContentMeta("file.update_import_id", fingerprintUpdateGuid);
            contentFacet.SetContentMeta("file.import_name_hash", ADPDesktopSDKAPI.GetSHA256Hash(fileName));
            contentFacet.SetContentMeta("file.import_name_type", fileType);

            doc.Application.SendAdpData(doc, core);

        }
    }

    /// <summary>
    /// Node of a category tree holding a name, a display label and child categories; the child list
    /// starts empty.
    /// </summary>
    class DumpedCategory
    {
        public DumpedCategory(string name, string label)
        {
            this.Name = name;
            this.Label = label;
            this.SubCategories = new List<DumpedCategory>();
        }
        public string Name { get; set; }
        public string Label { get; set; }
        public List<DumpedCategory> SubCategories { get; set; }
        /// <summary>
        /// Turns an empty child list into null, so a leaf has no SubCategories list at all; a
        /// non-empty or already-null list is left as it is.
        /// </summary>
        public void SetEmptySubCategoriesNull()
        {
            if (this.SubCategories != null && this.SubCategories.Count == 0) this.SubCategories = null;
        }
    }

    /// <summary>
    /// Root of the category tree, tagged with a version string supplied by the caller and starting
    /// with no categories.
    /// </summary>
    class DumpedCatalog
    {
        public DumpedCatalog(string version)
        {
            this.RevitVersion = version;
            this.Categories = new List<DumpedCategory>();
        }
        public string RevitVersion { get; set; }
        public List<DumpedCategory> Categories { get; set; }
    }

    /// <summary>
    /// One part instance: its identifier in Name and a map from property key to GUID string.
    /// </summary>
    class PartDefinitions
    {
        public string Name { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public PartDefinitions()
        {
            this.Properties = new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// All property GUIDs for one component, in three groups: data-identity keys, static keys and
    /// per-part keys; each AddNewDefinition call writes to only one of these groups.
    /// </summary>
    class StructureComponents
    {
        public string Name { get; set; }
        public Dictionary<string, string> DataIdentityParameters { get; set; }
        public Dictionary<string, string> StaticParameters { get; set; }            
        public List<PartDefinitions> PartDefinitions { get; set; }
        public StructureComponents()
        {
            DataIdentityParameters = new Dictionary<string, string>();
            StaticParameters = new Dictionary<string, string>();
            PartDefinitions = new List<PartDefinitions>();
        }
    }

    /// <summary>
    /// Registry of property-definition GUIDs grouped by component, with Version fixed at 1 by the
    /// constructor.
    /// </summary>
    class PropertyDefinitions
    {
        public int Version { get; set; }
        public List<StructureComponents> Components { get; set; }
        public PropertyDefinitions()
        {
            Components = new List<StructureComponents>();
            Version = 1;
        }
        /// <summary>
        /// Creates a new GUID for keyName, stores it and returns it. A key already stored in the
        /// same slot is overwritten with a fresh GUID, so two calls for the same key return
        /// different values.
        /// </summary>
        public string AddNewDefinition(string componentIdentifier, string keyName, string partInstId)
        {
            string guid = "";
            bool isStatic = false;
            string keyString = keyName;
            // A key prefixed by the component identifier is marked static and stored without that
            // prefix; otherwise a key prefixed by the part id loses that prefix. Example:
            // component "C1" with key "C1Width" gives static key "Width".
            if (keyName.StartsWith(componentIdentifier))
            {
                isStatic = true;
                keyString = keyName.Remove(0, componentIdentifier.Length);
            }
            else if (keyName.StartsWith(partInstId))
            {
                keyString = keyName.Remove(0, partInstId.Length);
            }
            StructureComponents component = null;
            // The loop does not stop at a match, so with duplicate names the last match wins; this
            // method only adds a component when none matches.
            foreach (var comp in Components)
            {
                if (comp.Name == componentIdentifier)
                {
                    component = comp;
                }
            }
            if (component == null)
            {
                component = new StructureComponents();
                component.Name = componentIdentifier;
                Components.Add(component);
            }
            // A non-empty part id sends the key to that part, even when the prefix check marked it
            // static.
            if (!string.IsNullOrEmpty(partInstId))
            {
                bool found = false;
                // Each part with this name gets the key under its own new GUID, and the last GUID
                // is returned; a new part is created only when no name matches.
                foreach (var part in component.PartDefinitions)
                {
                    if (part.Name == partInstId)
                    {
                        guid = Guid.NewGuid().ToString();
                        part.Properties[keyString] = guid;
                        found = true;
                    }
                }
                if (!found)
                {
                    var newPart = new PartDefinitions();
                    guid = Guid.NewGuid().ToString();
                    newPart.Name = partInstId;
                    newPart.Properties[keyString] = guid;
                    component.PartDefinitions.Add(newPart);
                }
            }
            else if (isStatic)
            {
                // With no part id, a component-prefixed key goes to StaticParameters and any other
                // key goes to DataIdentityParameters.
                guid = Guid.NewGuid().ToString();
                component.StaticParameters[keyString] = guid;
            }
            else
            {
                guid = Guid.NewGuid().ToString();
                component.DataIdentityParameters[keyString] = guid;
            }
            return guid;
        }
        /// <summary>
        /// Looks up a GUID stored by AddNewDefinition and returns an empty string when nothing
        /// matches.
        /// </summary>
        public string GetPropertyDefinitionGuid(string componentIdentifier, string keyName, string partInstId)
        {
            // Every component with a matching name is tried in order until one yields a GUID.
            foreach (var comp in Components)
            {
                string keyString = keyName;
                if (comp.Name == componentIdentifier)
                {
                    // The same prefix stripping as AddNewDefinition, so "C1Width" finds the entry
                    // that was stored as "Width".
                    if (keyName.StartsWith(componentIdentifier))
                    {
                        keyString = keyName.Remove(0, componentIdentifier.Length);
                    }
                    else if (keyName.StartsWith(partInstId))
                    {
                        keyString = keyName.Remove(0, partInstId.Length);
                    }
                    // With a part id, only the maps of parts with that name are searched. Without
                    // one, the search runs through data-identity, then static, then every part's
                    // map, and the first hit wins.
                    if (!string.IsNullOrEmpty(partInstId))
                    {
                        if (comp.PartDefinitions != null)
                        {
                            foreach (var part in comp.PartDefinitions)
                            {
                                if (part.Name == partInstId && part.Properties.TryGetValue(keyString, out string guid))
                                {
                                    return guid;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (comp.DataIdentityParameters.TryGetValue(keyString, out string idParamGuid))
                        {
                            return idParamGuid;
                        }
                        if (comp.StaticParameters.TryGetValue(keyString, out string staticParamGuid))
                        {
                            return staticParamGuid;
                        }
                        if (comp.PartDefinitions != null)
                        {
                            foreach (var part in comp.PartDefinitions)
                            {
                                if (part.Properties.TryGetValue(keyString, out string guid))
                                {
                                    return guid;
                                }
                            }
                        }
                    }
                }
            }
            // An empty string, not null, signals that no definition exists.
            return "";
        }
    }

    /// <summary>
    /// Wraps a window handle so it can serve as the owner of a WinForms dialog.
    /// </summary>
    public class RevitMainWindowHandle : System.Windows.Forms.IWin32Window
    {
        private readonly IntPtr _hwnd;

        public RevitMainWindowHandle(IntPtr hwnd)
        {
            // With no handle from the process, the application's main (first open) form is the owner.
            _hwnd = (hwnd == IntPtr.Zero && System.Windows.Forms.Application.OpenForms.Count > 0) ? System.Windows.Forms.Application.OpenForms[0].Handle : hwnd;
        }

        /// <summary>
        /// The handle chosen in the constructor; it is still zero when zero was given and no form
        /// is open.
        /// </summary>
        public IntPtr Handle => _hwnd;
    }
    /// <summary>
    /// Keeps an update request in step with a JSON file: it parses the file once on construction,
    /// then again after later writes or renames.
    /// </summary>
    class LocalFileSystemWatcher : IDisposable
    {
        /// <summary>
        /// Holds the watcher, the debounce timer and the last parsed request. Its fields are public
        /// so the outer class can set them in an initializer and clear them on dispose.
        /// </summary>
        class InfoFileSystemWatcher
        {
            public IRevitUpdaterHolder m_parent;
            /// <summary>
            /// Last parsed request, or null when the file was empty; UpdateStatus returns it.
            /// </summary>
            public RevitUpdateStatus m_updateReq;
            public FileSystemWatcher m_watcher;
            public System.Timers.Timer m_reactTimer;
            /// <summary>
            /// Chooses how the destination path is passed to the parent in ProcessFileChanged.
            /// </summary>
            public bool m_isCentral;

            public string m_pathToJson = string.Empty;
            public string m_docPath = string.Empty;

            public InfoFileSystemWatcher(IRevitUpdaterHolder parent)
            {
                m_parent = parent;
            }
            /// <summary>
            /// Reads the whole file, parses it into m_updateReq and fixes up its paths. When
            /// applyContent is true and the request has update info, it then asks the parent to
            /// apply it.
            /// </summary>
            public void ProcessFileChanged(bool applyContent = true)
            {
                String rawData = string.Empty;
                // FileShare.ReadWrite lets the read go ahead while another process still holds the
                // file open for writing.
                using (FileStream fs = new FileStream(m_pathToJson, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        string line;
                        // Line breaks are dropped as the lines are joined, which the JSON parser
                        // tolerates between tokens.
                        while ((line = sr.ReadLine()) != null)
                        {
                            rawData += line;
                        }
                    }
                    fs.Close();
                }

                // An empty file clears the previous request, so UpdateStatus then returns null.
                if (string.IsNullOrEmpty(rawData))
                {
                    m_updateReq = null;
                    return;
                }
                m_updateReq = Newtonsoft.Json.JsonConvert.DeserializeObject<RevitUpdateStatus>(rawData);
                if (m_updateReq != null)
                {
                    m_updateReq.FixPaths();
                    // JsonPath records which file the request came from; it is set after FixPaths
                    // and before EnsurePathsAreUpdated.
                    m_updateReq.JsonPath = m_pathToJson;
                    m_updateReq.EnsurePathsAreUpdated(m_pathToJson);

                    if (applyContent && m_updateReq != null && m_parent != null && m_updateReq.UpdateInfo != null)
                    {
                        m_updateReq.FixUpdatePaths();

                        // For a central model the request is applied against m_docPath as it
                        // stands; otherwise the request's Destination is first overwritten with
                        // m_docPath.
                        if (m_isCentral)
                        {
                            m_parent.RequestApplyUpdate(m_docPath, m_updateReq);
                        }
                        else
                        {
                            m_updateReq.Destination = m_docPath;
                            m_parent.RequestApplyUpdate(m_updateReq.Destination, m_updateReq);
                        } 
                    }
                }
            }
            /// <summary>
            /// Restarting the one-shot timer debounces a burst of change events, so the file is
            /// reread only once 100 ms pass with no further event.
            /// </summary>
            private void OnChanged(object sender, FileSystemEventArgs e)
            {
                m_reactTimer.Stop();
                m_reactTimer.Start();
            }
            /// <summary>
            /// A rename of the watched name restarts the same debounce timer as a change.
            /// </summary>
            private void OnRenamed(object sender, RenamedEventArgs e)
            {
                m_reactTimer.Stop();
                m_reactTimer.Start();
            }
            public void CreateWatcherUtility()
            {
                // With AutoReset false the timer fires once per restart. Elapsed runs on a
                // thread-pool thread, not on the thread that created the watcher.
                m_reactTimer = new System.Timers.Timer(100);
                m_reactTimer.AutoReset = false;
                m_reactTimer.Elapsed += FileChangeElapsed;

                // Watches only the JSON file's own name in its folder, for writes, renames,
                // attribute changes and size changes.
                m_watcher = new FileSystemWatcher
                {
                    Path = Path.GetDirectoryName(m_pathToJson),
                    NotifyFilter = NotifyFilters.LastWrite
                                            | NotifyFilters.FileName
                                            | NotifyFilters.Attributes
                                            | NotifyFilters.Size,
                    Filter = Path.GetFileName(m_pathToJson)
                };
                m_watcher.Changed += OnChanged;
                m_watcher.Renamed += OnRenamed;
                // Events are raised only from here on, after both handlers are attached.
                m_watcher.EnableRaisingEvents = true;
            }
            /// <summary>
            /// Each debounced change both parses the file and applies its content.
            /// </summary>
            private void FileChangeElapsed(object sender, ElapsedEventArgs e)
            {
                ProcessFileChanged();
            }
        }

        /// <summary>
        /// Null when the JSON file did not exist at construction; every member checks for that
        /// before using it.
        /// </summary>
        private readonly InfoFileSystemWatcher m_localFile;
        public LocalFileSystemWatcher(IRevitUpdaterHolder parent, string pathToJson, string docPath, bool isCentral)
        {
            // A missing file leaves the object inert: no watcher is created, so a file created
            // later is not picked up.
            if (!File.Exists(pathToJson))
                return;

            m_localFile = new InfoFileSystemWatcher(parent)
            {
                m_docPath = docPath,
                m_pathToJson = pathToJson,
                m_isCentral = isCentral
            };
            // The current content is applied once here, before watching begins.
            m_localFile.ProcessFileChanged(true);
            m_localFile.CreateWatcherUtility();
        }
        public void ProcessFileChanged()
        {
            m_localFile?.ProcessFileChanged(true);
        }
        public RevitUpdateStatus UpdateStatus()
        {
            return m_localFile?.m_updateReq;
        }
        /// <summary>
        /// Detaches the parent first, so a timer callback that still runs parses the file but finds
        /// no parent to forward to; then it releases the watcher and the timer.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (m_localFile != null)
            {
                m_localFile.m_parent = null;
                m_localFile.m_updateReq = null;
                m_localFile.m_watcher?.Dispose();
                m_localFile.m_reactTimer?.Dispose();
            }
            GC.SuppressFinalize(this);
        }
    }
    /// <summary>
    /// Reads instance properties by name through reflection, including non-public ones.
    /// </summary>
    public static class PropertyHelper
    {
        private static PropertyInfo GetPropertyInfo(Type type, string propertyName)
        {
            return type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }
        /// <summary>
        /// Returns null when obj is null or has no instance property of that name; static
        /// properties are not found.
        /// </summary>
        private static object GetPropertyValue(this object obj, string propertyName)
        {
            if (obj != null)
            {
                PropertyInfo propInfo = GetPropertyInfo(obj.GetType(), propertyName);

                if (propInfo != null)
                {
                    return propInfo.GetValue(obj, null);
                }
            }                

            return null;
        }

        /// <summary>
        /// A missing property or a null value gives false; a value that is not a bool makes the
        /// unboxing cast throw.
        /// </summary>
        public static bool GetPropertyValueAsBool(this object obj, string propertyName)
        {
            object value = GetPropertyValue(obj, propertyName);
            return (value != null && (bool)value);
        }
    }


    /// <summary>
    /// Import type keys with their display labels and default Revit categories; the same thirteen
    /// keys appear in each mapping below.
    /// </summary>
    static class SupportedImportTypes
    {
        public const string GIRDERS = "GIRDERS";
        public const string DECKS = "DECKS";
        public const string ABUTMENTS = "ABUTMENTS";
        public const string PIERS = "PIERS";
        public const string PIERFOUNDATIONS = "PIERFOUNDATIONS";
        public const string SEGMENTS = "SEGMENTS";
        public const string TUNNEL_SEGMENTS = "TUNNEL_SEGMENTS";
        public const string PARAMETRIC_SEGMENTS = "PARAMETRIC_SEGMENTS";
        public const string BEARINGS = "BEARINGS";
        public const string CROSSFRAMES = "CROSSFRAMES";
        public const string GENERIC_CITY_FEATURES = "GENERIC_CITY_FEATURES";
        public const string LINEAR_DECORATIONS = "LINEAR_DECORATIONS";
        public const string PORTALS = "PORTALS";


        /// <summary>
        /// Returns the localized label for a known key; an unknown key comes back unchanged, so it
        /// is shown as its raw text.
        /// </summary>
        public static string TypeToTranslatedLabel(string type)
        {
            switch (type)
            {
                case GIRDERS:
                    return Properties.Resources.GirdersType;

                case DECKS:
                    return Properties.Resources.DecksType;

                case ABUTMENTS:
                    return Properties.Resources.AbutmentsType;

                case PIERS:
                    return Properties.Resources.PiersType;

                case PIERFOUNDATIONS:
                    return Properties.Resources.FoundationsType;

                case SEGMENTS:
                    return Properties.Resources.SegmentsType;

                case TUNNEL_SEGMENTS:
                    return Properties.Resources.TunnelSegmentsTypes;

                case PARAMETRIC_SEGMENTS:
                    return Properties.Resources.ParametricSegmentsTypes;

                case CROSSFRAMES:
                    return Properties.Resources.CrossFramesTypes;

                case BEARINGS:
                    return Properties.Resources.BearingsType;

                case GENERIC_CITY_FEATURES:
                    return Properties.Resources.GenericCityFeaturesType;

                case LINEAR_DECORATIONS:
                    return Properties.Resources.LinearDecorationsType;

                case PORTALS:
                    return Properties.Resources.PortalsType;

                default:
                    return type;
            }
        }

        /// <summary>
        /// Unknown keys fall back to OST_GenericModel, as do the tunnel, parametric, city feature,
        /// linear decoration and portal keys; SEGMENTS shares the bearings category with BEARINGS.
        /// </summary>
        public static BuiltInCategory TypeToDefaultCategory(string type)
        {
            switch (type)
            {
                case GIRDERS:
                    return BuiltInCategory.OST_BridgeGirders;

                case DECKS:
                    return BuiltInCategory.OST_BridgeDecks;

                case ABUTMENTS:
                    return BuiltInCategory.OST_BridgeAbutments;

                case PIERS:
                    return BuiltInCategory.OST_BridgePiers;

                case PIERFOUNDATIONS:
                    return BuiltInCategory.OST_BridgeFoundations;

                case SEGMENTS:
                    return BuiltInCategory.OST_BridgeBearings;

                case TUNNEL_SEGMENTS:
                    return BuiltInCategory.OST_GenericModel;

                case PARAMETRIC_SEGMENTS:
                    return BuiltInCategory.OST_GenericModel;

                case CROSSFRAMES:
                    return BuiltInCategory.OST_BridgeFramingCrossBracing;

                case BEARINGS:
                    return BuiltInCategory.OST_BridgeBearings;

                case GENERIC_CITY_FEATURES:
                    return BuiltInCategory.OST_GenericModel;

                case LINEAR_DECORATIONS:
                    return BuiltInCategory.OST_GenericModel;

                case PORTALS:
                    return BuiltInCategory.OST_GenericModel;

                default:
                    return BuiltInCategory.OST_GenericModel;
            }
        }

        /// <summary>
        /// Returns a new list on each call, so callers may change it. Its order puts CROSSFRAMES
        /// before BEARINGS, unlike the constant declarations.
        /// </summary>
        public static List<string> TypesAsList()
        {
            return new List<string>()
            {
                GIRDERS,
                DECKS,
                ABUTMENTS,
                PIERS,
                PIERFOUNDATIONS,
                SEGMENTS,
                TUNNEL_SEGMENTS,
                PARAMETRIC_SEGMENTS,
                CROSSFRAMES,
                BEARINGS,
                GENERIC_CITY_FEATURES,
                LINEAR_DECORATIONS,
                PORTALS
            };
        }
    }
}
