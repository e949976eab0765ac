/*
 * Turns the contents of an IMX file (bridges, tunnels, roads, generic objects and linear
 * decorations) into Revit elements, either as a first import or as an update of elements that an
 * earlier run created. Import and ApplyUpdate read the file through IMXReader and pass the lists
 * to GenerateFeatures, which checks each feature's coordinate system and then builds geometry from
 * Revit families, SAT data, lofted solids or triangle meshes. Every generated element carries an
 * extensible-storage entity holding its feature guid, type name, ids, dimensions and slice data,
 * and updates read this entity to find elements to reuse or delete. Document edits go through the
 * shared _transaction field, usually reopened after each commit, inside one transaction group per
 * run. All file coordinates pass through IWToRevit, which may move the project position the first
 * time a far point arrives.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IMXReader = IWBridge.ShapeImport.IMXReader;
using Feature = IWBridge.ShapeImport.Feature;
using Position = IWBridge.ShapeImport.Position;
using Position2d = IWBridge.ShapeImport.Position2d;
using Road = IWBridge.ShapeImport.Road;
using Structure = IWBridge.ShapeImport.Structure;
using CrossSections = IWBridge.ShapeImport.CrossSections;
using Slice = IWBridge.ShapeImport.Slice;
using Extrusion = IWBridge.ShapeImport.Extrusion;
using ExtrudedSection = IWBridge.ShapeImport.ExtrudedSection;
using Profile = IWBridge.ShapeImport.Profile;
using EndPlane = IWBridge.ShapeImport.EndPlane;
using MessageMessage = IWBridge.ShapeImport.MessageMessage;
using Matrix = IWBridge.ShapeImport.Matrix;
using ParametricReference = IWBridge.ShapeImport.ParametricReference;
using Mesh = IWBridge.ShapeImport.Mesh;
using BBox2d = IWBridge.ShapeImport.BBox2d;
using BBox3d = IWBridge.ShapeImport.BBox3d;
using Deck = IWBridge.ShapeImport.Deck;
using Girder = IWBridge.ShapeImport.Girder;
using Segment = IWBridge.ShapeImport.Segment;
using TunnelSegment = IWBridge.ShapeImport.TunnelSegment;
using PartInstance = IWBridge.ShapeImport.PartInstance;
using PropertyNaming = IWBridge.ShapeImport.PropertyNaming;
using LinearDecoration = IWBridge.ShapeImport.LinearDecoration;
using Abutment = IWBridge.ShapeImport.Abutment;
using Pier = IWBridge.ShapeImport.Pier;
using Portal = IWBridge.ShapeImport.Portal;
using GenericCityFeature = IWBridge.ShapeImport.GenericCityFeature;
using IWParameterType = IWBridge.IWParameterType;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

using ITransactionFinalizer = Autodesk.Revit.DB.ITransactionFinalizer;
using Document = Autodesk.Revit.DB.Document;
using FilteredElementCollector = Autodesk.Revit.DB.FilteredElementCollector;
using ElementCategoryFilter = Autodesk.Revit.DB.ElementCategoryFilter;
using BuiltInCategory = Autodesk.Revit.DB.BuiltInCategory;
using Element = Autodesk.Revit.DB.Element;
using GraphicsStyle = Autodesk.Revit.DB.GraphicsStyle;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using BuiltInParameter = Autodesk.Revit.DB.BuiltInParameter;
using Family = Autodesk.Revit.DB.Family;
using ItemFactoryBase = Autodesk.Revit.Creation.ItemFactoryBase;
using Level = Autodesk.Revit.DB.Level;
using ForgeTypeId = Autodesk.Revit.DB.ForgeTypeId;
using StructuralType = Autodesk.Revit.DB.Structure.StructuralType;
using StructuralFramingUtils = Autodesk.Revit.DB.Structure.StructuralFramingUtils;
using AcisGeometry = IWBridge.ShapeImport.AcisGeometry;

namespace Autodesk.IWExportToRevit
{
    /// <summary>
    /// The constructor already edits the document inside a transaction and creates temporary
    /// folders, and the caches below (SAT files, converted geometry, concrete families, update
    /// details) live as long as the instance does.
    /// </summary>
    public class Generator
    {
        const string _familyFolder = "Families";
        const string _templateFolder = "Templates";
        /// <summary>
        /// Multiplies every metre value read from the file; combined with _unitScale it gives
        /// Revit's internal feet, so 1 m becomes about 3.2808 ft.
        /// </summary>
        const double _metresToFeet = 3.280839895013123;
        const double _beamFamilyHalfLength = 4.921259842519684;
        /// <summary>
        /// Distance in feet under which consecutive profile points are merged, and angle in radians
        /// under which a rotation step is skipped entirely.
        /// </summary>
        const double _pointTolerance = 0.0001;
        /// <summary>
        /// Largest distance in feet that a path point in GenerateBeam may lie off the straight
        /// start-to-end line; girders are allowed one hundred times this.
        /// </summary>
        const double _straightPathTolerance = 0.01;
        const double _beamExtrusionLength = 3.0;
        /// <summary>
        /// Set from UnitScale of each bridge or tunnel just before its components are generated and
        /// not reset afterwards, so roads, generic objects and decorations use whatever value the
        /// last structure left, or 1.0 when there were none.
        /// </summary>
        private double _unitScale = 1.0;
        /// <summary>
        /// Parsed from the file header in Import and ApplyUpdate with en-US number rules; compared
        /// with IMX_MAX_VERSION_NOT_ALLOWED to reject the file and with
        /// IMX_MAX_VERSION_ALIG_NOT_ALLOWED to allow alignments.
        /// </summary>
        private double _imxVersion;
        /// <summary>
        /// SkewDirectLoft tries up to this many cut boxes per end plane, each shifted further along
        /// the plane normal by _skewShiftAmount feet: offsets 0, 0.004 and 0.008.
        /// </summary>
        private int _skewAttemptCount = 3;
        private double _skewShiftAmount = 0.004;
        /// <summary>
        /// Character count of a hyphenated guid string; GetElementShortDetails uses it to tell a
        /// bare guid from a guid with a suffix stuck directly onto it.
        /// </summary>
        private int _guidLength = 36;

        /// <summary>
        /// Shared-coordinate position of Revit's internal origin; IWToRevit checks it to decide
        /// whether the project position still needs moving near the imported data.
        /// </summary>
        private Autodesk.Revit.DB.XYZ _revitInternalOriginInShared;
        /// <summary>
        /// Applied by IWToRevit and IWVectorToRevit to scaled file coordinates; refreshed from the
        /// active project location whenever IWToRevit moves the project position.
        /// </summary>
        private Autodesk.Revit.DB.Transform _sharedToInternal = Autodesk.Revit.DB.Transform.Identity;

        private string _templatePath;
        private string _satTempDirectory;
        private string _familyTempPath;
        private List<string> _familySearchPath;
        /// <summary>
        /// Loads families and symbols, supplies level zero and family documents, and records family
        /// files it could not use, which ShowUnsupportedFamily reports.
        /// </summary>
        private FamilyLoader _familyManager;
        private Document _document;
        /// <summary>
        /// Seeded from CreateInfo.StructureIds; joined with commas and stored in the project after
        /// a run, and passed to App.GetFileImportCompatible before an update.
        /// </summary>
        private List<string> _structureIds;
        private RevitUpdateStatus _updateReq;
        private RoadMaterial _roadMaterial;
        private Autodesk.Revit.DB.Transaction _transaction;
        private Autodesk.Revit.DB.TransactionGroup _transactionGroup;
        private string _activeTransactionName;

        /// <summary>
        /// Reactor returned by FailProcessor registration; while it is null, messages, failure
        /// checks, log scopes and error transactions all do nothing.
        /// </summary>
        private GeneratorReactor _callback;

        /// <summary>
        /// Families placed by GenerateFromReferencedFamily; SetConcreteFamiliesToHostRebar edits
        /// each one once at the end of GenerateFeatures and then empties the set.
        /// </summary>
        private HashSet<Autodesk.Revit.DB.Family> _concreteFamilies;

        // Extensible storage
        private Schema _createSchema;

        /// <summary>
        /// Temporary folder into which the zip beside the IMX file is extracted on first need;
        /// Import and ApplyUpdate reset it to an empty string so each run extracts again.
        /// </summary>
        private string _rfaUnZipLocation;
        private string _zipRfaFileName;
        /// <summary>
        /// Keeps FindParametricReference from reporting the missing zip more than once per
        /// generator.
        /// </summary>
        private bool _zipRfaFileNameMissingReported;
        private UpdateHandlerInfo _handler;
        private CategoryMapper _categoryMapper;
        /// <summary>
        /// When true, FindOrCreateElementToUpdate searches existing direct shapes before creating
        /// new ones; ApplyUpdate sets it for the run and clears it afterwards.
        /// </summary>
        private bool _isUpdate;
        /// <summary>
        /// When above zero, property keys use labels (with a bracketed category label) instead of
        /// raw names; Import sets it to REVIT_PLUGIN_INTERNAL_VERSION and ApplyUpdate reads the
        /// value stored by the earlier run so keys match.
        /// </summary>
        private int _importVersion;
        /// <summary>
        /// Category, then component type name, then element id, mapped to what the new file
        /// expects; filled before an update so obsolete elements can be deleted and kept family
        /// instances reused.
        /// </summary>
        private Dictionary<BuiltInCategory, Dictionary<string, Dictionary<string, UpdateFeatureInstanceDetails>>> _updateDetails;
        /// <summary>
        /// Guids, or guid plus key for SAT pieces, already generated in the current group;
        /// GenerateFeatures clears it between groups, so duplicates are skipped only within one
        /// group.
        /// </summary>
        private HashSet<string> _generatedFeatures;
        /// <summary>
        /// Assigned only inside the using blocks of Import and ApplyUpdate; FireProgressUpdate
        /// checks for null, but GenerateFeatures sets ActiveValue and Maximum directly, so it must
        /// run inside one of those blocks.
        /// </summary>
        private IWProgressBar m_progress;
        /// <summary>
        /// Geometry converted from SAT files, keyed by data guid, so identical SAT content shared
        /// by several features is converted once per generator.
        /// </summary>
        private Dictionary<string, IList<GeometryObject>> _satGeometries;
        /// <summary>
        /// Data guid to temporary .sat file written by GetAcisGeometryInfo, so each source record
        /// is written to disk once.
        /// </summary>
        private Dictionary<string, string> _satTempFilenames;
        /// <summary>
        /// Open for the duration of Import or ApplyUpdate and set to null when they finish or fail;
        /// GenerateDirectShape and GetAcisGeometryInfo read through it.
        /// </summary>
        private IMXReader _reader;

        /// <summary>
        /// Loads the update status from the JSON file that has the IMX file's name with a .json
        /// extension, and treats the run as a new import.
        /// </summary>
        public Generator(Document document, string imxFileName, string assemblyFolder) : this(document, imxFileName, RevitUpdateStatus.LoadStatus(Path.ChangeExtension(imxFileName, ".json"), assemblyFolder), true) {}

        /// <summary>
        /// Wires up the family loader, category mapper and update handler, creates temporary
        /// folders, reads the shared-to-internal transform, reapplies category overrides stored in
        /// the project information, and then collects category properties inside a transaction; on
        /// a new import it also unhides every standard category in the 3D view.
        /// </summary>
        public Generator(Document document, string imxFileName, RevitUpdateStatus updateReq, bool newImport)
        {
            _document = document;
            _isUpdate = !newImport;

            _familyManager = new FamilyLoader(_document);
            _familySearchPath = new List<string>();
            _concreteFamilies = new HashSet<Autodesk.Revit.DB.Family>();
            _satGeometries = new Dictionary<string, IList<GeometryObject>>();
            _satTempFilenames = new Dictionary<string, string>();
            _updateDetails = new Dictionary<BuiltInCategory, Dictionary<string, Dictionary<string, UpdateFeatureInstanceDetails>>>();
            _generatedFeatures = new HashSet<string>();
            _structureIds = new List<string>();

            // Referenced families are expected in a zip beside the IMX file with the same base
            // name; FindParametricReference and ShowUnsupportedFamily both use this path.
            _zipRfaFileName = Path.ChangeExtension(imxFileName, ".zip");

            _updateReq = updateReq;
            _categoryMapper = new CategoryMapper(updateReq);

            _handler = new UpdateHandlerInfo(_document, _categoryMapper, newImport);
            // Fetches the 3D view at construction; later generation paths return early when
            // GetView3d gives null.
            _handler.GetView3d();

            // Inserting at index 0 of the still empty list just copies the structure ids from the
            // create info.
            _structureIds.InsertRange(0, updateReq.CreateInfo.StructureIds);

            if (newImport) {
                // Ensure Paths are populated in the current host
                _updateReq.EnsurePathsAreUpdated(Path.ChangeExtension(imxFileName, ".json"));
            }

            // A unique folder per generator; it becomes the family temporary path that
            // SetFamilySearchPath appends to the search list.
            DirectoryInfo di = Directory.CreateDirectory(Path.GetTempPath() + "IWToRevit_" + Guid.NewGuid().ToString());
            _sharedToInternal = _document.ActiveProjectLocation.GetTotalTransform();
            if (_sharedToInternal != null) {
                // Mapping the internal origin back through the inverse transform gives its shared
                // coordinates, which IWToRevit compares against incoming points.
                _revitInternalOriginInShared = _sharedToInternal.Inverse.OfPoint(XYZ.Zero);
            }

            // Parent folder of the IMX file with a trailing backslash.
            _templatePath = Directory.GetParent(imxFileName).FullName + "\\";

            _familyTempPath = di.FullName;
            // CreateDirectory returns the folder even when it already exists; if it still does not
            // exist, the path is emptied so SetFamilySearchPath does not add a dead entry.
            if (!Directory.CreateDirectory(_familyTempPath).Exists) {
                _familyTempPath = "";
            }

            // Separate random folder for extracted SAT files; Import and ApplyUpdate delete it
            // with its contents at the end of a successful run.
            _satTempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(_satTempDirectory);

            var info = _document.ProjectInformation;
            if (info != null) {
                // Category mapping JSON that Import stores in the project information under
                // App.CategoryMapping is read back here, so a later run keeps the mapping the
                // project already uses.
                var catMapping = info.LookupParameter(App.CategoryMapping);
                if (catMapping != null && catMapping.HasValue) {
                    var categoryKeyValues = Newtonsoft.Json.JsonConvert.DeserializeObject<RevitCategoryKeyValues>(catMapping.AsString());
                    RevitUpdateStatus.ApplyCategoryOverrides(_updateReq, categoryKeyValues);
                }
            }

            // Override groups are loaded before the transaction starts; property mapping and
            // per-category properties are gathered inside it.
            _handler.LoadCategoryOverrideGroups();
            using (new GeneratorTransactionCommitter(this, Properties.Resources.UpdateCategories)) {
                var standardCategories = _categoryMapper.GetCategories();
                _handler.LoadPropertyMapping();
                foreach (var cat in standardCategories) {
                    _handler.CollectCategoryProperties(cat);
                    if (newImport) {
                        var categoryId = new ElementId(cat);
                        // On a new import hidden categories are shown again so the elements about
                        // to be generated are visible in the 3D view.
                        if (_handler.GetView3d().GetCategoryHidden(categoryId)) {
                            _handler.GetView3d().SetCategoryHidden(categoryId, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Name handed to GeneratorTransaction and nested committers when a step needs its own
        /// transaction; nothing in this class assigns it apart from the setter.
        /// </summary>
        public string ActiveTransactionName
        {
            get
            {
                return _activeTransactionName;
            }
            set
            {
                _activeTransactionName = value;
            }
        }



        /// <summary>
        /// Keeps the caller's list itself, not a copy, and appends the temporary family folder to
        /// it, so the caller's list changes too. FindFamilySymbol uses each entry as a prefix for a
        /// family file name, so entries end with a backslash or are empty.
        /// </summary>
        public void SetFamilySearchPath(List<string> familySearchPath)
        {
            _familySearchPath = familySearchPath;

            if (_familyTempPath.Length > 0) {
                _familySearchPath.Add(_familyTempPath + "\\");                   
            }
        }

        /// <summary>
        /// Assimilates any group still open first, so at most one transaction group is active at a
        /// time.
        /// </summary>
        private void StartGroupTransaction(string name)
        {
            CommitGroupTransaction();

            _transactionGroup = new Autodesk.Revit.DB.TransactionGroup(_document, name);
            _transactionGroup.Start();
        }

        /// <summary>
        /// Assimilate merges every transaction committed inside the group into one undo step; the
        /// field is reset to null so a second call does nothing.
        /// </summary>
        private void CommitGroupTransaction()
        {
            if(_transactionGroup != null){
                using (_transactionGroup) {
                    _transactionGroup.Assimilate();
                }
            }            
            _transactionGroup = null;
        }

        /// <summary>
        /// Every transaction started here routes its failures to the FailProcessor singleton, whose
        /// reactor feeds HasFailures and the log.
        /// </summary>
        private void LocalStartTransaction(string name)
        {
            _transaction = new Autodesk.Revit.DB.Transaction(_document);
            var failOpts = _transaction.GetFailureHandlingOptions();
            failOpts.SetFailuresPreprocessor(FailProcessor.Instance());
            _transaction.SetFailureHandlingOptions(failOpts);
            _transaction.Start(name);
        }

        /// <summary>
        /// Clears recorded failures, commits whatever transaction is open without reopening one,
        /// then starts a fresh transaction with the given name, so HasFailures afterwards reflects
        /// only this new work.
        /// </summary>
        internal void StartTransaction(string name)
        {
            ResetFailures();
            CommitTransaction(Properties.Resources.NoneString, false);
            LocalStartTransaction(name);
        }

        /// <summary>
        /// With reOpen true, the default, a new transaction under the given name starts immediately
        /// after the commit, so _transaction stays open for later edits; with false nothing is left
        /// open.
        /// </summary>
        internal void CommitTransaction(string name, bool reOpen = true)
        {
            if (_transaction != null)
            {
                _transaction.Commit();
            }

            if (reOpen)
            {
                LocalStartTransaction(name);
            }
            else
            {
                _transaction = null;
            }
        }

        /// <summary>
        /// Mirrors CommitTransaction: discards the open transaction's changes and, unless reOpen is
        /// false, starts a new one named NoneString.
        /// </summary>
        internal void RollbackTransaction(bool reOpen = true)
        {
            if (_transaction != null) {
                _transaction.RollBack();
            }

            if (reOpen) {
                LocalStartTransaction(Properties.Resources.NoneString);
            } else {
                _transaction = null;
            }
        }

        /// <summary>
        /// Each update refreshes the bar and then pauses 50 ms, so every progress message adds that
        /// delay to the run.
        /// </summary>
        private void FireProgressUpdate(string message)
        {
            if (m_progress != null) {
                m_progress.ShowMessage(message);
                m_progress.Refresh();
                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Adds stepVal while the bar is below Maximum and shows the new value with a percent sign;
        /// once Maximum is reached, later calls show the saving message instead. Example: 26 items
        /// give a step of 2, and after thirteen steps the bar shows 26.
        /// </summary>
        private void FireProgressUpdate(int stepVal)
        {
            if (m_progress != null)
            {
                if (m_progress.ActiveValue < m_progress.Maximum)
                {
                    m_progress.ActiveValue += stepVal;
                    m_progress.ShowMessage(m_progress.ActiveValue.ToString() +  " %");
                    m_progress.Refresh();
                    System.Threading.Thread.Sleep(50);
                }
                else
                {
                    FireProgressUpdate(Properties.Resources.SavingString);
                }
            }
        }

        /// <summary>
        /// Uses the Name identity parameter, falling back to the feature ID when the key is missing
        /// or its value is empty.
        /// </summary>
        private string GetFeatureName(Feature feature)
        {
            string name;
            if (!feature.DataIdentityParameters.TryGetValue("Name", out name) || string.IsNullOrEmpty(name)) {
                name = feature.ID;
            }
            return name;
        }

        /// <summary>
        /// Compares the feature's coordinate system with the document's site location. With no site
        /// system set, the feature's WKT is applied when it has one; otherwise a differing or empty
        /// name triggers a compatibility test on a temporary duplicate. Returns false after logging
        /// when the systems cannot be matched, and GenerateFeatures then skips the feature.
        /// </summary>
        public bool SetCoordSys(Feature feature)
        {
            bool coordSysOk = false;

            string fname = GetFeatureName(feature);
            using (var committer = new GeneratorTransactionCommitter(this, string.Format(Properties.Resources.SetCoordinateSystem, fname))) {
                BeginGenerateNewType(feature.ComponentTypeName, feature.Guid);
                try {
                    string coordSysName = _reader.CoordSysName(feature);
                    string coordSysWkt = _reader.CoordSysWkt(feature);
                    var siteLocation = _document.SiteLocation;
                    string siteLocationWkt = siteLocation.GeoCoordinateSystemDefinition;

                    // Starts as accepted: a site without a system and a feature without WKT both
                    // leave the result true.
                    coordSysOk = true;

                    if (siteLocationWkt.Length == 0) {
                        if (coordSysWkt.Length > 0) {
                            try {
                                siteLocation.SetGeoCoordinateSystem(coordSysWkt);
                            } 
                            catch (Exception ex) {
                                FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_warn, string.Format(Properties.Resources.Error1String, coordSysName, ex.Message)));
                                coordSysOk = false;
                            }
                        }
                    } else {
                        SiteLocation compareLocation;
                        // Equal system names are accepted without comparing WKT; only a different
                        // or empty name leads to the duplicate test below.
                        if (coordSysName.Length == 0 || coordSysName != siteLocation.GeoCoordinateSystemId) {
                            coordSysOk = false;
                            if (coordSysWkt.Length > 0) {
                                // The duplicate site location exists only inside this transaction,
                                // which is rolled back after IsCompatibleWith, so the document
                                // keeps no copy of it.
                                StartTransaction(Properties.Resources.IMXSiteLocation);
                                compareLocation = siteLocation.Duplicate(Properties.Resources.IMXSiteLocation) as SiteLocation;
                                compareLocation.SetGeoCoordinateSystem(coordSysWkt);
                                coordSysOk = siteLocation.IsCompatibleWith(compareLocation);                                
                                committer.RollbackTransaction();
                            }
                        }
                        if (!coordSysOk) {
                            FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_error, string.Format(Properties.Resources.Error2String,
                                                                            feature.ID, coordSysName, siteLocation.GeoCoordinateSystemId)));
                        }
                    }
                } catch (Exception ex) {
                    // Any unexpected error, including a failed duplicate, is logged as an error
                    // for this feature and rejects the coordinate system.
                    FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_error, string.Format(Properties.Resources.Error3String,
                                                                                feature.ID, ex.Message)));
                    coordSysOk = false;
                }

                EndGenerateNewType();
            }

            return coordSysOk;
        }

        /// <summary>
        /// Runs the full generation pass: properties for all lists first, then a progress total,
        /// then bridges, tunnels, roads, generic objects and decorations in that order, each group
        /// with its own duplicate check. Concrete families collected along the way are edited for
        /// rebar hosting at the end.
        /// </summary>
        public void GenerateFeatures(List<Structure> bridges, List<Structure> tunnels, List<Road> roads, List<Feature> genericObjects, List<LinearDecoration> decorations)
        {
            // Do this first so the properties exist before we try to locate or create elements
            GenerateProperties(bridges);
            GenerateProperties(tunnels);
            GenerateProperties(genericObjects);
            GenerateProperties(decorations);

            // The progress total counts structure components, not structures, plus each road,
            // generic object and decoration, matching the number of progress steps taken below.
            int count = 0;
            //Analyze the number of components for the progress bar
            foreach (var bridge in bridges) {
                count += bridge.Components.Count;
            }

            foreach (var tunnel in tunnels) {
                count += tunnel.Components.Count;
            }

            count += roads.Count;
            count += genericObjects.Count;
            count += decorations.Count;
            m_progress.ActiveValue = 0;
            m_progress.Maximum = count;

            // We'll update the display about thirteen times
            int progressInterval = (int)Math.Ceiling(m_progress.Maximum / 13.0);

            // Cleared before each group, so a guid repeated in two groups is generated in both,
            // while a repeat inside one group is skipped.
            _generatedFeatures.Clear();
            foreach (var bridge in bridges) {

                var bridgeName = GetFeatureName(bridge);
               
                // Must be set before SetCoordSys and IWToRevit so the structure's start point and
                // every component coordinate are scaled with this structure's factor.
                _unitScale = bridge.UnitScale;

                // A structure whose coordinate system does not match is skipped with all its
                // components.
                if (!SetCoordSys(bridge)) continue;

                using (new GeneratorTransactionCommitter(this, Properties.Resources.SetBridgeStartPoint)) {                    
                    var deckStartPoint = bridge.StartPoint;
                    deckStartPoint.Z = bridge.MinTerrainElevation;
                    // Only the side effect matters here: the converted point is discarded, but
                    // IWToRevit may move the project position close to this start point, which is
                    // why the call needs a transaction.
                    IWToRevit(deckStartPoint);
                }

                foreach (Feature component in bridge.Components) {
                     // Guids are tracked across every bridge in the list, so a component shared by
                     // two bridges is generated once with the first bridge's part sizes.
                     if (!_generatedFeatures.Contains(component.Guid)) {
                        _generatedFeatures.Add(component.Guid);
                        Generate(component, bridge.PartSizes);
                        // update progress bar progress after 
                        FireProgressUpdate(progressInterval);
                    }
                }
            }

            _generatedFeatures.Clear();
            foreach (var tunnel in tunnels) {
                var tunnelName = GetFeatureName(tunnel);
                
                _unitScale = tunnel.UnitScale;

                if (!SetCoordSys(tunnel)) continue; 

                // Set project to tunnel coordinates
                using (new GeneratorTransactionCommitter(this, Properties.Resources.SetTunnelStartPoint)) {
                    var structureStartPoint = tunnel.StartPoint;
                    structureStartPoint.Z = tunnel.MinTerrainElevation;
                    IWToRevit(structureStartPoint);
                }

                foreach (Feature component in tunnel.Components) {
                    if (!_generatedFeatures.Contains(component.Guid)) {
                        _generatedFeatures.Add(component.Guid);
                        Generate(component, tunnel.PartSizes);
                        // update progress bar progress after 
                        FireProgressUpdate(progressInterval);
                    }
                }
            }

            _generatedFeatures.Clear();

            int roadCount = 0;
            // Hosts whose sub-version string equals REVIT_NO_ALIGNMENTSUPORT_VER do not get
            // alignments; the road mesh is still generated.
            var hostSupportsAlignments = _document.Application.SubVersionNumber != REVIT_NO_ALIGNMENTSUPORT_VER;
            // Alignment support requires IMX 2.22 or later
            bool fileSupportsAlignments = _imxVersion > IMX_MAX_VERSION_ALIG_NOT_ALLOWED;
            foreach (var road in roads) {
                roadCount += 1;
                string  name = road.AlignmentName;
                if (String.IsNullOrEmpty(name)) {
                    name = String.Format(Properties.Resources.RoadString, roadCount.ToString());
                }

                if (!SetCoordSys(road)) continue;

                using (new GeneratorTransactionCommitter(this, string.Format(Properties.Resources.CreateRoad, name))) {

                    var alignmentGuid = road.AlignmentGuid;
                    // An alignment is created or updated only when host and file both allow it and
                    // the road carries both alignment JSON and an alignment guid.
                    if (hostSupportsAlignments && fileSupportsAlignments && !String.IsNullOrEmpty(road.Alignment3dJson) && !String.IsNullOrEmpty(alignmentGuid)) {
                        try {
                            // Note the data in the IMX Alignment is in terms of distance along alignment
                            double aminus = 0.0;
                            double aplus = 0.0;
                            var start = road.StartDistanceAlongAlignment * _metresToFeet;
                            var end = road.EndDistanceAlongAlignment * _metresToFeet;
                            // A missing distance arrives as NaN and stays NaN after scaling; the
                            // structure range distances are used instead, with fixed offsets on
                            // either side.
                            if (double.IsNaN(start) || double.IsNaN(end)) {
                                //missing road start and/or end mileage use value found in T3D (Project Navigator file) for road related
                                aminus = -984.251968503937;
                                aplus = 984.251968503937;
                                start = road.StructureRangeStartDistance * _metresToFeet;
                                end = road.StructureRangeEndDistance * _metresToFeet;
                            }
                            var data = new Autodesk.Revit.DB.Infrastructure.AlignmentData {
                                JSON = road.Alignment3dJson,
                                DisplayedStartDistance = start,
                                DisplayedEndDistance = end,
                                MaxDisplayedStartOffset = aminus,
                                MaxDisplayedEndOffset = aplus
                            };

                            // An alignment already stored under the road's guid is updated,
                            // otherwise a new one is created; a failure is logged for this road
                            // and the mesh below is still generated.
                            var currentAlignment = Autodesk.Revit.DB.Infrastructure.Alignment.Get(_document, new Guid(alignmentGuid));
                            if (currentAlignment == null) {
                                Autodesk.Revit.DB.Infrastructure.Alignment.CreateAlignment(_document, data);
                            } else {
                                Autodesk.Revit.DB.Infrastructure.Alignment.UpdateAlignment(_document, data);
                            }
                        } catch (Exception ex) {
                            FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_error, string.Format(Properties.Resources.Error4String, name, ex.Message)));
                        }
                    }

                    // Created lazily once and shared by every road and decoration in the run.
                    if (_roadMaterial == null) {
                        _roadMaterial = new RoadMaterial(_document);
                    }

                    // Roads are built as meshes: with createSolid false no solid attempt is made.
                    GenerateDirectShape(road, _roadMaterial, false);

                    FireProgressUpdate(progressInterval);
                }
            }

            _generatedFeatures.Clear();
            if (genericObjects.Count != 0) {
                foreach (var genericObject in genericObjects) {
                    if (!SetCoordSys(genericObject)) continue;
                    var name = GetFeatureName(genericObject);                    

                    //use sat for importing
                    using (new GeneratorTransactionCommitter(this, string.Format(Properties.Resources.ImportGenerateObject, name))) {
                        // The duplicate check sits inside the committer, so a skipped duplicate
                        // still opens and commits an empty transaction; continue leaves the using
                        // block normally.
                        if (!_generatedFeatures.Contains(genericObject.Guid)) {
                            _generatedFeatures.Add(genericObject.Guid);
                        } else {
                            continue;
                        }                        
                        Generate(genericObject);
                        FireProgressUpdate(progressInterval);
                    }
                }
            }

            _generatedFeatures.Clear();
            if (decorations.Count != 0) {
                foreach (var decoration in decorations) {
                    if (!SetCoordSys(decoration)) continue;                    
                    var name = GetFeatureName(decoration);

                    using (new GeneratorTransactionCommitter(this, "Import decoration object: '" + name + "'")) {
                        if (!_generatedFeatures.Contains(decoration.Guid)) {
                            _generatedFeatures.Add(decoration.Guid);
                        } else {
                            continue;
                        }
                        if (_roadMaterial == null) {
                            _roadMaterial = new RoadMaterial(_document);
                        }

                        // Decorations that carry ACIS geometry are first tried as solids and fall
                        // back to meshes; others go straight to meshes.
                        bool createSolid = false;
                        if (decoration.AcisGeometries.Count > 0) createSolid = true;
                        GenerateDirectShape(decoration, _roadMaterial, createSolid);
                        FireProgressUpdate(progressInterval);
                    }
                }
            }

            _generatedFeatures.Clear();
            //Set the family hosting for concrete parts
            SetConcreteFamiliesToHostRebar();

        }

        /// <summary>
        /// Builds display keys for the visible parameters that have type information, sorted by
        /// key; parameters without a type or marked hidden are left out. With _importVersion above
        /// zero, a label with category label gives "[Top] Width", a label alone gives "Width", and
        /// a category label alone brackets the name; otherwise the raw name is used. On a repeated
        /// key the first parameter wins.
        /// </summary>
        private SortedList<string, PropertyNaming> GenerateSortedPropertyList(Dictionary<string, string> parameters, Dictionary<string, PropertyNaming> parametersType)
        {
            var propertyList = new SortedList<string, PropertyNaming>();
            foreach (var paramItem in parameters) {
                PropertyNaming props;
                if (parametersType.TryGetValue(paramItem.Key, out props) && !props.Hidden) {
                    var keyName = props.Name;
                    if (_importVersion > 0) {
                        if (!string.IsNullOrEmpty(props.Label)) {
                            if (!string.IsNullOrEmpty(props.CategoryLabel)) {
                                keyName = "[" + props.CategoryLabel + "] " + props.Label;
                            } else {
                                keyName = props.Label;
                            }
                        } else if (!string.IsNullOrEmpty(props.CategoryLabel)) {
                            keyName = "[" + props.CategoryLabel + "] " + props.Name;
                        } else {
                            keyName = props.Name;
                        }
                    } else {
                        keyName = props.Name;
                    }
                    if (!propertyList.ContainsKey(keyName)) { 
                        propertyList.Add(keyName, props);
                    }
                }
            }
            return propertyList;
        }

        private PropertyNaming ConvertToPropertyNaming(string label, string name, IWParameterType type)
        {
            return new PropertyNaming {
                Name = name,
                Label = label,
                Type = type
            };
        }

        /// <summary>
        /// Creates every property for all categories the feature maps to, dimension properties
        /// included.
        /// </summary>
        protected void GenerateProperties(Feature element)
        {
            GeneratePropertiesInternal(element, null);
        }

        /// <summary>
        /// Creates properties only for the given categories and skips the dimension properties
        /// taken from part instances and slices.
        /// </summary>
        protected void GenerateProperties(Feature element, HashSet<BuiltInCategory> featureOverrideCategories)
        {
            GeneratePropertiesInternal(element, featureOverrideCategories, true);
        }

        /// <summary>
        /// For each category except generic models, makes sure the shared properties exist: guid,
        /// class id and feature id first, then data identity, static and, unless skipped, dimension
        /// properties. Dimension properties are sampled from the first part instance and from the
        /// first slice of a deck's first segment, a girder or a tunnel segment, so parameters that
        /// appear only in later instances or slices get no property.
        /// </summary>
        protected void GeneratePropertiesInternal(Feature element, HashSet<BuiltInCategory> featureOverrideCategories = null, bool skipDynamic = false)
        {
            var categories = featureOverrideCategories == null ? FeatureToCategories(element) : featureOverrideCategories;
            foreach (var category in categories) {

                // Generic models get no properties here, matching SetElementDetails, which also
                // writes no parameter values for that category.
                if (category == BuiltInCategory.OST_GenericModel) {
                    continue;
                }

                _handler.GetOrCreateProperty(element.ComponentTypeName, category,
                   ConvertToPropertyNaming(Properties.Resources.GuidLabel, "Guid", IWParameterType.IW_CHAR), "",
                   IWPropertyType.Identity, null);
                _handler.GetOrCreateProperty(element.ComponentTypeName, category,
                   ConvertToPropertyNaming(Properties.Resources.ClassIdLabel, "ClassId", IWParameterType.IW_INTEGER), "",
                   IWPropertyType.Identity, null);
                _handler.GetOrCreateProperty(element.ComponentTypeName, category,
                   ConvertToPropertyNaming(Properties.Resources.FeatureIdLabel, "FeatureId", IWParameterType.IW_INTEGER), "",
                   IWPropertyType.Identity, null);

                if (element.DataIdentityParameters != null && element.DataIdentityParameters.Count > 0) {
                    foreach (var parameter in element.DataIdentityParameters) {
                        PropertyNaming props;
                        // A data identity parameter without a type entry gets no property.
                        if (element.DataIdentityParametersType.TryGetValue(parameter.Key, out props)) {
                            _handler.GetOrCreateProperty(element.ComponentTypeName, category,
                               props, "", IWPropertyType.Identity, element.DataIdentityParametersType);
                        }
                    }
                }

                if (element.StaticParameters != null && element.StaticParameters.Count > 0) {
                    foreach (var parameter in element.StaticParameters) {
                        PropertyNaming props;
                        if (element.StaticParametersType.TryGetValue(parameter.Key, out props)) {
                            // Static properties pass the component type name; SetElementDetails
                            // later looks them up under the component type name followed by the
                            // parameter key.
                            _handler.GetOrCreateProperty(element.ComponentTypeName, category,
                               props, element.ComponentTypeName, IWPropertyType.General, element.StaticParametersType);
                        }
                    }
                }

                if (!skipDynamic) {
                    if (element.PartInstances != null && element.PartInstances.Count > 0) {
                        var partInstance = element.PartInstances[0];
                        var sortedList = GenerateSortedPropertyList(partInstance.Parameters, partInstance.ParameterTypes);                    
                        foreach (var itemPair in sortedList) {
                            // Dimension properties of part instances pass the part size guid;
                            // SetElementDetails looks them up under the part size guid followed by
                            // the parameter key.
                            _handler.GetOrCreateProperty(element.ComponentTypeName, category,
                                ConvertToPropertyNaming(itemPair.Key, itemPair.Value.Name, itemPair.Value.Type), partInstance.PartSizeGUID,
                                IWPropertyType.Dimension, partInstance.ParameterTypes, partInstance.PartSizeGUID);
                        }
                    }

                    var deck = element as Deck;
                    if (deck != null) {
                        if (deck.Segments.Count > 0) {
                            var segment = deck.Segments[0] as Segment;
                            if (segment != null && segment.Slices.Count > 0) {
                                var sortedList = GenerateSortedPropertyList(segment.Slices[0].Parameters, segment.ParameterTypes);
                                foreach (var itemPair in sortedList) {
                                    _handler.GetOrCreateProperty(element.ComponentTypeName, category,
                                        ConvertToPropertyNaming(itemPair.Key, itemPair.Value.Name, itemPair.Value.Type), "",
                                        IWPropertyType.Dimension, segment.ParameterTypes);
                                }
                            }
                        }
                    } else {
                        var girder = element as Girder;
                        if (girder != null) {
                            if (girder.Slices.Count > 0) {
                                var sortedList = GenerateSortedPropertyList(girder.Slices[0].Parameters, girder.ParameterTypes);
                                foreach (var itemPair in sortedList) {
                                    _handler.GetOrCreateProperty(element.ComponentTypeName, category,
                                        ConvertToPropertyNaming(itemPair.Key, itemPair.Value.Name, itemPair.Value.Type), "",
                                        IWPropertyType.Dimension, girder.ParameterTypes);
                                }
                            }
                        } else {
                            var tunnelSegm = element as TunnelSegment;
                            if (tunnelSegm != null) {
                                if (tunnelSegm.Slices.Count > 0) {
                                    var sortedList = GenerateSortedPropertyList(tunnelSegm.Slices[0].Parameters, tunnelSegm.ParameterTypes);
                                    foreach (var itemPair in sortedList) {
                                        _handler.GetOrCreateProperty(element.ComponentTypeName, category,
                                            ConvertToPropertyNaming(itemPair.Key, itemPair.Value.Name, itemPair.Value.Type), "",
                                            IWPropertyType.Dimension, tunnelSegm.ParameterTypes);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Generates one feature inside its own transaction and log scope: family-based parts
        /// first, then lofted direct shapes for the remaining extrusions, then, for decks, each
        /// segment recursively with the deck as parent. Errors are logged as warnings for the
        /// feature, and the log scope is still closed.
        /// </summary>
        protected void Generate(Feature feature, List<CrossSections> partSizes = null, Feature parentFeature = null)
        {
            using (new GeneratorTransactionCommitter(this, string.Format(Properties.Resources.GenerateString, feature.ComponentTypeName)))
            {
                BeginGenerateNewType(feature.ComponentTypeName, feature.Guid);
                try {
                    var partStatuses = new List<bool>();
                    // One status per part instance is recorded here; GenerateDirectLoft skips the
                    // extrusion at each index whose status is true, so this call has to come
                    // first.
                    GenerateByFamily(feature, partSizes, partStatuses);

                    // Extrude objects using the former IMX definition
                    // NOTE: THIS SHOULD BE PERFORMED AFTER GENERATING BY FAMILY
                    ConcreteMaterial concreteMaterial = new ConcreteMaterial(_document);
                    // Deck segments are placed in the deck's category, not their own.
                    var category = parentFeature == null ? FeatureToCategory(feature) : FeatureToCategory(parentFeature);
                    GenerateDirectLoft(feature, partStatuses, concreteMaterial, category, parentFeature);

                    // Add inner parts
                    if (feature.ComponentTypeName == "DECKS")
                    {
                        // A DECKS type name is taken to mean a Deck object; each segment is
                        // generated with the same part sizes and the deck as parent.
                        foreach (Segment segment in (feature as Deck).Segments)
                        {
                            Generate(segment, partSizes, feature);
                        }
                    }

                } catch (Exception e) {
                    FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_warn, string.Format(Properties.Resources.Error5String, feature.ID, e.Message)));
                }
                EndGenerateNewType();
            }
        }


        /// <summary>
        /// Adds exactly one status per part instance. A part size found by CacheName, or by
        /// PartSizeGUID when CacheName is empty, is recorded as not generated and left to the
        /// lofts; without one, a non-empty PartSizeGUID tries the family, SAT and named-family
        /// sources; everything else is recorded as not generated.
        /// </summary>
        protected void GenerateByFamily(Feature element, List<CrossSections> partSizes, List<bool> partStatuses)
        {
            if (element.PartInstances == null || element.PartInstances.Count == 0) {
                return;
            }
            foreach(PartInstance partInstance in element.PartInstances) {

                CrossSections partDefinition = null;
                if (partSizes != null) {
                    foreach (var part in partSizes) {
                        if (partInstance.CacheName.Length > 0) {
                            if (partInstance.CacheName == part.PartSizeGUID) {
                                partDefinition = part;
                            }
                        } else{
                            if (partInstance.PartSizeGUID == part.PartSizeGUID) {
                                partDefinition = part;
                            }
                        }
                        if (partDefinition != null) break;
                    }
                }

                bool generated = true;
                if (partDefinition != null) {
                    generated = false;
                } else if (!string.IsNullOrEmpty(partInstance.PartSizeGUID)) {
                    if (!GenerateFromReferencedSatOrFamily(element, partInstance)) {
                        generated = false;
                    }
                } else {
                    generated = false;
                }
                partStatuses.Add(generated);
            }
        }

        /// <summary>
        /// Places a non-structural instance of the part definition's symbol at the single path
        /// point; a path that is not exactly one point, or a symbol that cannot be loaded, gives
        /// false.
        /// </summary>
        protected bool GenerateGeneric(Feature element, PartInstance partInstance, CrossSections partDefinition)
        {
            if (partInstance.Path == null || partInstance.Path.Count != 1) {
                return false;
            }
            XYZ origin = IWToRevit(partInstance.Path[0]);
            var transaction = new GeneratorTransaction(this, _activeTransactionName);
            FamilySymbol symbol = _familyManager.GetFamilySymbol(partDefinition.FilePath, partDefinition.PartSizeGUID, transaction);
            if (symbol == null) {
                return false;
            }
            return _document.Create.NewFamilyInstance(origin, symbol, StructuralType.NonStructural) != null;
        }

        /// <summary>
        /// Places a structural beam along a straight part path. Each end is shortened by width
        /// times tan(skew) over 1.8, at least 0.05 ft: width 2 ft and skew 0.5 rad give about 0.607
        /// ft, skew 0 gives 0.05 ft. Paths with fewer than two points, a missing symbol, or a point
        /// farther than the tolerance from the straight line return false.
        /// </summary>
        protected bool GenerateBeam(Feature element, PartInstance partInstance, CrossSections partDefinition)
        {
            if (partInstance.Path == null || partInstance.Path.Count < 2) {
                return false;
            }
            double startSkew = 0.0;
            double endSkew = 0.0;
            double startCut = 0.0;
            double endCut = 0.0;
            double width = 0.0;
            BBox2d bbox = partDefinition.BBox;
            if (bbox.IsValid) {
                // Width is the part section's horizontal extent in feet; an invalid box leaves it
                // zero, so cuts fall back to the 0.05 ft minimum.
                width = (bbox.Max.X - bbox.Min.X) * _metresToFeet;
            }
            if (element.EndPlanes.Count > 0) {
                startSkew = element.EndPlanes[0].Skew;
                startCut = Math.Abs(width * Math.Tan(startSkew) / 1.8);
                if (startCut < 0.05) {
                    startCut = 0.05;
                }
            }
            if (element.EndPlanes.Count > 1) {
                endSkew = element.EndPlanes[1].Skew;
                endCut = Math.Abs(width * Math.Tan(endSkew) / 1.8);
                if (endCut < 0.05) {
                    endCut = 0.05;
                }
            }

            var points = new List<XYZ>();
            foreach (Position position in partInstance.Path) {
                points.Add(IWToRevit(position));
            }

            var transaction = new GeneratorTransaction(this, _activeTransactionName);
            FamilySymbol symbol = _familyManager.GetFamilySymbol(partDefinition.FilePath, partDefinition.PartSizeGUID, transaction);
            if (symbol == null) {
                return false;
            }

            XYZ start = points[0];
            XYZ end = points[points.Count - 1];
            Line path = Line.CreateBound(start, end);
            double tolerance = _straightPathTolerance;
            if (element.ComponentTypeName == "GIRDERS") {
                tolerance *= 100.0;
            }
            foreach (XYZ point in points) {
                if (path.Distance(point) > tolerance) {
                    return false;
                }
            }

            XYZ direction = end - start;
            double horizontalLength = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
            // Dividing by the horizontal length makes the horizontal part of the direction a unit
            // vector, so each cut shortens the beam by exactly that many feet in plan while the
            // ends stay on the sloped line.
            direction /= horizontalLength;
            start += startCut * direction;
            end -= endCut * direction;
            Line beamLine = Line.CreateBound(start, end);
            Level level = _familyManager.GetLevelZero();
            FamilyInstance beam = _document.Create.NewFamilyInstance(beamLine, symbol, level, StructuralType.Beam);
            // Joins are disallowed at both ends so Revit does not extend or trim the beam against
            // neighbours, which would undo the skew cuts set below.
            StructuralFramingUtils.DisallowJoinAtEnd(beam, 0);
            StructuralFramingUtils.DisallowJoinAtEnd(beam, 1);
            // The family parameters take the end angle measured from the beam axis: a zero skew
            // gives a right angle at both ends, and the end skew is applied with opposite sign.
            SetParameter(beam, "skew1", Math.PI / 2 + startSkew);
            SetParameter(beam, "len1", startCut);
            SetParameter(beam, "skew2", Math.PI / 2 - endSkew);
            SetParameter(beam, "len2", endCut);
            return beam != null;
        }

        /// <summary>
        /// Creates one direct shape per optimized mesh the reader returns for the feature's object
        /// ids.
        /// </summary>
        internal void GenerateDirectShape(Feature feature, BaseMaterial material, bool createSolid = true)
        {
            foreach (Mesh mesh in _reader.ReadOptimizedMeshes(feature.ObjIds, true)) {
                GenerateDirectShape(feature, mesh, material, createSolid);
            }
        }

        /// <summary>
        /// Places a mesh as a direct shape. A mesh with a transform is tried through its SAT data
        /// first; otherwise, or when that produced nothing, a tessellated shape is built from the
        /// triangle list, as a solid when requested and as a mesh otherwise. Any exception is
        /// logged with the feature and mesh key.
        /// </summary>
        internal void GenerateDirectShape(Feature feature, Mesh IWMesh, BaseMaterial material, bool createSolid = true)
        {
            try {
                bool generated = false;
                if (IWMesh.Transform != null) {
                    Transform transform = MatrixToRevit(IWMesh.Transform, true);
                    generated = GenerateFromSat(feature, transform, IWMesh.Key);
                }
                if (generated) {
                    return;
                }

                using (new GeneratorTransactionCommitter(this, Properties.Resources.CreatingTriangulatedMesh, true, _activeTransactionName)) {
                    var builder = new TessellatedShapeBuilder();
                    builder.OpenConnectedFaceSet(true);
                    // Indices are read in triples starting at the third one, so a trailing
                    // incomplete triple is ignored: 7 indices give triangles (0,1,2) and (3,4,5).
                    for (int i = 2; i < IWMesh.Indices.Count; i += 3) {
                        int index0 = IWMesh.Indices[i - 2];
                        int index1 = IWMesh.Indices[i - 1];
                        int index2 = IWMesh.Indices[i];
                        // A triangle with an index past the position list is dropped instead of
                        // failing the whole mesh.
                        if (index0 < IWMesh.Positions.Count && index1 < IWMesh.Positions.Count && index2 < IWMesh.Positions.Count) {
                            XYZ vertex0 = IWToRevit(IWMesh.Positions[index0]);
                            XYZ vertex1 = IWToRevit(IWMesh.Positions[index1]);
                            XYZ vertex2 = IWToRevit(IWMesh.Positions[index2]);
                            var vertices = new List<XYZ>(3);
                            vertices.Add(vertex0);
                            vertices.Add(vertex1);
                            vertices.Add(vertex2);
                            builder.AddFace(new TessellatedFace(vertices, material.Id));
                        }
                    }
                    builder.CloseConnectedFaceSet();

                    TessellatedShapeBuilderResult result = null;
                    if (createSolid) {
                        try {
                            builder.Target = TessellatedShapeBuilderTarget.Solid;
                            // Abort as fallback makes Build fail instead of silently producing a
                            // mesh, so a failed solid is reported and retried below as a mesh.
                            builder.Fallback = TessellatedShapeBuilderFallback.Abort;
                            builder.GraphicsStyleId = ElementId.InvalidElementId;
                            builder.Build();
                            result = builder.GetBuildResult();
                        } catch (Exception ex) {
                            FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_warn, ex.Message));
                            result = null;
                        }
                    }

                    if (result == null) {
                        if (createSolid) {
                            FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_warn, string.Format(Properties.Resources.Error6String, feature.ID, IWMesh.Key)));
                        }
                        // Mesh target with mesh fallback accepts triangles that do not close into
                        // a solid.
                        builder.Target = TessellatedShapeBuilderTarget.Mesh;
                        builder.Fallback = TessellatedShapeBuilderFallback.Mesh;
                        builder.GraphicsStyleId = ElementId.InvalidElementId;
                        builder.Build();
                        result = builder.GetBuildResult();
                    }

                    // Without a 3D view nothing is placed; the transaction is still committed by
                    // the committer.
                    if (_handler.GetView3d() == null) {
                        return;
                    }

                    if (result != null) {
                        BuiltInCategory category = FeatureToCategory(feature);
                        // The mesh key is appended to the feature guid, giving the id that
                        // ApplyUpdate registers for roads so an update finds this shape again.
                        DirectShape directShape = FindOrCreateElementToUpdate(feature, category, null, IWMesh.Key, true);
                        if (directShape != null) {
                            directShape.SetShape(result.GetGeometricalObjects());
                            SetElementDetails(feature, directShape, category, null, IWMesh.Key, null);
                            directShape.Pinned = true;
                        } else {
                            FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_error, string.Format(Properties.Resources.Error7String, feature.ID, IWMesh.Key)));
                        }
                    } else {
                        FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_error, string.Format(Properties.Resources.Error8String, feature.ID, IWMesh.Key)));
                    }
                }
            } catch (Exception ex) {
                FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_error, ex.Message));
                FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_error, string.Format(Properties.Resources.Error9String, feature.ID, IWMesh.Key)));
            }
        }

        /// <summary>
        /// Tries three sources in order and returns true at the first that creates something: a
        /// family referenced by the feature, the feature's SAT geometry, then a family found by
        /// name on the search path. An empty path returns false.
        /// </summary>
        protected bool GenerateFromReferencedSatOrFamily(Feature element, PartInstance partInstance)
        {
            if (partInstance.Path.Count == 0) {
                return false;
            }
            XYZ origin = IWToRevit(partInstance.Path[0]);
            Transform transform = Transform.CreateTranslation(origin);
            // The part's matrix is combined only for single-point paths; its translation is used
            // as is, without the metre-to-feet scaling.
            if (partInstance.Path.Count == 1 && partInstance.Transform != null) {
                Transform instanceTransform = MatrixToRevit(partInstance.Transform, false);
                transform = transform.Multiply(instanceTransform);
            }
            if (GenerateFromFamily(element, partInstance.Transform, partInstance)) {
                return true;
            }
            if (GenerateFromSat(element, transform, partInstance.Key)) {
                return true;
            }
            double rotationAngle = 0.0;
            if (partInstance.Path.Count == 1 && partInstance.Transform != null) {
                // The named-family fallback uses a rotation about Z and an origin shifted by the
                // matrix translation, both taken from the same matrix.
                MatrixToPointOrient(partInstance.Transform, partInstance.Path[0], ref origin, ref rotationAngle);
            }
            if (GenerateFromReferencedFamily(element, partInstance, origin, rotationAngle)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds one of the two schema ids with public read and write access: four string fields
        /// for guid, type name, class id and feature id, and three string-to-string maps for
        /// dimensions, static dimensions and slices or location.
        /// </summary>
        private Schema buildSchema(bool isCreate)
        {
            SchemaBuilder builder = isCreate ? new SchemaBuilder(new Guid(REVIT_SCHEMA_CREATE_GUID)) : new SchemaBuilder(new Guid(REVIT_SCHEMA_UPDATE_GUID));
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetSchemaName(IWGUIDPARAMETERS_STR);
            builder.AddSimpleField(IW_GUID_STR, typeof(string)).SetDocumentation(Properties.Resources.GuidTooltip);
            builder.AddSimpleField(IW_TYPENAME_STR, typeof(string)).SetDocumentation(Properties.Resources.TypeTooltip);
            builder.AddSimpleField(IW_CID_STR, typeof(string)).SetDocumentation(Properties.Resources.ClassIdTooltip);
            builder.AddSimpleField(IW_FID_STR, typeof(string)).SetDocumentation(Properties.Resources.FidTooltip);
            builder.AddMapField(IW_DIMS_STR, typeof(string), typeof(string)).SetDocumentation(Properties.Resources.DimensionsTooltip);
            builder.AddMapField(IW_STATIC_DIMS_STR, typeof(string), typeof(string)).SetDocumentation(Properties.Resources.StaticDimensionsTooltip);
            builder.AddMapField(IW_SLICES_LOCATION_STR, typeof(string), typeof(string)).SetDocumentation(Properties.Resources.SlicedTooltip);
            return builder.Finish();
        }

        /// <summary>
        /// Cached per generator; an existing create schema is looked up first so elements from
        /// earlier runs share the same schema id.
        /// </summary>
        private Schema GetSchema()
        {
            if (_createSchema == null) {
                _createSchema = Schema.Lookup(new Guid(REVIT_SCHEMA_CREATE_GUID));
                if (_createSchema == null) {
                    _createSchema = buildSchema(true);
                }
            }
            return _createSchema;
        }

        /// <summary>
        /// On an update, scans every direct shape of the category for one whose stored type name
        /// matches and whose stored guid equals the guid with optional "_" suffix; a match is
        /// unpinned, its empty-hideable shared parameters are cleared, and it is returned.
        /// Otherwise a new direct shape is created, unless createNew is false, which gives null.
        /// </summary>
        private DirectShape FindOrCreateElementToUpdate(Feature element, BuiltInCategory category, Feature subElement = null, string additionalExt = null, bool createNew = true)
        {
            if (_isUpdate) {
                string baseGuid = subElement == null ? element.Guid : subElement.Guid;
                // The id has the same form SetElementDetails stores, guid or guid_suffix, so only
                // elements written with the same suffix match.
                string elementGuid = string.IsNullOrEmpty(additionalExt) ? baseGuid : baseGuid + "_" + additionalExt;
                string typeName = element.ComponentTypeName;
                ElementCategoryFilter filter = new ElementCategoryFilter(category);
                foreach (Element candidate in new FilteredElementCollector(_document).WherePasses(filter).ToElements()) {
                    if (candidate.Category == null) {
                        continue;
                    }
                    DirectShape directShape = candidate as DirectShape;
                    if (directShape == null) {
                        continue;
                    }
                    string guid = "";
                    string storedTypeName = "";
                    IDictionary<string, string> dims;
                    // Generic models skip the dimension read, which also skips the parameter
                    // clearing below.
                    bool returnDims = category != BuiltInCategory.OST_GenericModel;
                    if (GetElementShortDetails(ref guid, ref storedTypeName, directShape, returnDims, out dims) && storedTypeName == typeName && !string.IsNullOrEmpty(guid) && elementGuid == guid) {
                        directShape.Pinned = false;
                        if (category != BuiltInCategory.OST_GenericModel && dims != null) {
                            Dictionary<string, Definition> definitions;
                            if (!_handler.CategoryProperties.TryGetValue(category, out definitions)) {
                                _handler.CollectCategoryProperties(category);
                            }
                            // The category's definitions are fetched after they have been
                            // collected if they were missing.
                            definitions = _handler.CategoryProperties[category];
                            foreach (KeyValuePair<string, Definition> definition in definitions) {
                                Parameter parameter = directShape.get_Parameter(definition.Value);
                                if (parameter != null && parameter.IsShared && !parameter.IsReadOnly) {
                                    SharedParameterElement sharedParameter = SharedParameterElement.Lookup(_document, parameter.GUID);
                                    // Only parameters marked to hide when empty are cleared, so
                                    // values of the previous import do not remain on properties
                                    // the new data no longer sets.
                                    if (sharedParameter != null && sharedParameter.ShouldHideWhenNoValue()) {
                                        parameter.ClearValue();
                                    }
                                }
                            }
                        }
                        return directShape;
                    }
                }
            }
            if (!createNew) {
                return null;
            }
            return DirectShape.CreateElement(_document, new ElementId(category));
        }

        /// <summary>
        /// Writes one entry per slice into the slices map, keyed by slice guid, of the form
        /// "FID=&lt;fid&gt;;&lt;key&gt;=&lt;value&gt;;..." with static parameters first and then
        /// visible parameters, each value formatted by RevitUpdateStatus.SlicePropertyToDom. The
        /// first slice's visible parameters are also written to the element's shared properties.
        /// Two slices with the same guid make Dictionary.Add throw.
        /// </summary>
        private void BuildSlices(Entity entity, BuiltInCategory category, Field fieldBuilderSlices, Element ds, List<Slice> slices, Dictionary<string, PropertyNaming> staticNameInfos, Dictionary<string, PropertyNaming> propertyNameInfos)
        {
            bool firstSliceDone = false;
            IDictionary<string, string> sliceMap = new Dictionary<string, string>();
            foreach (Slice slice in slices) {
                var builder = new StringBuilder();
                builder.Append("FID=");
                builder.Append(RevitUpdateStatus.SlicePropertyToDom("FID", slice.SourceFid.ToString()));
                builder.Append(";");
                foreach (KeyValuePair<string, string> staticParameter in slice.StaticParameters) {
                    builder.Append(staticParameter.Key);
                    builder.Append("=");
                    builder.Append(RevitUpdateStatus.SlicePropertyToDom(staticParameter.Key, staticParameter.Value.ToString(), staticNameInfos));
                    builder.Append(";");
                }
                foreach (KeyValuePair<string, string> parameter in slice.Parameters) {
                    PropertyNaming naming;
                    // Parameters without type information are kept; only those typed as hidden are
                    // left out.
                    if (!propertyNameInfos.TryGetValue(parameter.Key, out naming) || !naming.Hidden) {
                        builder.Append(parameter.Key);
                        builder.Append("=");
                        builder.Append(RevitUpdateStatus.SlicePropertyToDom(parameter.Key, parameter.Value, propertyNameInfos));
                        builder.Append(";");
                        if (!firstSliceDone) {
                            Definition definition = _handler.GetPropertyDef(category, parameter.Key, parameter.Key);
                            if (definition != null) {
                                SetPropertyDefValue(ds, definition, parameter.Value.ToString());
                            }
                        }
                    }
                }
                firstSliceDone = true;
                sliceMap.Add(slice.Guid, builder.ToString());
            }
            entity.Set<IDictionary<string, string>>(fieldBuilderSlices, sliceMap);
        }

        /// <summary>
        /// Copies identity values with a non-empty value, keyed by label when _importVersion is
        /// above zero and a label exists; a later key equal to an earlier one overwrites it.
        /// </summary>
        private void AddDataIdentityParameterKeyValuePair(Feature element, Dictionary<string, string> parameters, Dictionary<string, string> keyValuePairs)
        {
            foreach (KeyValuePair<string, string> parameter in parameters) {
                string key = parameter.Key;
                PropertyNaming naming;
                if (_importVersion > 0 && element.DataIdentityParametersType.TryGetValue(parameter.Key, out naming) && !string.IsNullOrEmpty(naming.Label)) {
                    key = naming.Label;
                }
                if (parameter.Value.Length > 0) {
                    keyValuePairs[key] = parameter.Value;
                }
            }
        }

        /// <summary>
        /// Same rule as for identity parameters, applied to static parameters and their type table.
        /// </summary>
        private void AddStaticParameterKeyValuePair(Feature element, Dictionary<string, string> parameters, Dictionary<string, string> keyValuePairs)
        {
            foreach (KeyValuePair<string, string> parameter in parameters) {
                string key = parameter.Key;
                PropertyNaming naming;
                if (_importVersion > 0 && element.StaticParametersType.TryGetValue(parameter.Key, out naming) && !string.IsNullOrEmpty(naming.Label)) {
                    key = naming.Label;
                }
                if (parameter.Value.Length > 0) {
                    keyValuePairs[key] = parameter.Value;
                }
            }
        }

        /// <summary>
        /// Builds the storage entity for an element and, for categories other than generic models,
        /// writes the shared parameter values. The entity holds guid (with optional suffix), type
        /// name, class id, feature id, the first part instance's dimensions, static and identity
        /// values, and either a family placement or slice data; it is attached last, replacing any
        /// entity of the same schema.
        /// </summary>
        private void SetElementDetails(Feature element, Element ds, BuiltInCategory category, Feature subElement = null, string additionalExt = null, InstanceLocationDefinition instanceLocationDefinition = null)
        {
            Schema schema = GetSchema();
            if (schema == null) {
                return;
            }
            string baseGuid = subElement == null ? element.Guid : subElement.Guid;
            // Same id form as FindOrCreateElementToUpdate and the update bookkeeping, so later
            // updates can find this element.
            string guid = string.IsNullOrEmpty(additionalExt) ? baseGuid : baseGuid + "_" + additionalExt;
            string typeName = element.ComponentTypeName;
            long classId = element.Cid;
            long featureId = element.SourceFid;

            Entity entity = new Entity(schema);
            Field guidField = schema.GetField(IW_GUID_STR);
            if (guidField != null) {
                entity.Set<string>(guidField, guid);
            }
            Field typeNameField = schema.GetField(IW_TYPENAME_STR);
            if (typeNameField != null) {
                entity.Set<string>(typeNameField, typeName);
            }
            Field classIdField = schema.GetField(IW_CID_STR);
            if (classIdField != null) {
                entity.Set<string>(classIdField, classId.ToString());
            }
            Field featureIdField = schema.GetField(IW_FID_STR);
            if (featureIdField != null) {
                entity.Set<string>(featureIdField, featureId.ToString());
            }

            Field dimsField = schema.GetField(IW_DIMS_STR);
            // Dimensions come from the first part instance only, keyed by the same label rules as
            // GenerateSortedPropertyList, except that untyped parameters are kept under their key.
            if (dimsField != null && element.PartInstances.Count != 0) {
                PartInstance partInstance = element.PartInstances[0];
                if (partInstance != null && partInstance.Parameters.Count != 0) {
                    var dims = new Dictionary<string, string>();
                    foreach (KeyValuePair<string, string> parameter in partInstance.Parameters) {
                        PropertyNaming naming;
                        if (!partInstance.ParameterTypes.TryGetValue(parameter.Key, out naming) || !naming.Hidden) {
                            // A parameter without a type is named by its key.
                            naming = naming ?? new PropertyNaming { Name = parameter.Key };
                            string keyName = naming.Name;
                            if (_importVersion > 0) {
                                if (!string.IsNullOrEmpty(naming.Label)) {
                                    if (!string.IsNullOrEmpty(naming.CategoryLabel)) {
                                        keyName = "[" + naming.CategoryLabel + "] " + naming.Label;
                                    } else {
                                        keyName = naming.Label;
                                    }
                                } else if (!string.IsNullOrEmpty(naming.CategoryLabel)) {
                                    keyName = "[" + naming.CategoryLabel + "] " + naming.Name;
                                } else {
                                    keyName = naming.Name;
                                }
                            } else {
                                keyName = naming.Name;
                            }
                            // Empty values are left out, so the stored map may be empty though
                            // present.
                            if (parameter.Value.Length > 0) {
                                dims[keyName] = parameter.Value;
                            }
                        }
                    }
                    entity.Set<IDictionary<string, string>>(dimsField, dims, UnitTypeId.General);
                }
            }

            Field staticDimsField = schema.GetField(IW_STATIC_DIMS_STR);
            if (staticDimsField != null) {
                if ((element.StaticParameters != null && element.StaticParameters.Count != 0)
                    || (subElement != null && subElement.StaticParameters != null && subElement.StaticParameters.Count != 0)
                    || element.DataIdentityParameters.Count != 0
                    || (subElement != null && subElement.DataIdentityParameters != null)) {
                    var staticDims = new Dictionary<string, string>();
                    // The element's own lists take precedence; the sub-element's are used only
                    // when the element's are empty.
                    if (element.DataIdentityParameters.Count != 0) {
                        AddDataIdentityParameterKeyValuePair(element, element.DataIdentityParameters, staticDims);
                    } else if (subElement != null && subElement.DataIdentityParameters.Count != 0) {
                        AddDataIdentityParameterKeyValuePair(subElement, subElement.DataIdentityParameters, staticDims);
                    }
                    if (element.StaticParameters.Count != 0) {
                        AddStaticParameterKeyValuePair(element, element.StaticParameters, staticDims);
                    } else if (subElement != null && subElement.StaticParameters.Count != 0) {
                        AddStaticParameterKeyValuePair(subElement, subElement.StaticParameters, staticDims);
                    }
                    entity.Set<IDictionary<string, string>>(staticDimsField, staticDims, UnitTypeId.General);
                }
            }

            if (category != BuiltInCategory.OST_GenericModel) {
                Definition definition = _handler.GetPropertyDef(category, "Guid", Properties.Resources.GuidLabel);
                if (definition != null) {
                    SetPropertyDefValue(ds, definition, guid);
                }
                definition = _handler.GetPropertyDef(category, "ClassId", Properties.Resources.ClassIdLabel);
                if (definition != null) {
                    SetPropertyDefValue(ds, definition, classId.ToString());
                }
                definition = _handler.GetPropertyDef(category, "FeatureId", Properties.Resources.FeatureIdLabel);
                if (definition != null) {
                    SetPropertyDefValue(ds, definition, featureId.ToString());
                }
                if (element.DataIdentityParameters != null && element.DataIdentityParameters.Count != 0) {
                    foreach (KeyValuePair<string, string> parameter in element.DataIdentityParameters) {
                        definition = _handler.GetPropertyDef(category, parameter.Key, parameter.Key);
                        if (definition != null) {
                            SetPropertyDefValue(ds, definition, parameter.Value);
                        }
                    }
                }
                if (element.StaticParameters != null && element.StaticParameters.Count != 0) {
                    foreach (KeyValuePair<string, string> parameter in element.StaticParameters) {
                        // Static parameter definitions are found under the component type name
                        // followed by the key, matching how GeneratePropertiesInternal created
                        // them.
                        definition = _handler.GetPropertyDef(category, element.ComponentTypeName + parameter.Key, parameter.Key);
                        if (definition != null) {
                            SetPropertyDefValue(ds, definition, parameter.Value);
                        }
                    }
                }
                if (element.PartInstances != null && element.PartInstances.Count != 0) {
                    PartInstance partInstance = element.PartInstances[0];
                    foreach (KeyValuePair<string, string> parameter in partInstance.Parameters) {
                        PropertyNaming naming;
                        if (partInstance.ParameterTypes.TryGetValue(parameter.Key, out naming) && !naming.Hidden) {
                            string label;
                            if (_importVersion > 0 && !string.IsNullOrEmpty(naming.Label)) {
                                label = naming.Label;
                            } else {
                                label = parameter.Key;
                            }
                            // Dimension definitions are found under the part size guid followed by
                            // the key, with the label used when _importVersion is above zero.
                            definition = _handler.GetPropertyDef(category, partInstance.PartSizeGUID + parameter.Key, label);
                            if (definition != null) {
                                SetPropertyDefValue(ds, definition, parameter.Value);
                            }
                        }
                    }
                }
                ds.Location.Move(new XYZ(1.0, 0.0, 0.0));
                ds.Location.Move(new XYZ(-1.0, 0.0, 0.0));
            }

            Field slicesField = schema.GetField(IW_SLICES_LOCATION_STR);
            if (slicesField != null) {
                // A placement, given only for family instances, is stored as JSON under
                // IW_LOCATION_STR_GUID in the slices map; GetLocationDefinition reads it back on
                // the next update.
                if (instanceLocationDefinition != null) {
                    IDictionary<string, string> locationMap = new Dictionary<string, string>();
                    locationMap.Add(IW_LOCATION_STR_GUID, Newtonsoft.Json.JsonConvert.SerializeObject(instanceLocationDefinition));
                    entity.Set<IDictionary<string, string>>(slicesField, locationMap);
                } else {
                    // Girders and tunnel segments store their own slices; deck slices come from
                    // the segment passed as sub-element, only when the element is a Deck and the
                    // sub-element a Segment.
                    Girder girder = element as Girder;
                    if (girder != null && girder.Slices != null && girder.Slices.Count != 0) {
                        BuildSlices(entity, category, slicesField, ds, girder.Slices, girder.StaticParametersType, girder.ParameterTypes);
                    } else {
                        Deck deck = element as Deck;
                        Segment segment = subElement as Segment;
                        if (deck != null && segment != null && segment.Slices != null && segment.Slices.Count != 0) {
                            BuildSlices(entity, category, slicesField, ds, segment.Slices, segment.StaticParametersType, segment.ParameterTypes);
                        } else {
                            TunnelSegment tunnelSegment = element as TunnelSegment;
                            if (tunnelSegment != null && tunnelSegment.Slices != null && tunnelSegment.Slices.Count != 0) {
                                BuildSlices(entity, category, slicesField, ds, tunnelSegment.Slices, tunnelSegment.StaticParametersType, tunnelSegment.ParameterTypes);
                            }
                        }
                    }
                }
            }
            ds.SetEntity(entity);
        }

        private void CommitErrorTransaction()
        {
            if (_callback != null) {
                _callback.CommitErrorTransaction();
            }
        }

        private void StartErrorTransaction()
        {
            if (_callback != null) {
                _callback.StartErrorTransaction();
            }
        }

        /// <summary>
        /// Returns the value of the identity parameter named exactly "Name"; unlike GetFeatureName,
        /// an empty value is returned as is and the fallback is the given default.
        /// </summary>
        private static string getElementName(Feature element, string defaultName)
        {
            if (element.DataIdentityParameters != null && element.DataIdentityParameters.Count != 0) {
                foreach (KeyValuePair<string, string> parameter in element.DataIdentityParameters) {
                    if (string.Compare(parameter.Key, "Name", StringComparison.InvariantCulture) == 0) {
                        return parameter.Value;
                    }
                }
            }
            return defaultName;
        }

        /// <summary>
        /// Parses numeric kinds with en-US Number rules, which accept a sign, a decimal point and
        /// thousands separators but no exponent: "1,234.5" gives 1234.5, while "1e3" and unparsable
        /// text give 0. Yes/no is 1 only for "true" or "1", so "True" gives 0; other data types
        /// give 0.
        /// </summary>
        internal static double GetPropertyDoubleValue(Definition propertyDef, string value)
        {
            CultureInfo culture = CultureInfo.CreateSpecificCulture("en-US");
            NumberStyles style = NumberStyles.Number;
            double result;
            ForgeTypeId dataType = propertyDef.GetDataType();
            if (dataType == SpecTypeId.Angle || dataType == SpecTypeId.Area || dataType == SpecTypeId.Int.Integer || dataType == SpecTypeId.Length
                || dataType == SpecTypeId.Moment || dataType == SpecTypeId.Number || dataType == SpecTypeId.Speed || dataType == SpecTypeId.Stress
                || dataType == SpecTypeId.HvacTemperature || dataType == SpecTypeId.Volume || dataType == SpecTypeId.Mass
                || dataType == SpecTypeId.Stationing || dataType == SpecTypeId.Custom) {
                if (!double.TryParse(value, style, culture, out result)) {
                    result = 0.0;
                }
            } else if (dataType == SpecTypeId.Boolean.YesNo) {
                result = value == "true" || value == "1" ? 1.0 : 0.0;
            } else {
                result = 0.0;
            }
            return result;
        }

        /// <summary>
        /// Converts the file's value to Revit internal units for the parameter's data type and sets
        /// it: degrees, square metres, metres, kilonewton-metres, km/h, megapascals, Celsius, cubic
        /// metres, tonnes and stationing metres. Example: Length "2.5" becomes about 8.202 ft and
        /// Angle "90" about 1.5708 rad. An element without the parameter is left untouched.
        /// </summary>
        internal static void SetPropertyDefValue(Element ds, Definition propertyDef, string value)
        {
            CultureInfo culture = CultureInfo.CreateSpecificCulture("en-US");
            NumberStyles style = NumberStyles.Number;
            double doubleValue = GetPropertyDoubleValue(propertyDef, value);
            ForgeTypeId dataType = propertyDef.GetDataType();
            Parameter parameter = ds.get_Parameter(propertyDef);
            if (parameter == null) {
                return;
            }
            if (dataType == SpecTypeId.Angle) {
                doubleValue = UnitUtils.ConvertToInternalUnits(doubleValue, UnitTypeId.Degrees);
                parameter.Set(doubleValue);
                return;
            }
            if (dataType == SpecTypeId.Area) {
                doubleValue = UnitUtils.ConvertToInternalUnits(doubleValue, UnitTypeId.SquareMeters);
                parameter.Set(doubleValue);
                return;
            }
            if (dataType == SpecTypeId.Boolean.YesNo) {
                // Integer and yes/no values are truncated by the cast, so "2.9" stores 2.
                parameter.Set((int)doubleValue);
                return;
            }
            if (dataType == SpecTypeId.Int.Integer) {
                parameter.Set((int)doubleValue);
                return;
            }
            if (dataType == SpecTypeId.Length) {
                doubleValue = UnitUtils.ConvertToInternalUnits(doubleValue, UnitTypeId.Meters);
                parameter.Set(doubleValue);
                return;
            }
            if (dataType == SpecTypeId.Moment) {
                doubleValue = UnitUtils.ConvertToInternalUnits(doubleValue, UnitTypeId.KilonewtonMeters);
                parameter.Set(doubleValue);
                return;
            }
            if (dataType == SpecTypeId.Number) {
                parameter.Set(doubleValue);
                return;
            }
            if (dataType == SpecTypeId.Speed) {
                doubleValue = UnitUtils.ConvertToInternalUnits(doubleValue, UnitTypeId.KilometersPerHour);
                parameter.Set(doubleValue);
                return;
            }
            if (dataType == SpecTypeId.Stress) {
                doubleValue = UnitUtils.ConvertToInternalUnits(doubleValue, UnitTypeId.Megapascals);
                parameter.Set(doubleValue);
                return;
            }
            if (dataType == SpecTypeId.HvacTemperature) {
                doubleValue = UnitUtils.ConvertToInternalUnits(doubleValue, UnitTypeId.Celsius);
                parameter.Set(doubleValue);
                return;
            }
            if (dataType == SpecTypeId.Volume) {
                doubleValue = UnitUtils.ConvertToInternalUnits(doubleValue, UnitTypeId.CubicMeters);
                parameter.Set(doubleValue);
                return;
            }
            if (dataType == SpecTypeId.Mass) {
                doubleValue = UnitUtils.ConvertToInternalUnits(doubleValue, UnitTypeId.Tonnes);
                parameter.Set(doubleValue);
                return;
            }
            if (dataType == SpecTypeId.Stationing) {
                doubleValue = UnitUtils.ConvertToInternalUnits(doubleValue, UnitTypeId.StationingMeters);
                parameter.Set(doubleValue);
                return;
            }
            // Custom data is stored as a number when the text parses and as the text itself
            // otherwise; every type not listed above is stored as text.
            if (dataType == SpecTypeId.Custom) {
                if (double.TryParse(value, style, culture, out doubleValue)) {
                    parameter.Set(doubleValue);
                    return;
                }
                parameter.Set(value);
                return;
            }
            parameter.Set(value);
        }

        /// <summary>
        /// A path that maps to a linked item, or that lies inside a synced workspace, is resolved
        /// through DesktopConnectorHelper.SyncItem; any other path is returned unchanged.
        /// </summary>
        protected string GetFamilySourcePath(string rfaStoredPath)
        {
            string linkPath = "";
            if (DesktopConnectorHelper.GetIMXLinkPathForUsage(rfaStoredPath, ref linkPath)) {
                return DesktopConnectorHelper.SyncItem(linkPath);
            }
            if (DesktopConnectorHelper.IsFileInWorkspace(rfaStoredPath)) {
                return DesktopConnectorHelper.SyncItem(rfaStoredPath);
            }
            return rfaStoredPath;
        }

        /// <summary>
        /// Only the first parametric reference is checked for the "rfa" type.
        /// </summary>
        private bool HasRevitFamilyContent(Feature element)
        {
            return element.ParametricReferences.Count != 0 && element.ParametricReferences[0].ParametricType == "rfa";
        }

        /// <summary>
        /// Copies part instance values onto every writable parameter whose definition name is a key
        /// in the part's parameters; parameters stored as element ids or without storage are
        /// skipped, and a value that cannot be set is ignored so one bad parameter does not stop
        /// the rest.
        /// </summary>
        private void UpdateElementPropertyValues(Element element, PartInstance partInstance)
        {
            ParameterSetIterator iterator = element.Parameters.ForwardIterator();
            iterator.Reset();
            while (iterator.MoveNext()) {
                Parameter parameter = iterator.Current as Parameter;
                if (parameter != null && !parameter.IsReadOnly && parameter.StorageType != StorageType.None && parameter.StorageType != StorageType.ElementId) {
                    Definition definition = parameter.Definition;
                    string value;
                    if (partInstance.Parameters.TryGetValue(definition.Name, out value) && value != null) {
                        try {
                            SetPropertyDefValue(element, definition, value);
                        } catch {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Locates a referenced family inside the zip beside the IMX file. The zip is extracted
        /// once into a fresh temporary folder registered for cleanup, and the link's zip path, with
        /// forward slashes turned into backslashes, is appended. A missing entry returns the link's
        /// original path; a missing zip or an extraction error returns an empty string.
        /// </summary>
        private string FindParametricReference(RefReferenceLink rfaLink)
        {
            if (!File.Exists(_zipRfaFileName)) {
                if (!_zipRfaFileNameMissingReported) {
                    _zipRfaFileNameMissingReported = true;
                    FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_error, string.Format(Properties.Resources.MissingFile, Path.GetFileName(_zipRfaFileName))));
                }
                return "";
            }
            try {
                if (string.IsNullOrEmpty(_rfaUnZipLocation)) {
                    _rfaUnZipLocation = Path.GetTempPath() + Guid.NewGuid().ToString() + "\\";
                    ZipFile.ExtractToDirectory(_zipRfaFileName, _rfaUnZipLocation);
                    App.AddTargetFolderForCleaning(_rfaUnZipLocation);
                }
                string familyPath = _rfaUnZipLocation + rfaLink.ZipPath.Replace('/', '\\');
                if (!File.Exists(familyPath)) {
                    return rfaLink.OriginalPath;
                }
                return familyPath;
            } catch (Exception ex) {
                FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_warn, ex.Message));
            }
            return "";
        }

        /// <summary>
        /// Places a Revit family instance for the feature. Each reference's JSON link is resolved
        /// to a file (zip first, then the original or synced path), the part size symbol is loaded,
        /// and either the instance kept from the previous import is reused or a new one is created.
        /// The old placement is undone, the new rotations are applied, and properties are written.
        /// The first reference that yields an instance decides the result.
        /// </summary>
        protected bool GenerateFromFamily(Feature element, Matrix tf, PartInstance partInstance)
        {
            if (!HasRevitFamilyContent(element) || partInstance.Path.Count == 0) {
                return false;
            }
            foreach (ParametricReference reference in element.ParametricReferences) {
                string familyPath = "";
                if (string.IsNullOrEmpty(reference.Path)) {
                    continue;
                }
                RefReferenceLink link = Newtonsoft.Json.JsonConvert.DeserializeObject<RefReferenceLink>(reference.Path);
                if (link == null) {
                    continue;
                }
                familyPath = FindParametricReference(link);
                if (string.IsNullOrEmpty(familyPath) || !File.Exists(familyPath)) {
                    familyPath = GetFamilySourcePath(link.OriginalPath);
                    if (!File.Exists(familyPath)) {
                        continue;
                    }
                }

                Document document = _familyManager.GetDocument();
                var transaction = new GeneratorTransaction(this, _activeTransactionName);
                FamilySymbol symbol = _familyManager.GetFamilySymbol(familyPath, partInstance.PartSizeName, transaction);
                if (symbol == null) {
                    continue;
                }

                Level level = _familyManager.GetLevelZero();
                XYZ origin = IWToRevit(partInstance.Path[0]);
                // Returns the instance that ShouldInstanceBeDeleted kept during an update; on a
                // first import the update details are empty and a new instance is created.
                FamilyInstance instance = UpdateFeatureInstance(element);
                if (instance == null) {
                    if (AdaptiveComponentFamilyUtils.IsAdaptiveComponentFamily(symbol.Family)) {
                        instance = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(document, symbol);
                    } else {
                        instance = document.Create.NewFamilyInstance(origin, symbol, level, StructuralType.NonStructural);
                    }
                } else {
                    instance.Pinned = false;
                    XYZ previousPosition = null;
                    double previousAngleX = 0.0;
                    double previousAngleY = 0.0;
                    double previousAngleZ = 0.0;
                    // The stored placement gives the previous origin and angles; without it the
                    // location point is used with zero angles.
                    InstanceLocationDefinition previousLocation = GetLocationDefinition(instance);
                    if (previousLocation != null) {
                        previousPosition = new XYZ(previousLocation.X, previousLocation.Y, previousLocation.Z);
                        previousAngleX = previousLocation.AngleX;
                        previousAngleY = previousLocation.AngleY;
                        previousAngleZ = previousLocation.AngleZ;
                    }
                    if (previousPosition == null) {
                        LocationPoint locationPoint = instance.Location as LocationPoint;
                        if (locationPoint != null) {
                            previousPosition = locationPoint.Point;
                        }
                    }
                    if (previousPosition != null) {
                        if (AdaptiveComponentInstanceUtils.IsAdaptiveComponentInstance(instance)) {
                            Transform toOrigin = Transform.CreateTranslation(-previousPosition);
                            Transform undoRotationZ = Transform.CreateRotation(new XYZ(0.0, 0.0, 1.0), -previousAngleZ);
                            Transform undoRotationY = Transform.CreateRotation(new XYZ(0.0, 1.0, 0.0), -previousAngleY);
                            Transform undoRotationX = Transform.CreateRotation(new XYZ(1.0, 0.0, 0.0), -previousAngleX);
                            // Composed right to left: move to the origin, undo Z, then Y, then X;
                            // the placement below translates to the new origin.
                            Transform reset = undoRotationX * undoRotationY * undoRotationZ * toOrigin;
                            AdaptiveComponentInstanceUtils.MoveAdaptiveComponentInstance(instance, reset, true);
                        } else {
                            // Non-adaptive instances undo Z, then Y, then X about the old origin,
                            // the reverse of the X, Y, Z order used below, and then move to the
                            // new origin; angles under the tolerance were never applied and are
                            // skipped.
                            if (Math.Abs(previousAngleZ) > _pointTolerance) {
                                instance.Location.Rotate(Line.CreateBound(previousPosition, previousPosition + new XYZ(0.0, 0.0, 1.0)), -previousAngleZ);
                            }
                            if (Math.Abs(previousAngleY) > _pointTolerance) {
                                instance.Location.Rotate(Line.CreateBound(previousPosition, previousPosition + new XYZ(0.0, 1.0, 0.0)), -previousAngleY);
                            }
                            if (Math.Abs(previousAngleX) > _pointTolerance) {
                                instance.Location.Rotate(Line.CreateBound(previousPosition, previousPosition + new XYZ(1.0, 0.0, 0.0)), -previousAngleX);
                            }
                            instance.Location.Move(origin - previousPosition);
                        }
                    }
                }

                if (instance != null) {
                    Position position = new Position(0.0, 0.0, 0.0);
                    double angleX = 0.0;
                    double angleY = 0.0;
                    double angleZ = 0.0;
                    double scale = 1.0;
                    // A transform on the reference itself takes precedence over the part
                    // instance's matrix.
                    Matrix matrix = reference.Transform == null ? tf : reference.Transform;
                    MatrixToRotationsAndScale(matrix, ref position, ref angleX, ref angleY, ref angleZ, ref scale);
                    // The new origin and angles are stored with the element so the next update can
                    // undo exactly this placement.
                    InstanceLocationDefinition locationDefinition = new InstanceLocationDefinition(origin, angleX, angleY, angleZ);
                    if (AdaptiveComponentInstanceUtils.IsAdaptiveComponentInstance(instance)) {
                        Transform rotationX = Transform.CreateRotation(new XYZ(1.0, 0.0, 0.0), angleX);
                        Transform rotationY = Transform.CreateRotation(new XYZ(0.0, 1.0, 0.0), angleY);
                        Transform rotationZ = Transform.CreateRotation(new XYZ(0.0, 0.0, 1.0), angleZ);
                        // Applied as X first, then Y, then Z, then the translation, in the same
                        // order as MatrixToRevit.
                        Transform placement = Transform.CreateTranslation(origin) * rotationZ * rotationY * rotationX;
                        AdaptiveComponentInstanceUtils.MoveAdaptiveComponentInstance(instance, placement, true);
                    } else {
                        // Point-based instances rotate about axes through the new origin, where
                        // they now sit.
                        Line axisX = Line.CreateBound(origin, origin + new XYZ(1.0, 0.0, 0.0));
                        Line axisY = Line.CreateBound(origin, origin + new XYZ(0.0, 1.0, 0.0));
                        Line axisZ = Line.CreateBound(origin, origin + new XYZ(0.0, 0.0, 1.0));
                        if (Math.Abs(angleX) > _pointTolerance) {
                            instance.Location.Rotate(axisX, angleX);
                        }
                        if (Math.Abs(angleY) > _pointTolerance) {
                            instance.Location.Rotate(axisY, angleY);
                        }
                        if (Math.Abs(angleZ) > _pointTolerance) {
                            instance.Location.Rotate(axisZ, angleZ);
                        }
                    }
                    var categories = new HashSet<BuiltInCategory>();
                    categories.Add(instance.Category.BuiltInCategory);
                    // Properties are created for the category the family actually has, which may
                    // differ from the feature's mapped category; dimension properties are skipped.
                    GenerateProperties(element, categories);
                    SetElementDetails(element, instance, instance.Category.BuiltInCategory, null, null, locationDefinition);
                    UpdateElementPropertyValues(instance, partInstance);
                    // The part's values go to instance parameters and type parameters alike,
                    // matched by name.
                    UpdateElementPropertyValues(symbol, partInstance);
                    instance.Pinned = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds direct shapes from the feature's SAT pieces, keyed subKey_index. Each piece is
        /// converted with ShapeImporter (cached per data guid) into a shape type and instance
        /// placed with tf; on an update the new geometry is copied into the existing element. When
        /// conversion yields nothing or reports failures, the SAT file is imported into the 3D view
        /// and its transformed geometry used instead. Returns true once any SAT file existed.
        /// </summary>
        protected bool GenerateFromSat(Feature element, Transform tf, string subKey)
        {
            var createdIds = new List<ElementId>();
            var replacedIds = new List<ElementId>();
            var replaceStatuses = new List<bool>();
            var replacedKeys = new List<string>();
            // ErrorCommitter commits the reactor's error transaction however the method exits,
            // including the early returns below.
            using (new ErrorCommitter(this)) {
                using (new GeneratorTransactionCommitter(this, Properties.Resources.GenerateDirectShape, true, _activeTransactionName)) {
                    if (DirectShapeLibrary.GetDirectShapeLibrary(_document) == null) {
                        return false;
                    }
                    // Passing true writes each piece's SAT content to a temporary file, so the
                    // existence check below can succeed.
                    List<AcisGeometryInfo> acisInfos = GetAcisGeometryInfo(element, true);
                    if (acisInfos.Count == 0) {
                        return false;
                    }
                    View3D view3d = _handler.GetView3d();
                    if (view3d == null) {
                        return false;
                    }

                    bool generated = false;
                    foreach (AcisGeometryInfo acisInfo in acisInfos) {
                        if (!File.Exists(acisInfo.FileName)) {
                            continue;
                        }
                        // Set as soon as a file exists, before any element is created, so the
                        // result can be true even when later steps create nothing.
                        generated = true;
                        string key = subKey + "_" + acisInfo.Index.ToString();
                        string featureKey = element.Guid + "_" + key;
                        // The feature guid plus key is checked against the same set
                        // GenerateFeatures uses, so a piece is built once per group.
                        if (_generatedFeatures.Contains(featureKey)) {
                            continue;
                        }
                        _generatedFeatures.Add(featureKey);

                        BuiltInCategory category = FeatureToCategory(element, acisInfo.Index);
                        IList<GeometryObject> geometries = new List<GeometryObject>();
                        // With createNew false an update returns the existing shape and a first
                        // import returns null, which selects the branch that creates a new
                        // instance.
                        DirectShape directShape = FindOrCreateElementToUpdate(element, category, null, key, false);
                        try {
                            // Conversion runs in its own transaction after clearing failures, so
                            // HasFailures below reports only problems raised by this conversion.
                            StartErrorTransaction();
                            StartTransaction("IW_3DObject");
                            if (!_satGeometries.TryGetValue(acisInfo.Guid, out geometries)) {
                                geometries = new ShapeImporter { InputFormat = ShapeImporterSourceFormat.SAT }.Convert(_document, acisInfo.FileName);
                                _satGeometries[acisInfo.Guid] = geometries;
                            }
                            CommitTransaction(Properties.Resources.NoneString, true);
                        } catch (Exception ex) {
                            FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_warn, string.Format(Properties.Resources.Error10String, element.ID, ex.Message)));
                            if (geometries == null) {
                                geometries = new List<GeometryObject>();
                            }
                            geometries.Clear();
                            RollbackTransaction(true);
                        }
                        // Failures reported during conversion discard the geometry, which sends
                        // this piece to the import fallback.
                        if (HasFailures()) {
                            geometries.Clear();
                        }

                        if (directShape == null && geometries.Count != 0) {
                            string name = getElementName(element, featureKey);
                            ElementId categoryId = new ElementId(category);
                            DirectShapeType shapeType = DirectShapeType.Create(_document, name, categoryId);
                            shapeType.SetShape(geometries);
                            DirectShapeLibrary.GetDirectShapeLibrary(_document).AddDefinitionType(name, shapeType.Id);
                            directShape = DirectShape.CreateElementInstance(_document, shapeType.Id, categoryId, name, tf);
                            if (directShape != null) {
                                SetElementDetails(element, directShape, category, null, key, null);
                                directShape.Pinned = true;
                                CommitTransaction(Properties.Resources.NoneString, true);
                                // Continuing here skips the fallback and the final details block,
                                // which the new instance no longer needs.
                                continue;
                            }
                            geometries.Clear();
                        } else if (directShape != null && geometries.Count != 0) {
                            string name = getElementName(element, featureKey);
                            ElementId categoryId = new ElementId(category);
                            // An updated piece is first built as a temporary new instance; its
                            // geometry, read back through get_Geometry, replaces the old element's
                            // shape so the existing element keeps its id, and the temporary
                            // instance is deleted.
                            DirectShapeType shapeType = DirectShapeType.Create(_document, name, categoryId);
                            shapeType.SetShape(geometries);
                            DirectShapeLibrary.GetDirectShapeLibrary(_document).AddDefinitionType(name, shapeType.Id);
                            DirectShape newShape = DirectShape.CreateElementInstance(_document, shapeType.Id, categoryId, name, tf);
                            if (newShape != null) {
                                createdIds.Add(newShape.Id);
                                replacedIds.Add(directShape.Id);
                                SetElementDetails(element, newShape, category, null, key, null);
                                CommitTransaction(Properties.Resources.NoneString, true);
                                Options options = new Options();
                                geometries = new List<GeometryObject>();
                                GeometryElement newGeometry = newShape.get_Geometry(options);
                                if (newGeometry != null) {
                                    foreach (GeometryObject geometry in newGeometry) {
                                        geometries.Add(geometry);
                                    }
                                    directShape.SetShape(geometries);
                                    _document.Delete(newShape.Id);
                                    SetElementDetails(element, directShape, category, null, key, null);
                                    directShape.Pinned = true;
                                    CommitTransaction(Properties.Resources.NoneString, true);
                                    // Records whether failures were reported after the copy; the
                                    // loop after all pieces revisits entries flagged true.
                                    replaceStatuses.Add(HasFailures());
                                    replacedKeys.Add(key);
                                    continue;
                                }
                                replaceStatuses.Add(false);
                                replacedKeys.Add(key);
                                _document.Delete(newShape.Id);
                            }
                            geometries.Clear();
                        }

                        // Fallback: the SAT file is imported into the 3D view at the origin, its
                        // geometry transformed and copied into a direct shape, and the imported
                        // element deleted. Any early return here leaves the remaining pieces
                        // unprocessed.
                        if (geometries.Count == 0 || HasFailures()) {
                            StartErrorTransaction();
                            ResetFailures();
                            StartTransaction("IW_3DObjectSec");
                            SATImportOptions importOptions = new SATImportOptions();
                            importOptions.ReferencePoint = new XYZ();
                            ElementId importedId = _document.Import(acisInfo.FileName, importOptions, view3d);
                            if (importedId == ElementId.InvalidElementId) {
                                return false;
                            }
                            Element imported = _document.GetElement(importedId);
                            if (imported == null) {
                                _document.Delete(importedId);
                                return false;
                            }
                            Options geometryOptions = new Options();
                            geometries = new List<GeometryObject>();
                            GeometryElement importedGeometry = imported.get_Geometry(geometryOptions);
                            if (importedGeometry == null) {
                                _document.Delete(importedId);
                                return false;
                            }
                            // The imported geometry sits relative to its level, so the level's
                            // elevation is removed first; translation and tf are multiplied so the
                            // translation applies before tf. Example: a level at 10 ft shifts the
                            // geometry down 10 ft.
                            double levelOffset = 0.0;
                            Level level = _document.GetElement(imported.LevelId) as Level;
                            if (level != null) {
                                levelOffset = -level.Elevation;
                            }
                            Transform transform = tf;
                            if (levelOffset != 0.0) {
                                transform = tf.Multiply(Transform.CreateTranslation(new XYZ(0.0, 0.0, levelOffset)));
                            }
                            importedGeometry = importedGeometry.GetTransformed(transform);
                            if (importedGeometry == null) {
                                _document.Delete(importedId);
                                return false;
                            }
                            _document.Delete(importedId);
                            foreach (GeometryObject geometry in importedGeometry) {
                                geometries.Add(geometry);
                            }
                            directShape = FindOrCreateElementToUpdate(element, category, null, key, true);
                            if (directShape == null) {
                                return false;
                            }
                            directShape.SetShape(geometries);
                        }

                        if (directShape != null) {
                            SetElementDetails(element, directShape, category, null, key, null);
                            directShape.Pinned = true;
                            CommitTransaction(Properties.Resources.NoneString, true);
                        }
                    }

                    bool replaced = false;
                    if (replaceStatuses.Count != 0) {
                        // All four lists are filled together for each replacement, and the loop is
                        // bounded by the shortest of them.
                        int count = Math.Min(Math.Min(Math.Min(replaceStatuses.Count, replacedIds.Count), createdIds.Count), replacedKeys.Count);
                        for (int i = 0; i < count; i++) {
                            try {
                                // For an entry flagged true, the created shape is looked up again;
                                // when it still exists, the replaced element is deleted and the
                                // details move onto the created one, with the category taken for
                                // position i of these lists.
                                if (replaceStatuses[i]) {
                                    DirectShape createdShape = _document.GetElement(createdIds[i]) as DirectShape;
                                    if (createdShape != null) {
                                        Element replacedElement = _document.GetElement(replacedIds[i]);
                                        if (replacedElement != null) {
                                            _document.Delete(replacedElement.Id);
                                            BuiltInCategory category = FeatureToCategory(element, i);
                                            SetElementDetails(element, createdShape, category, null, replacedKeys[i], null);
                                            replaced = true;
                                        }
                                    }
                                }
                            } catch (Exception ex) {
                                FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_warn, string.Format(Properties.Resources.Error11String, element.ID, ex.Message)));
                            }
                        }
                        if (replaced) {
                            CommitTransaction(Properties.Resources.NoneString, true);
                        }
                    }
                    return generated;
                }
            }
        }

        /// <summary>
        /// Looks up a family file named by the part family guid with the part size guid as type,
        /// then one named by the cache name with type "Standard", in every search path in turn. The
        /// instance is placed non-structurally on level zero, rotated about the vertical axis, and
        /// its family queued for rebar hosting.
        /// </summary>
        protected bool GenerateFromReferencedFamily(Feature element, PartInstance partInstance, XYZ origin, double rotationAngle)
        {
            bool isPartFamily = false;
            var familyNames = new List<string>();
            familyNames.Add(partInstance.PartFamilyGUID);
            familyNames.Add(partInstance.CacheName);
            var typeNames = new List<string>();
            typeNames.Add(partInstance.PartSizeGUID);
            typeNames.Add("Standard");
            FamilySymbol symbol = FindFamilySymbol(familyNames, typeNames);
            if (symbol == null) {
                return false;
            }
            if (symbol.FamilyName == partInstance.PartFamilyGUID) {
                isPartFamily = true;
            }
            Level level = _familyManager.GetLevelZero();
            FamilyInstance instance = _document.Create.NewFamilyInstance(origin, symbol, level, StructuralType.NonStructural);
            if (instance != null) {
                AddConcreteFamily(instance.Symbol.Family);
                if (rotationAngle != 0.0) {
                    Line axis = Line.CreateBound(origin, origin + new XYZ(0.0, 0.0, 1.0));
                    instance.Location.Rotate(axis, rotationAngle);
                }
                // Only the part family, not the cache-name fallback, gets the part's numeric
                // values copied onto its parameters.
                if (isPartFamily) {
                    CultureInfo culture = CultureInfo.CreateSpecificCulture("en-US");
                    NumberStyles style = NumberStyles.Number;
                    foreach (string name in partInstance.Parameters.Keys) {
                        double value = 0.0;
                        if (double.TryParse(partInstance.Parameters[name], style, culture, out value)) {
                            PropertyNaming naming;
                            if (!partInstance.ParameterTypes.TryGetValue(name, out naming) || !naming.Hidden) {
                                double convertedValue = value;
                                foreach (Parameter parameter in instance.GetParameters(name)) {
                                    // Angle parameters take the value with its sign flipped and no
                                    // unit conversion; every other parameter is treated as metres,
                                    // so "0.5" becomes about 1.640 ft.
                                    if (parameter.Definition.GetDataType() == SpecTypeId.Angle) {
                                        convertedValue = -value;
                                    } else {
                                        convertedValue = value * _metresToFeet;
                                    }
                                    parameter.Set(convertedValue);
                                }
                            }
                        }
                    }
                }
            }
            return instance != null;
        }

        /// <summary>
        /// Turns on rebar hosting through FAMILY_CAN_HOST_REBAR when the element has that
        /// parameter.
        /// </summary>
        private void SetCanHostRebar(Element elem)
        {
            Parameter parameter = elem.get_Parameter(BuiltInParameter.FAMILY_CAN_HOST_REBAR);
            if (parameter != null) {
                parameter.Set(1);
            }
        }

        /// <summary>
        /// Compares UniqueId instead of relying on the set's own equality, so two objects for the
        /// same family are queued once.
        /// </summary>
        private void AddConcreteFamily(Family concreteFamily)
        {
            bool found = false;
            foreach (Family family in _concreteFamilies) {
                if (family.UniqueId == concreteFamily.UniqueId) {
                    found = true;
                    break;
                }
            }
            if (!found) {
                _concreteFamilies.Add(concreteFamily);
            }
        }

        /// <summary>
        /// Opens each queued family's document, turns on rebar hosting for its owner family in a
        /// transaction of that document, and reloads it into the project; the set is emptied so a
        /// second call does nothing.
        /// </summary>
        private void SetConcreteFamiliesToHostRebar()
        {
            foreach (Family family in _concreteFamilies) {
                Document familyDocument = _familyManager.GetFamilyDoc(family);
                using (Transaction transaction = new Transaction(familyDocument, Properties.Resources.RebarSetString)) {
                    transaction.Start();
                    SetCanHostRebar(familyDocument.OwnerFamily);
                    transaction.Commit();
                }
                _familyManager.ReloadFamily(familyDocument);
            }
            _concreteFamilies.Clear();
        }

        /// <summary>
        /// Lofts, inside a family document, every extrusion whose part status is not true. Each
        /// profile becomes a closed polyline with near-duplicate points removed. Consecutive
        /// profiles are lofted together until a profile's normal turns back against the direction
        /// of an earlier one; the loft is then closed and a new one starts at the previous profile.
        /// Profiles left over are lofted in pairs, and the result is true only if every loft
        /// succeeded.
        /// </summary>
        protected bool ExtrudeAdaptive(Feature element, List<bool> partStatuses, Document document, Material material)
        {
            bool result = true;
            for (int extrusionIndex = 0; extrusionIndex < element.Extrusions.Count; extrusionIndex++) {
                if (extrusionIndex < partStatuses.Count && partStatuses[extrusionIndex]) {
                    continue;
                }
                foreach (ExtrudedSection section in element.Extrusions[extrusionIndex].Sections) {
                    if (section.Profiles == null) {
                        continue;
                    }
                    try {
                        CurveArrArray profileCurves = new CurveArrArray();
                        var planes = new List<Plane>();
                        var normals = new List<XYZ>();
                        foreach (Profile profile in section.Profiles) {
                            var points = new List<XYZ>();
                            if (profile.Positions.Count > 0) {
                                // The first point is added once; the loop then sees it again at
                                // distance zero and skips it.
                                XYZ previous = IWToRevit(profile.Positions.First());
                                points.Add(previous);
                                foreach (Position position in profile.Positions) {
                                    XYZ point = IWToRevit(position);
                                    if (previous.DistanceTo(point) > _pointTolerance) {
                                        points.Add(point);
                                        previous = point;
                                    }
                                }
                            }
                            // A closing point equal to the first is dropped so the loop is not
                            // closed twice. An empty profile makes First throw, which is caught
                            // below and reported as an error for the feature.
                            if (points.First().DistanceTo(points.Last()) <= _pointTolerance) {
                                points.RemoveAt(points.Count - 1);
                            }
                            CurveArray curves = new CurveArray();
                            IList<Curve> curveList = new List<Curve>();
                            int startIndex = 0;
                            // Builds edges round the loop, the last one back to the first point;
                            // an edge shorter than the tolerance is skipped and the next edge
                            // still starts from the same point.
                            for (int i = 1; i <= points.Count; i++) {
                                int endIndex = i == points.Count ? 0 : i;
                                if (points[endIndex].DistanceTo(points[startIndex]) > _pointTolerance) {
                                    Line line = Line.CreateBound(points[startIndex], points[endIndex]);
                                    curves.Append(line);
                                    curveList.Add(line);
                                    startIndex++;
                                }
                            }
                            profileCurves.Append(curves);
                            planes.Add(CurveLoop.Create(curveList).GetPlane());
                            normals.Add(planes[planes.Count - 1].Normal.Normalize());
                        }

                        int loftStart = 0;
                        int lastIndex = -1;
                        ReferenceArrayArray loftProfiles = new ReferenceArrayArray();
                        var directionIndices = new List<int>();
                        directionIndices.Add(0);
                        foreach (CurveArray curves in profileCurves) {
                            int index = lastIndex + 1;
                            double minDot = 1.0;
                            double maxDot = -1.0;
                            // Compares the new normal with each recorded direction: it is recorded
                            // when no dot product reaches 0.6, and the current loft is closed when
                            // any dot product falls below -0.45. Example: normals up, up, down
                            // give a loft of the first two, and the next loft starts at the second
                            // profile.
                            foreach (int directionIndex in directionIndices) {
                                double dot = normals[directionIndex].DotProduct(normals[index]);
                                minDot = Math.Min(minDot, dot);
                                maxDot = Math.Max(maxDot, dot);
                            }
                            if (maxDot < 0.6) {
                                directionIndices.Add(index);
                            }
                            if (minDot < -0.45) {
                                // A failed loft abandons grouping; the profiles from loftStart
                                // onward are then lofted pairwise below.
                                if (!CreateLoft(document, loftProfiles, section.Exterior, material.Id, "")) {
                                    loftProfiles.Clear();
                                    break;
                                }
                                loftProfiles.Clear();
                                loftStart = lastIndex;
                                ReferenceArray startReferences = CurvesToReferenceArray(document, planes[loftStart], profileCurves[loftStart]);
                                loftProfiles.Append(startReferences);
                                directionIndices = new List<int>();
                                directionIndices.Add(loftStart);
                            }
                            ReferenceArray references = CurvesToReferenceArray(document, planes[index], curves);
                            loftProfiles.Append(references);
                            lastIndex++;
                        }
                        // A successful final loft moves loftStart past the end so the pairwise
                        // loop does nothing.
                        if (loftProfiles.Size > 1 && CreateLoft(document, loftProfiles, section.Exterior, material.Id, "")) {
                            loftStart = lastIndex + 1;
                        }
                        for (int i = loftStart + 1; i < profileCurves.Size; i++) {
                            ReferenceArrayArray pair = new ReferenceArrayArray();
                            ReferenceArray previousReferences = CurvesToReferenceArray(document, planes[i - 1], profileCurves[i - 1]);
                            pair.Append(previousReferences);
                            ReferenceArray currentReferences = CurvesToReferenceArray(document, planes[i], profileCurves[i]);
                            pair.Append(currentReferences);
                            result = CreateLoft(document, pair, section.Exterior, material.Id, element.ID + string.Format(Properties.Resources.Error13String, i - 1, i)) & result;
                        }
                    } catch (Exception ex) {
                        FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_error, string.Format(Properties.Resources.Error12String, element.ID, ex.Message)));
                        result = false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Cuts each end plane of the feature with a void loft in a family document: a square of
        /// half-width size on the plane, and a second square size feet further along the normal.
        /// Size is the diagonal of the cut extents; planes whose extents are under the tolerance
        /// are skipped.
        /// </summary>
        protected bool SkewAdaptive(Feature element, Document document, Material material)
        {
            bool result = true;
            if (element.EndPlanes != null) {
                int planeIndex = 0;
                foreach (EndPlane endPlane in element.EndPlanes) {
                    planeIndex++;
                    XYZ normal = new XYZ(endPlane.Normal.X, endPlane.Normal.Y, endPlane.Normal.Z);
                    XYZ origin = IWToRevit(endPlane.Origin);
                    Plane plane = Plane.CreateByNormalAndOrigin(normal, origin);
                    BBox3d extents = GetCutExtents(element, endPlane.IsStart, origin, normal);
                    XYZ min = new XYZ(extents.Min.X, extents.Min.Y, extents.Min.Z);
                    XYZ max = new XYZ(extents.Max.X, extents.Max.Y, extents.Max.Z);
                    double size = min.DistanceTo(max);
                    if (size > _pointTolerance) {
                        ReferenceArrayArray profiles = new ReferenceArrayArray();
                        for (int i = 0; i < 2; i++) {
                            ReferenceArray references = new ReferenceArray();
                            profiles.Append(references);
                            XYZ corner0 = origin - size * plane.XVec - size * plane.YVec;
                            XYZ corner1 = origin + size * plane.XVec - size * plane.YVec;
                            XYZ corner2 = origin + size * plane.XVec + size * plane.YVec;
                            XYZ corner3 = origin - size * plane.XVec + size * plane.YVec;
                            Line edge0 = Line.CreateBound(corner0, corner1);
                            Line edge1 = Line.CreateBound(corner1, corner2);
                            Line edge2 = Line.CreateBound(corner2, corner3);
                            Line edge3 = Line.CreateBound(corner3, corner0);
                            var curveList = new List<Curve>();
                            curveList.Add(edge0);
                            curveList.Add(edge1);
                            curveList.Add(edge2);
                            curveList.Add(edge3);
                            CurveArray curves = new CurveArray();
                            curves.Append(edge0);
                            curves.Append(edge1);
                            curves.Append(edge2);
                            curves.Append(edge3);
                            Plane loopPlane = CurveLoop.Create(curveList).GetPlane();
                            SketchPlane sketchPlane = SketchPlane.Create(document, loopPlane);
                            foreach (ModelCurve modelCurve in document.FamilyCreate.NewModelCurveArray(curves, sketchPlane)) {
                                references.Append(modelCurve.GeometryCurve.Reference);
                            }
                            origin += size * normal;
                        }
                        result = CreateLoft(document, profiles, false, material.Id, string.Format(Properties.Resources.Error14String, element.ID, planeIndex)) & result;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds direct shapes from the extrusions not already covered by families, one shape per
        /// assembly part name, and returns whether every loft, cut and skew succeeded. Nothing is
        /// built when every part instance was generated and the counts line up. Exceptions are
        /// logged as errors for the feature and give false.
        /// </summary>
        internal bool GenerateDirectLoft(Feature element, List<bool> partStatuses, BaseMaterial material, BuiltInCategory category, Feature parentFeature = null)
        {
            try {
                if (_handler.GetView3d() == null) {
                    return false;
                }
                if (element.Extrusions != null) {
                    // Counts line up when there is one status per extrusion, or no extrusions and
                    // one status per part instance. Example: 3 extrusions with statuses true,
                    // true, true return at once.
                    if (element.Extrusions.Count == partStatuses.Count || (element.Extrusions.Count == 0 && element.PartInstances.Count == partStatuses.Count)) {
                        bool allGenerated = true;
                        foreach (bool status in partStatuses) {
                            if (!status) {
                                allGenerated = false;
                                break;
                            }
                        }
                        if (allGenerated) {
                            return true;
                        }
                    }

                    bool result = true;
                    var assemblyPartNames = new HashSet<string>();
                    for (int i = 0; i < element.Extrusions.Count; i++) {
                        // Extrusions past the end of the status list count as not generated.
                        if (i >= partStatuses.Count || !partStatuses[i]) {
                            assemblyPartNames.Add(element.Extrusions[i].AssemblyPartName);
                        }
                    }

                    bool isDeckPart = parentFeature != null && parentFeature.ComponentTypeName == "DECKS";
                    foreach (string partName in assemblyPartNames) {
                        // Deck segment shapes are stored under the deck's guid with the segment as
                        // sub-element, giving the id segment guid followed by "_" and the part
                        // name.
                        DirectShape directShape = isDeckPart ? FindOrCreateElementToUpdate(parentFeature, category, element, partName, true) : FindOrCreateElementToUpdate(element, category, null, partName, true);
                        if (directShape == null) {
                            continue;
                        }
                        var geometries = new List<GeometryObject>();
                        // Without a projection style no geometry is built and a warning is logged;
                        // the shape found or created above stays as it was.
                        GraphicsStyle projectionStyle = directShape.Category.GetGraphicsStyle(GraphicsStyleType.Projection);
                        if (projectionStyle != null) {
                            for (int i = 0; i < element.Extrusions.Count; i++) {
                                if (partName == element.Extrusions[i].AssemblyPartName && (i >= partStatuses.Count || !partStatuses[i])) {
                                    result &= ExtrudeDirectLoft(element, i, geometries, partStatuses, _document, projectionStyle.Id, material);
                                }
                            }
                            GraphicsStyle cutStyle = directShape.Category.GetGraphicsStyle(GraphicsStyleType.Cut);
                            if (cutStyle == null) {
                                cutStyle = directShape.Category.GetGraphicsStyle(GraphicsStyleType.Projection);
                            }
                            // The cut style falls back to the projection style, and to null when
                            // neither exists.
                            result &= SkewDirectLoft(element, geometries, _document, cutStyle != null ? cutStyle.Id : null, material);
                            try {
                                directShape.SetShape(geometries);
                            } catch (Exception ex) {
                                FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_warn, string.Format(Properties.Resources.Error15String, element.ID, ex.Message)));
                                // When the whole set is rejected, pieces are appended one at a
                                // time so the valid ones still appear; each rejected piece is
                                // logged with its index.
                                for (int i = 0; i < geometries.Count; i++) {
                                    var single = new List<GeometryObject>();
                                    single.Add(geometries[i]);
                                    try {
                                        directShape.AppendShape(single);
                                    } catch (Exception appendEx) {
                                        FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_error, string.Format(Properties.Resources.Error16String, element.ID, i, appendEx.Message)));
                                    }
                                }
                            }
                            if (isDeckPart) {
                                SetElementDetails(parentFeature, directShape, category, element, partName, null);
                            } else {
                                SetElementDetails(element, directShape, category, null, partName, null);
                            }
                            directShape.Pinned = true;
                            if (!result) {
                                FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_warn, string.Format(Properties.Resources.Error17String, element.ID)));
                            }
                        } else {
                            FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_warn, string.Format(Properties.Resources.Error17String, element.ID)));
                        }
                    }
                    return result;
                }
            } catch (Exception ex) {
                FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_error, string.Format(Properties.Resources.Error18String, element.ID, ex.ToString())));
            }
            return false;
        }

        /// <summary>
        /// Tries up to three times to build the solids and voids of one extrusion with split
        /// thresholds -0.45, 0.45 and 2.0, then subtracts voids from solids. Geometry is added to
        /// the list only on a fully successful attempt or on the last one, which also reports
        /// errors; a failed cut on an earlier attempt discards its result and retries.
        /// </summary>
        internal bool ExtrudeDirectLoft(Feature element, int extrusionNum, List<GeometryObject> geometries, List<bool> partStatuses, Document document, ElementId graphicsStyleId, BaseMaterial material)
        {
            bool result = true;
            Extrusion extrusion = element.Extrusions[extrusionNum];
            ParsedExtrusion parsedExtrusion = new ParsedExtrusion(this, extrusion, element.ID, extrusionNum);
            const int attemptCount = 3;
            for (int attempt = 1; attempt <= attemptCount; attempt++) {
                var solidGeometries = new List<LoftedGeometry>();
                var voidGeometries = new List<LoftedGeometry>();
                double splitThreshold;
                switch (attempt) {
                case 1:
                    splitThreshold = -0.45;
                    break;
                case 2:
                    splitThreshold = 0.45;
                    break;
                default:
                    splitThreshold = 2.0;
                    break;
                }
                result = parsedExtrusion.GetGeometries(splitThreshold, graphicsStyleId, material, attempt == attemptCount, solidGeometries, voidGeometries);
                if (result || attempt >= attemptCount) {
                    var cutGeometries = new List<GeometryObject>();
                    if (!CutLoftedGeometries(solidGeometries, voidGeometries, cutGeometries, attempt == attemptCount, element.ID, extrusionNum)) {
                        result = false;
                    }
                    if (result || attempt == attemptCount) {
                        foreach (GeometryObject geometry in cutGeometries) {
                            geometries.Add(geometry);
                        }
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Subtracts every overlapping void from each solid in turn, keeping the partial result
        /// when one subtraction returns null or throws. Each solid yields exactly one output
        /// geometry, and the return is false when any subtraction failed; messages are sent only
        /// when reportErrors is true.
        /// </summary>
        internal bool CutLoftedGeometries(List<LoftedGeometry> solidGeometries, List<LoftedGeometry> voidGeometries, List<GeometryObject> cutGeometries, bool reportErrors, string elementId, int extrusionNum)
        {
            bool failed = false;
            int solidIndex = 0;
            foreach (LoftedGeometry solid in solidGeometries) {
                GeometryObject cutGeometry = solid.Geometry;
                int voidIndex = 0;
                foreach (LoftedGeometry voidGeometry in voidGeometries) {
                    if (solid.Overlaps(voidGeometry)) {
                        try {
                            GeometryObject difference = BooleanOperationsUtils.ExecuteBooleanOperation(cutGeometry as Solid, voidGeometry.Geometry as Solid, BooleanOperationsType.Difference);
                            if (difference != null) {
                                cutGeometry = difference;
                            } else {
                                if (reportErrors) {
                                    FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_error, string.Format(Properties.Resources.Error22String, elementId)));
                                }
                                failed = true;
                            }
                        } catch (Exception ex) {
                            if (reportErrors) {
                                FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_error, string.Format(Properties.Resources.Error23String, elementId, extrusionNum, solidIndex, voidIndex, ex.Message)));
                            }
                            failed = true;
                        }
                    }
                    voidIndex++;
                }
                cutGeometries.Add(cutGeometry);
                solidIndex++;
            }
            return !failed;
        }

        /// <summary>
        /// Cuts every geometry with a box beyond each end plane, so planes apply one after another
        /// to the already cut results. For each geometry the boxes at offsets 0, 0.004 and 0.008 ft
        /// are tried in turn until one subtraction succeeds; when the last attempt throws, the
        /// uncut geometry is kept and a warning logged.
        /// </summary>
        internal bool SkewDirectLoft(Feature element, List<GeometryObject> geometries, Document document, ElementId graphicsStyleId, BaseMaterial material)
        {
            bool result = true;
            if (element.EndPlanes != null) {
                int planeIndex = 0;
                foreach (EndPlane endPlane in element.EndPlanes) {
                    planeIndex++;
                    XYZ origin = IWToRevit(endPlane.Origin);
                    // The normal is converted as a direction only, so the project translation
                    // cancels and only the transform's rotation applies.
                    XYZ normal = IWVectorToRevit(endPlane.Origin, endPlane.Normal, true);
                    BBox3d extents = GetCutExtents(element, endPlane.IsStart, origin, normal);
                    XYZ min = new XYZ(extents.Min.X, extents.Min.Y, extents.Min.Z);
                    XYZ max = new XYZ(extents.Max.X, extents.Max.Y, extents.Max.Z);
                    double size = min.DistanceTo(max);
                    if (size <= _pointTolerance) {
                        continue;
                    }
                    var cutGeometries = new List<GeometryObject>();
                    GeometryObject[] cutCubes = new GeometryObject[_skewAttemptCount];
                    double[] offsets = new double[_skewAttemptCount];
                    for (int i = 0; i < _skewAttemptCount; i++) {
                        offsets[i] = i * _skewShiftAmount;
                    }
                    foreach (GeometryObject geometry in geometries) {
                        for (int attempt = 0; attempt < _skewAttemptCount; attempt++) {
                            bool retry = true;
                            // Each offset's box is built once per plane and reused for every
                            // geometry.
                            if (cutCubes[attempt] == null) {
                                cutCubes[attempt] = CreateCutCube(origin, normal, offsets[attempt], size, string.Format(Properties.Resources.Error24String, element.ID, planeIndex), graphicsStyleId, material);
                            }
                            GeometryObject cutCube = cutCubes[attempt];
                            if (cutCube != null) {
                                try {
                                    Solid cut = BooleanOperationsUtils.ExecuteBooleanOperation(geometry as Solid, cutCube as Solid, BooleanOperationsType.Difference);
                                    cutGeometries.Add(cut);
                                    retry = false;
                                } catch (Exception ex) {
                                    if (attempt >= _skewAttemptCount - 1) {
                                        cutGeometries.Add(geometry);
                                        FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_warn, string.Format(Properties.Resources.Error25String, element.ID, ex.Message)));
                                        result = false;
                                    }
                                }
                            } else {
                                // A box that could not be built marks the result false and moves
                                // on to the next offset.
                                result = false;
                            }
                            if (!retry) {
                                break;
                            }
                        }
                    }
                    geometries.Clear();
                    foreach (GeometryObject geometry in cutGeometries) {
                        geometries.Add(geometry);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the box used by SkewDirectLoft: two squares of half-width size, the first at
        /// origin moved offset feet along the normal and the second size feet further. Example:
        /// size 10 and offset 0.004 give a box from 0.004 to 10.004 ft along the normal and 10 ft
        /// either side across it.
        /// </summary>
        private GeometryObject CreateCutCube(XYZ origin, XYZ normal, double offset, double size, string errMsg, ElementId graphicsStyleId, BaseMaterial material)
        {
            var loops = new List<CurveLoop>();
            origin += offset * normal;
            // The plane only supplies in-plane X and Y directions for the normal, so it can pass
            // through the world origin.
            Plane plane = Plane.CreateByNormalAndOrigin(normal, new XYZ());
            for (int i = 0; i < 2; i++) {
                CurveLoop loop = new CurveLoop();
                loops.Add(loop);
                XYZ corner0 = origin - size * plane.XVec - size * plane.YVec;
                XYZ corner1 = origin + size * plane.XVec - size * plane.YVec;
                XYZ corner2 = origin + size * plane.XVec + size * plane.YVec;
                XYZ corner3 = origin - size * plane.XVec + size * plane.YVec;
                loop.Append(Line.CreateBound(corner0, corner1));
                loop.Append(Line.CreateBound(corner1, corner2));
                loop.Append(Line.CreateBound(corner2, corner3));
                loop.Append(Line.CreateBound(corner3, corner0));
                origin += size * normal;
            }
            return CreateDirectLoft(loops, graphicsStyleId, material.Id, errMsg);
        }

        /// <summary>
        /// Collects the points of profiles in front of the plane, walking from the start of each
        /// section for start planes and from its end otherwise, and stops at the first profile
        /// lying wholly behind. The plane origin is always added, so the box is never empty.
        /// </summary>
        protected BBox3d GetCutExtents(Feature element, bool isStart, XYZ origin, XYZ normal)
        {
            BBox3d extents = new BBox3d();
            foreach (Extrusion extrusion in element.Extrusions) {
                foreach (ExtrudedSection section in extrusion.Sections) {
                    if (section.Profiles == null) {
                        continue;
                    }
                    if (isStart) {
                        foreach (Profile profile in section.Profiles) {
                            if (!AddToCutExtents(profile, origin, normal, ref extents)) {
                                break;
                            }
                        }
                    } else {
                        for (int i = section.Profiles.Count - 1; i >= 0; i--) {
                            if (!AddToCutExtents(section.Profiles[i], origin, normal, ref extents)) {
                                break;
                            }
                        }
                    }
                }
            }
            extents.Add(new Position(origin.X, origin.Y, origin.Z));
            return extents;
        }

        /// <summary>
        /// A profile counts as in front when any point has a positive dot product with the normal,
        /// and then all its points are added.
        /// </summary>
        protected bool AddToCutExtents(Profile profile, XYZ origin, XYZ normal, ref BBox3d cutExtents)
        {
            bool inFront = false;
            if (profile.Positions.Count > 0) {
                var points = new List<XYZ>();
                foreach (Position position in profile.Positions) {
                    XYZ point = IWToRevit(position);
                    points.Add(point);
                    if (normal.DotProduct(point - origin) > 0.0) {
                        inFront = true;
                    }
                }
                if (inFront) {
                    foreach (XYZ point in points) {
                        cutExtents.Add(new Position(point.X, point.Y, point.Z));
                    }
                }
            }
            return inFront;
        }

        /// <summary>
        /// Creates a loft form from the reference arrays as a solid (exterior true) or a void; only
        /// solids get the material. Returns false when creation throws, logging the error only when
        /// logError is non-empty.
        /// </summary>
        protected bool CreateLoft(Document document, ReferenceArrayArray revitProfiles, bool exterior, ElementId materialId, string logError)
        {
            Form form = null;
            try {
                form = document.FamilyCreate.NewLoftForm(exterior, revitProfiles);
            } catch (Exception ex) {
                if (logError.Length > 0) {
                    FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_warn, logError + "; " + ex.Message));
                }
                return false;
            }
            if (exterior && form != null) {
                SetFormMaterial(form, materialId);
            }
            return true;
        }

        /// <summary>
        /// Builds loft geometry directly, without an element, with the given material and graphics
        /// style; returns null when creation throws, logging only when logError is non-empty.
        /// </summary>
        internal GeometryObject CreateDirectLoft(List<CurveLoop> profileLoops, ElementId graphicsStyleId, ElementId materialId, string logError)
        {
            GeometryObject loft = null;
            try {
                SolidOptions options = new SolidOptions(materialId, graphicsStyleId);
                loft = GeometryCreationUtilities.CreateLoftGeometry(profileLoops, options);
            } catch (Exception ex) {
                if (logError.Length > 0) {
                    FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_error, logError + "; " + ex.Message));
                }
                return null;
            }
            return loft;
        }

        /// <summary>
        /// Pairs family and type names by index, trying every pair in one search path before the
        /// next path, and returns the first symbol found.
        /// </summary>
        protected FamilySymbol FindFamilySymbol(List<string> familyName, List<string> typeName)
        {
            int count = Math.Min(familyName.Count, typeName.Count);
            foreach (string searchPath in _familySearchPath) {
                for (int i = 0; i < count; i++) {
                    string familyPath = searchPath + familyName[i] + ".rfa";
                    var transaction = new GeneratorTransaction(this, _activeTransactionName);
                    FamilySymbol symbol = _familyManager.GetFamilySymbol(familyPath, typeName[i], transaction);
                    if (symbol != null) {
                        return symbol;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Describes each ACIS piece of the feature with a data guid, which is the guid plus "_"
        /// and index when the piece has none, its converted transform, index and category. With
        /// extractContent true the content is written once per data guid to a random .sat file;
        /// with false the file name stays empty. A piece that fails is logged and left out.
        /// </summary>
        protected List<AcisGeometryInfo> GetAcisGeometryInfo(Feature element, bool extractContent)
        {
            var infos = new List<AcisGeometryInfo>();
            foreach (AcisGeometry acisGeometry in element.AcisGeometries) {
                try {
                    string fileName = "";
                    string dataGuid = acisGeometry.DataGuid;
                    if (dataGuid.Length == 0) {
                        dataGuid = acisGeometry.Guid + "_" + acisGeometry.Index.ToString();
                    }
                    // With extractContent false the dictionary lookup is not evaluated at all, so
                    // fileName keeps its empty value.
                    if (extractContent && !_satTempFilenames.TryGetValue(dataGuid, out fileName)) {
                        fileName = Path.Combine(_satTempDirectory, Path.GetRandomFileName());
                        fileName = Path.ChangeExtension(fileName, ".sat");
                        string content = acisGeometry.PullDataFromSourceRecord(_reader);
                        File.WriteAllText(fileName, content);
                        _satTempFilenames[dataGuid] = fileName;
                    }
                    Transform transform = MatrixToRevit(acisGeometry.Transform, true);
                    AcisGeometryInfo info = new AcisGeometryInfo(dataGuid, fileName, transform, acisGeometry.Index, acisGeometry.Category);
                    infos.Add(info);
                } catch (Exception ex) {
                    FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_warn, string.Format(Properties.Resources.Error10String, element.ID, ex.Message)));
                }
            }
            return infos;
        }

        public void SetCallback(GeneratorReactor callback)
        {
            _callback = callback;
        }

        private void ResetFailures()
        {
            if (_callback != null) {
                _callback.ResetFailures();
            }
        }

        private bool HasFailures()
        {
            return _callback != null && _callback.HasFailures();
        }

        /// <summary>
        /// Returns true whether or not a callback received the message.
        /// </summary>
        internal bool FireMessageGenerated(MessageMessage message)
        {
            if (_callback != null) {
                _callback.MessageGenerated(message);
            }
            return true;
        }

        protected void BeginGenerateNewType(string typeName, string partGuid)
        {
            if (_callback != null) {
                _callback.StartLogTypePart(typeName, partGuid);
            }
        }

        protected void EndGenerateNewType()
        {
            if (_callback != null) {
                _callback.EndLogTypePart();
            }
        }

        /// <summary>
        /// Returns null when the family has no parameter of that name.
        /// </summary>
        protected double? GetParameterValue(Document document, FamilyType familyType, string name)
        {
            double? value = null;
            FamilyParameter parameter = document.FamilyManager.get_Parameter(name);
            if (parameter != null) {
                value = familyType.AsDouble(parameter);
            }
            return value;
        }

        /// <summary>
        /// Sets every instance parameter with that name; a missing name leaves the instance
        /// unchanged.
        /// </summary>
        protected void SetParameter(FamilyInstance instance, string name, double value)
        {
            foreach (Parameter parameter in instance.GetParameters(name)) {
                parameter.Set(value);
            }
        }

        protected void SetParameter(Document document, string name, double value)
        {
            FamilyManager familyManager = document.FamilyManager;
            FamilyParameter parameter = familyManager.get_Parameter(name);
            if (parameter != null) {
                familyManager.Set(parameter, value);
            }
        }

        /// <summary>
        /// Assigns the material to every element-id parameter in the materials group whose data
        /// type is a material reference.
        /// </summary>
        protected void SetFormMaterial(Form form, ElementId materialId)
        {
            foreach (Parameter parameter in form.Parameters) {
                Definition definition = parameter.Definition;
                if (parameter.StorageType == StorageType.ElementId && definition.GetGroupTypeId() == GroupTypeId.Materials && definition.GetDataType() == SpecTypeId.Reference.Material) {
                    parameter.Set(materialId);
                }
            }
        }

        /// <summary>
        /// Reads the category name from the ACIS piece at that list position, or from the feature
        /// when the index is out of range, as the default int.MaxValue always is. A name that
        /// parses as a valid BuiltInCategory is returned and recorded as a mapping for the
        /// component type; anything else falls back to the type's default mapping.
        /// </summary>
        protected BuiltInCategory FeatureToCategory(Feature element, int acisIndex = int.MaxValue)
        {
            string categoryName;
            if (acisIndex < element.AcisGeometries.Count) {
                categoryName = element.AcisGeometries[acisIndex].Category;
            } else {
                categoryName = element.Category;
            }
            if (!string.IsNullOrEmpty(categoryName)) {
                BuiltInCategory category = BuiltInCategory.INVALID;
                if (Enum.TryParse<BuiltInCategory>(categoryName, out category) && category != BuiltInCategory.INVALID) {
                    if (!_categoryMapper.GetMappings(element.ComponentTypeName).Contains(category)) {
                        _categoryMapper.AddCategoryMapping(element.ComponentTypeName, category);
                    }
                    return category;
                }
            }
            return _categoryMapper.GetDefaultMapping(element.ComponentTypeName);
        }

        /// <summary>
        /// Unites the categories of every ACIS piece with the feature's own category, so the set
        /// holds at least that one entry.
        /// </summary>
        protected HashSet<BuiltInCategory> FeatureToCategories(Feature element)
        {
            var categories = new HashSet<BuiltInCategory>();
            foreach (AcisGeometry acisGeometry in element.AcisGeometries) {
                BuiltInCategory acisCategory = FeatureToCategory(element, acisGeometry.Index);
                if (!categories.Contains(acisCategory)) {
                    categories.Add(acisCategory);
                }
            }
            BuiltInCategory category = FeatureToCategory(element);
            if (!categories.Contains(category)) {
                categories.Add(category);
            }
            if (categories.Count == 0) {
                categories = _categoryMapper.GetMappings(element.ComponentTypeName);
                if (categories.Count == 0) {
                    categories.Add(BuiltInCategory.OST_GenericModel);
                }
            }
            return categories;
        }

        /// <summary>
        /// Turns curves into model curves on a new sketch plane of the family document and returns
        /// their references for use as a loft profile.
        /// </summary>
        protected ReferenceArray CurvesToReferenceArray(Document document, Plane plane, CurveArray curves)
        {
            ReferenceArray references = new ReferenceArray();
            SketchPlane sketchPlane = SketchPlane.Create(document, plane);
            foreach (ModelCurve modelCurve in document.FamilyCreate.NewModelCurveArray(curves, sketchPlane)) {
                references.Append(modelCurve.GeometryCurve.Reference);
            }
            return references;
        }

        /// <summary>
        /// Takes the rotation about Z from where the matrix sends the unit X point, rounded to four
        /// decimals, and adds the matrix translation to the given origin before conversion.
        /// Example: a 90 degree turn about Z sends X to (0,1,0), giving 1.5708.
        /// </summary>
        protected void MatrixToPointOrient(Matrix matrix, Position inOrigin, ref XYZ outOrigin, ref double rotationAngle)
        {
            Position origin = new Position(0.0, 0.0, 0.0);
            Position xPoint = new Position(1.0, 0.0, 0.0);
            origin = matrix.Transform(origin);
            xPoint = matrix.Transform(xPoint);
            rotationAngle = Math.Round(Math.Atan2(xPoint.Y - origin.Y, xPoint.X - origin.X), 4);
            outOrigin = IWToRevit(new Position(inOrigin.X + origin.X, inOrigin.Y + origin.Y, inOrigin.Z + origin.Z));
        }

        /// <summary>
        /// Splits the matrix into a uniform scale and rotations about Z, then Y, then X, each
        /// rounded to four decimals; scale comes from the length of the transformed X axis only.
        /// Example: a 90 degree turn about Z with scale 2 sends X to (0,2,0), giving scale 2,
        /// angleZ 1.5708 and zero for the others. angleZ is then reduced by the active project
        /// position's angle.
        /// </summary>
        protected void MatrixToRotationsAndScale(Matrix matrix, ref Position origin, ref double angleX, ref double angleY, ref double angleZ, ref double scale)
        {
            Position zeroPoint = new Position(0.0, 0.0, 0.0);
            Position xPoint = new Position(1.0, 0.0, 0.0);
            Position yPoint = new Position(0.0, 1.0, 0.0);
            zeroPoint = matrix.Transform(zeroPoint);
            xPoint = matrix.Transform(xPoint);
            yPoint = matrix.Transform(yPoint);
            origin = zeroPoint;
            Position xAxis = new Position(xPoint.X - zeroPoint.X, xPoint.Y - zeroPoint.Y, xPoint.Z - zeroPoint.Z);
            scale = Math.Sqrt(xAxis.X * xAxis.X + xAxis.Y * xAxis.Y + xAxis.Z * xAxis.Z);
            angleZ = Math.Round(Math.Atan2(xAxis.Y, xAxis.X), 4);
            Matrix undoRotationZ = Matrix.Rotation(-angleZ, new Position(0.0, 0.0, 1.0));
            xAxis = undoRotationZ.Transform(xAxis);
            angleY = -Math.Round(Math.Atan2(xAxis.Z, xAxis.X), 4);
            Matrix undoRotationY = Matrix.Rotation(-angleY, new Position(0.0, 1.0, 0.0));
            Position yAxis = new Position(yPoint.X - zeroPoint.X, yPoint.Y - zeroPoint.Y, yPoint.Z - zeroPoint.Z);
            yAxis = undoRotationZ.Transform(yAxis);
            yAxis = undoRotationY.Transform(yAxis);
            angleX = Math.Round(Math.Atan2(yAxis.Z, yAxis.Y), 4);
            angleZ = angleZ - _document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle;
        }

        /// <summary>
        /// Rebuilds a Revit transform from those angles: X rotation applied first, then Y, then Z,
        /// with every basis scaled uniformly; the translation is converted through IWToRevit or
        /// kept raw.
        /// </summary>
        protected Transform MatrixToRevit(Matrix matrix, bool convertTranslation)
        {
            Position origin = new Position(0.0, 0.0, 0.0);
            double angleX = 0.0;
            double angleY = 0.0;
            double angleZ = 0.0;
            double scale = 1.0;
            MatrixToRotationsAndScale(matrix, ref origin, ref angleX, ref angleY, ref angleZ, ref scale);
            Transform rotationX = Transform.CreateRotation(new XYZ(1.0, 0.0, 0.0), angleX);
            Transform rotationY = Transform.CreateRotation(new XYZ(0.0, 1.0, 0.0), angleY);
            Transform rotation = Transform.CreateRotation(new XYZ(0.0, 0.0, 1.0), angleZ).Multiply(rotationY).Multiply(rotationX);
            rotation.BasisX = scale * rotation.BasisX;
            rotation.BasisY = scale * rotation.BasisY;
            rotation.BasisZ = scale * rotation.BasisZ;
            XYZ translation = new XYZ(origin.X, origin.Y, origin.Z);
            if (convertTranslation) {
                translation = IWToRevit(origin);
            }
            return Transform.CreateTranslation(translation).Multiply(rotation);
        }

        /// <summary>
        /// Scales a file position by _unitScale and metres-to-feet and maps it through the
        /// shared-to-internal transform. While the internal origin still lies within 1 ft of the
        /// shared origin in plan, a point more than 5000 ft away, or more than 100 ft off in
        /// height, becomes the new project position, so geometry stays near the internal origin.
        /// Example: a point 2000 m east gives about 6561.7 ft and moves the project; 1500 m gives
        /// 4921.3 ft and does not.
        /// </summary>
        internal XYZ IWToRevit(Position iwPosn)
        {
            if (Math.Abs(_revitInternalOriginInShared.X) < 1.0 && Math.Abs(_revitInternalOriginInShared.Y) < 1.0) {
                XYZ sharedPoint = new XYZ(iwPosn.X * _unitScale * _metresToFeet, iwPosn.Y * _unitScale * _metresToFeet, iwPosn.Z * _unitScale * _metresToFeet);
                if (sharedPoint.DistanceTo(_revitInternalOriginInShared) > 5000.0 || Math.Abs(sharedPoint.Z - _revitInternalOriginInShared.Z) > 100.0) {
                    // Recording the moved origin means later points normally fail the first check,
                    // so the project is relocated at most once per far-away data set.
                    _revitInternalOriginInShared = sharedPoint;
                    ProjectPosition position = _document.Application.Create.NewProjectPosition(sharedPoint.X, sharedPoint.Y, sharedPoint.Z, 0.0);
                    if (position != null) {
                        _document.ActiveProjectLocation.SetProjectPosition(XYZ.Zero, position);
                        _sharedToInternal = _document.ActiveProjectLocation.GetTotalTransform();
                    }
                }
            }
            // A missing transform is reported once and replaced by identity, so points are then
            // used unshifted.
            if (_sharedToInternal == null) {
                FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_error, Properties.Resources.Error26String));
                _sharedToInternal = Transform.Identity;
            }
            XYZ point = new XYZ(iwPosn.X * _unitScale * _metresToFeet, iwPosn.Y * _unitScale * _metresToFeet, iwPosn.Z * _unitScale * _metresToFeet);
            return _sharedToInternal.OfPoint(point);
        }

        /// <summary>
        /// Plan points are scaled from metres to feet only: no unit scale, no shared transform, and
        /// zero height.
        /// </summary>
        internal XYZ IWToRevit(Position2d iwPosn)
        {
            return new XYZ(iwPosn.X * _metresToFeet, iwPosn.Y * _metresToFeet, 0.0);
        }

        /// <summary>
        /// Converts a direction by mapping both its ends and subtracting them, so the transform's
        /// translation cancels; unlike IWToRevit it never moves the project position.
        /// </summary>
        internal XYZ IWVectorToRevit(Position iwOrigin, Position iwVector, bool normalize = false)
        {
            XYZ origin = new XYZ(iwOrigin.X * _unitScale * _metresToFeet, iwOrigin.Y * _unitScale * _metresToFeet, iwOrigin.Z * _unitScale * _metresToFeet);
            XYZ vector = new XYZ(iwVector.X * _unitScale * _metresToFeet, iwVector.Y * _unitScale * _metresToFeet, iwVector.Z * _unitScale * _metresToFeet);
            XYZ end = origin + vector;
            XYZ internalOrigin = _sharedToInternal.OfPoint(origin);
            XYZ result = _sharedToInternal.OfPoint(end) - internalOrigin;
            if (normalize) {
                result = result.Normalize();
            }
            return result;
        }

        internal double ShortCurveTolerance()
        {
            return _document.Application.ShortCurveTolerance;
        }

        /// <summary>
        /// An entity counts only if its schema guid, in upper case, equals one of the two schema
        /// constants, which are written in upper case for this comparison.
        /// </summary>
        private bool IsRevitSchemaEntity(Entity retrievedEntity)
        {
            if (retrievedEntity == null || retrievedEntity.Schema == null) {
                return false;
            }
            string schemaGuid = retrievedEntity.SchemaGUID.ToString().ToUpper();
            return schemaGuid == REVIT_SCHEMA_CREATE_GUID || schemaGuid == REVIT_SCHEMA_UPDATE_GUID;
        }

        /// <summary>
        /// Returns the placement stored by GenerateFromFamily, or null for elements without
        /// one.
        /// </summary>
        private InstanceLocationDefinition GetLocationDefinition(Element elem)
        {
            Schema schema = GetSchema();
            if (schema == null) {
                return null;
            }
            Entity entity = elem.GetEntity(schema);
            if (!IsRevitSchemaEntity(entity)) {
                return null;
            }
            Field field = schema.GetField(IW_SLICES_LOCATION_STR);
            if (field != null) {
                // The slices map doubles as the store for the placement JSON under
                // IW_LOCATION_STR_GUID; slice entries use slice guids as keys, so the two do not
                // collide.
                IDictionary<string, string> map = entity.Get<IDictionary<string, string>>(field, UnitTypeId.General);
                string json;
                if (map != null && map.TryGetValue(IW_LOCATION_STR_GUID, out json) && !string.IsNullOrEmpty(json)) {
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<InstanceLocationDefinition>(json);
                }
            }
            return null;
        }

        /// <summary>
        /// Reads type name and guid from an element's entity and returns false when it has none.
        /// Older ids are rewritten to the underscore form: a guid followed directly by more text,
        /// such as a 36-character guid then "7", becomes guid "_1_7", and a bare guid of abutments,
        /// piers, pier foundations or generic city features gets "_1_0". The dimensions map is read
        /// only when asked for.
        /// </summary>
        private bool GetElementShortDetails(ref string guid, ref string typeName, Element ds, bool returnDims, out IDictionary<string, string> dimMap)
        {
            dimMap = null;
            Schema schema = GetSchema();
            if (schema == null) {
                return false;
            }
            Entity entity = ds.GetEntity(schema);
            if (!IsRevitSchemaEntity(entity)) {
                return false;
            }
            Field typeNameField = schema.GetField(IW_TYPENAME_STR);
            if (typeNameField != null) {
                // The type name is read before the guid because the bare-guid rule depends on it.
                typeName = entity.Get<string>(typeNameField);
            }
            Field guidField = schema.GetField(IW_GUID_STR);
            if (guidField != null) {
                guid = entity.Get<string>(guidField);
                if (guid.Length > _guidLength && !guid.Contains("_") && guid[_guidLength] != '-') {
                    guid = guid.Substring(0, _guidLength) + "_1_" + guid.Substring(_guidLength);
                } else if (guid.Length == _guidLength) {
                    if (typeName == "ABUTMENTS" || typeName == "PIERS" || typeName == "PIERFOUNDATIONS" || typeName == "GENERIC_CITY_FEATURES") {
                        guid = guid + "_1_0";
                    }
                }
            }
            if (returnDims) {
                dimMap = new Dictionary<string, string>();
                Field dimsField = schema.GetField(IW_DIMS_STR);
                if (dimsField != null) {
                    dimMap = entity.Get<IDictionary<string, string>>(dimsField, UnitTypeId.General);
                }
            }
            return true;
        }

        /// <summary>
        /// Registers the ids an update expects for a component: each segment of a deck, the feature
        /// plus its generic features for abutments, piers, girders and portals, and the feature
        /// alone for everything else.
        /// </summary>
        protected void CollectUpdateElementDetails(Feature feature)
        {
            if (feature.ComponentTypeName == "DECKS") {
                foreach (Feature segment in (feature as Deck).Segments) {
                    CollectElementDetails(feature, segment);
                }
            } else if (feature.ComponentTypeName == "ABUTMENTS") {
                CollectElementDetails(feature);
                Abutment abutment = feature as Abutment;
                if (abutment != null && abutment.GenericFeatures.Count != 0) {
                    foreach (GenericCityFeature genericFeature in abutment.GenericFeatures) {
                        CollectElementDetails(genericFeature);
                    }
                }
            } else if (feature.ComponentTypeName == "PIERS") {
                CollectElementDetails(feature);
                Pier pier = feature as Pier;
                if (pier != null && pier.GenericFeatures.Count != 0) {
                    foreach (GenericCityFeature genericFeature in pier.GenericFeatures) {
                        CollectElementDetails(genericFeature);
                    }
                }
            } else if (feature.ComponentTypeName == "GIRDERS") {
                CollectElementDetails(feature);
                Girder girder = feature as Girder;
                if (girder != null && girder.GenericFeatures.Count != 0) {
                    foreach (GenericCityFeature genericFeature in girder.GenericFeatures) {
                        CollectElementDetails(genericFeature);
                    }
                }
            } else if (feature.ComponentTypeName == "PORTALS") {
                CollectElementDetails(feature);
                Portal portal = feature as Portal;
                if (portal != null && portal.GenericFeatures.Count != 0) {
                    foreach (GenericCityFeature genericFeature in portal.GenericFeatures) {
                        CollectElementDetails(genericFeature);
                    }
                }
            } else if (feature.ComponentTypeName == "LINEAR_DECORATIONS") {
                CollectElementDetails(feature);
            } else {
                CollectElementDetails(feature);
            }
        }

        private bool IsRfaElement(Feature element)
        {
            return element.ParametricReferences.Count != 0;
        }

        private string GetFamilyNameFromFeature(Feature element)
        {
            if (element.ParametricReferences.Count == 0) {
                return "";
            }
            RefReferenceLink link = Newtonsoft.Json.JsonConvert.DeserializeObject<RefReferenceLink>(element.ParametricReferences[0].Path);
            if (link == null) {
                return "";
            }
            return Path.GetFileNameWithoutExtension(link.OriginalPath);
        }

        private string GetPartSizeNameFromFeature(Feature element)
        {
            if (element.PartInstances.Count == 0) {
                return "";
            }
            return element.PartInstances[0].PartSizeName;
        }

        /// <summary>
        /// Registers the expected element ids for one feature. Features with any parametric
        /// reference are marked as family instances with their family and part size names. With
        /// ACIS pieces, one id guid_key_index is added for every part instance whose cache name
        /// equals a piece's data guid; otherwise a single id is added.
        /// </summary>
        private void CollectElementDetails(Feature element, Feature subElement = null, string additionalExt = null)
        {
            string id = string.IsNullOrEmpty(additionalExt) ? (subElement == null ? element.Guid : subElement.Guid) : element.Guid + "_" + additionalExt;
            string typeName = element.ComponentTypeName;
            BeginGenerateNewType(typeName, id);
            FeatureInstanceType featureType = FeatureInstanceType.Inventor;
            string familyName = "";
            string partSizeName = "";
            if (IsRfaElement(element)) {
                featureType = FeatureInstanceType.FamilyInstance;
                familyName = GetFamilyNameFromFeature(element);
                partSizeName = GetPartSizeNameFromFeature(element);
            }
            List<AcisGeometryInfo> acisInfos = GetAcisGeometryInfo(element, false);
            if (acisInfos.Count != 0) {
                int acisIndex = 0;
                foreach (AcisGeometryInfo acisInfo in acisInfos) {
                    foreach (PartInstance partInstance in element.PartInstances) {
                        if (partInstance.CacheName == acisInfo.Guid) {
                            BuiltInCategory category = FeatureToCategory(element, acisIndex);
                            AddUpdateElementInfo(category, element.ComponentTypeName, element.Guid + "_" + partInstance.Key + "_" + acisInfo.Index.ToString(), featureType, familyName, partSizeName);
                        }
                    }
                    acisIndex++;
                }
            } else {
                BuiltInCategory category = FeatureToCategory(element);
                AddUpdateElementInfo(category, element.ComponentTypeName, id, featureType, familyName, partSizeName);
            }
            EndGenerateNewType();
        }

        /// <summary>
        /// Creates the nested dictionaries on demand; registering the same id twice keeps the later
        /// details.
        /// </summary>
        private void AddUpdateElementInfo(BuiltInCategory category, string componentTypeName, string id, FeatureInstanceType featType = FeatureInstanceType.Inventor, string familyName = "", string partSizeName = "")
        {
            Dictionary<string, Dictionary<string, UpdateFeatureInstanceDetails>> categoryDetails;
            if (!_updateDetails.TryGetValue(category, out categoryDetails) || categoryDetails == null) {
                categoryDetails = new Dictionary<string, Dictionary<string, UpdateFeatureInstanceDetails>>();
                _updateDetails[category] = categoryDetails;
            }
            Dictionary<string, UpdateFeatureInstanceDetails> typeDetails;
            if (!categoryDetails.TryGetValue(componentTypeName, out typeDetails) || typeDetails == null) {
                typeDetails = new Dictionary<string, UpdateFeatureInstanceDetails>();
                categoryDetails[componentTypeName] = typeDetails;
            }
            typeDetails[id] = new UpdateFeatureInstanceDetails(featType, familyName, partSizeName);
        }

        /// <summary>
        /// Keeps a direct shape only when its id is registered under the same category and type
        /// with a non-family kind; every other shape of that type is deleted.
        /// </summary>
        private bool ShouldElementBeDeleted(BuiltInCategory category, string componentTypeName, string id)
        {
            Dictionary<string, Dictionary<string, UpdateFeatureInstanceDetails>> categoryDetails;
            Dictionary<string, UpdateFeatureInstanceDetails> typeDetails;
            UpdateFeatureInstanceDetails details;
            if (_updateDetails.TryGetValue(category, out categoryDetails) && categoryDetails != null
                && categoryDetails.TryGetValue(componentTypeName, out typeDetails) && typeDetails != null
                && typeDetails.TryGetValue(id, out details) && details.FeatureType == FeatureInstanceType.Inventor) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks through the categories for the instance's type and id. The first match decides: a
        /// non-family entry ends the search and the instance is deleted; a different family or type
        /// name deletes it too; otherwise it is kept and recorded as ToBeUpdated so
        /// GenerateFromFamily reuses it. An unregistered id is deleted.
        /// </summary>
        private bool ShouldInstanceBeDeleted(FamilyInstance familyInstance, string componentTypeName, string id)
        {
            foreach (KeyValuePair<BuiltInCategory, Dictionary<string, Dictionary<string, UpdateFeatureInstanceDetails>>> categoryDetails in _updateDetails) {
                Dictionary<string, UpdateFeatureInstanceDetails> typeDetails;
                UpdateFeatureInstanceDetails details;
                if (categoryDetails.Value.TryGetValue(componentTypeName, out typeDetails) && typeDetails != null && typeDetails.TryGetValue(id, out details)) {
                    if (details.FeatureType != FeatureInstanceType.FamilyInstance) {
                        break;
                    }
                    if (familyInstance.Symbol.FamilyName != details.FamilyName || familyInstance.Symbol.Name != details.PartSizeName) {
                        return true;
                    }
                    details.ToBeUpdated = familyInstance;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Computes the id the same way CollectElementDetails does, the last matching piece and
        /// part pair winning, and returns the instance ShouldInstanceBeDeleted recorded for it, or
        /// null.
        /// </summary>
        private FamilyInstance UpdateFeatureInstance(Feature element)
        {
            string componentTypeName = element.ComponentTypeName;
            string id = element.Guid;
            List<AcisGeometryInfo> acisInfos = GetAcisGeometryInfo(element, false);
            if (acisInfos.Count != 0) {
                foreach (AcisGeometryInfo acisInfo in acisInfos) {
                    foreach (PartInstance partInstance in element.PartInstances) {
                        if (partInstance.CacheName == acisInfo.Guid) {
                            id = element.Guid + "_" + partInstance.Key + "_" + acisInfo.Index.ToString();
                        }
                    }
                }
            }
            foreach (KeyValuePair<BuiltInCategory, Dictionary<string, Dictionary<string, UpdateFeatureInstanceDetails>>> categoryDetails in _updateDetails) {
                Dictionary<string, UpdateFeatureInstanceDetails> typeDetails;
                UpdateFeatureInstanceDetails details;
                if (categoryDetails.Value.TryGetValue(componentTypeName, out typeDetails) && typeDetails != null && typeDetails.TryGetValue(id, out details)) {
                    if (details.FeatureType != FeatureInstanceType.FamilyInstance) {
                        break;
                    }
                    return details.ToBeUpdated;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects every direct shape of the category whose stored type name matches and whose id
        /// should go, unpins them and deletes them in one call.
        /// </summary>
        private void RemoveDeletedTypedFeatures(BuiltInCategory category, string pTypeName)
        {
            ICollection<ElementId> toDelete = new List<ElementId>();
            ElementCategoryFilter filter = new ElementCategoryFilter(category);
            foreach (Element element in new FilteredElementCollector(_document).WherePasses(filter).ToElements()) {
                if (element.Category == null) {
                    continue;
                }
                DirectShape directShape = element as DirectShape;
                if (directShape == null) {
                    continue;
                }
                string guid = "";
                string typeName = "";
                IDictionary<string, string> dims;
                if (GetElementShortDetails(ref guid, ref typeName, directShape, false, out dims) && typeName == pTypeName && !string.IsNullOrEmpty(guid) && ShouldElementBeDeleted(category, typeName, guid)) {
                    directShape.Pinned = false;
                    toDelete.Add(directShape.Id);
                }
            }
            if (toDelete.Count != 0) {
                _document.Delete(toDelete);
            }
        }

        /// <summary>
        /// Examines every family instance carrying an entity with a guid; instances without the
        /// entity are left alone. Besides choosing deletions, this pass records the instances to
        /// reuse, so it has to run before generation.
        /// </summary>
        private void RemoveDeletedFamilyInstanceFeatures()
        {
            ICollection<ElementId> toDelete = new List<ElementId>();
            ElementClassFilter filter = new ElementClassFilter(typeof(FamilyInstance));
            foreach (Element element in new FilteredElementCollector(_document).WherePasses(filter).ToElements()) {
                if (element.Category == null) {
                    continue;
                }
                FamilyInstance instance = element as FamilyInstance;
                if (instance == null) {
                    continue;
                }
                string guid = "";
                string typeName = "";
                IDictionary<string, string> dims;
                if (GetElementShortDetails(ref guid, ref typeName, instance, false, out dims) && !string.IsNullOrEmpty(guid) && ShouldInstanceBeDeleted(instance, typeName, guid)) {
                    instance.Pinned = false;
                    toDelete.Add(instance.Id);
                }
            }
            if (toDelete.Count != 0) {
                _document.Delete(toDelete);
            }
        }

        /// <summary>
        /// Each type is cleaned in its own transaction; roads and decoration meshes live in generic
        /// models, the other types in every category mapped to them, and family instances are
        /// handled last.
        /// </summary>
        private void RemoveDeletedFeatures()
        {
            using (new GeneratorTransactionCommitter(this, "Remove deleted roads")) {
                RemoveDeletedTypedFeatures(BuiltInCategory.OST_GenericModel, "ROADS");
            }
            using (new GeneratorTransactionCommitter(this, "Remove deleted linear decoration meshes")) {
                RemoveDeletedTypedFeatures(BuiltInCategory.OST_GenericModel, "LINEAR_DECORATIONS");
            }
            using (new GeneratorTransactionCommitter(this, "Remove deleted linear decoration solids")) {
                foreach (BuiltInCategory category in _categoryMapper.GetMappings("LINEAR_DECORATIONS")) {
                    RemoveDeletedTypedFeatures(category, "LINEAR_DECORATIONS");
                }
            }
            using (new GeneratorTransactionCommitter(this, "Remove deleted girders")) {
                foreach (BuiltInCategory category in _categoryMapper.GetMappings("GIRDERS")) {
                    RemoveDeletedTypedFeatures(category, "GIRDERS");
                }
            }
            using (new GeneratorTransactionCommitter(this, "Remove deleted decks")) {
                foreach (BuiltInCategory category in _categoryMapper.GetMappings("DECKS")) {
                    RemoveDeletedTypedFeatures(category, "DECKS");
                }
            }
            using (new GeneratorTransactionCommitter(this, "Remove deleted abutments")) {
                foreach (BuiltInCategory category in _categoryMapper.GetMappings("ABUTMENTS")) {
                    RemoveDeletedTypedFeatures(category, "ABUTMENTS");
                }
            }
            using (new GeneratorTransactionCommitter(this, "Remove deleted piers")) {
                foreach (BuiltInCategory category in _categoryMapper.GetMappings("PIERS")) {
                    RemoveDeletedTypedFeatures(category, "PIERS");
                }
            }
            using (new GeneratorTransactionCommitter(this, "Remove deleted foundations")) {
                foreach (BuiltInCategory category in _categoryMapper.GetMappings("PIERFOUNDATIONS")) {
                    RemoveDeletedTypedFeatures(category, "PIERFOUNDATIONS");
                }
            }
            using (new GeneratorTransactionCommitter(this, "Remove deleted segments")) {
                foreach (BuiltInCategory category in _categoryMapper.GetMappings("SEGMENTS")) {
                    RemoveDeletedTypedFeatures(category, "SEGMENTS");
                }
            }
            using (new GeneratorTransactionCommitter(this, "Remove deleted bearings")) {
                foreach (BuiltInCategory category in _categoryMapper.GetMappings("BEARINGS")) {
                    RemoveDeletedTypedFeatures(category, "BEARINGS");
                }
            }
            using (new GeneratorTransactionCommitter(this, "Remove deleted generic features")) {
                foreach (BuiltInCategory category in _categoryMapper.GetMappings("GENERIC_CITY_FEATURES")) {
                    RemoveDeletedTypedFeatures(category, "GENERIC_CITY_FEATURES");
                }
            }
            using (new GeneratorTransactionCommitter(this, "Remove deleted tunnel segments")) {
                foreach (BuiltInCategory category in _categoryMapper.GetMappings("TUNNEL_SEGMENTS")) {
                    RemoveDeletedTypedFeatures(category, "TUNNEL_SEGMENTS");
                }
            }
            using (new GeneratorTransactionCommitter(this, "Remove deleted parametric segments")) {
                foreach (BuiltInCategory category in _categoryMapper.GetMappings("PARAMETRIC_SEGMENTS")) {
                    RemoveDeletedTypedFeatures(category, "PARAMETRIC_SEGMENTS");
                }
            }
            using (new GeneratorTransactionCommitter(this, "Remove deleted cross frames")) {
                foreach (BuiltInCategory category in _categoryMapper.GetMappings("CROSSFRAMES")) {
                    RemoveDeletedTypedFeatures(category, "CROSSFRAMES");
                }
            }
            using (new GeneratorTransactionCommitter(this, "Remove deleted portals")) {
                foreach (BuiltInCategory category in _categoryMapper.GetMappings("PORTALS")) {
                    RemoveDeletedTypedFeatures(category, "PORTALS");
                }
            }
            using (new GeneratorTransactionCommitter(this, "Remove deleted family instance")) {
                RemoveDeletedFamilyInstanceFeatures();
            }
        }

        /// <summary>
        /// Decorations with parametric references get no properties here; each other decoration
        /// gets its own transaction.
        /// </summary>
        private void GenerateProperties(List<LinearDecoration> linearDecorations)
        {
            if (linearDecorations.Count != 0) {
                foreach (LinearDecoration decoration in linearDecorations) {
                    if (decoration.ParametricReferences.Count == 0) {
                        string name = GetFeatureName(decoration);
                        using (new GeneratorTransactionCommitter(this, "Generate '" + name + "' properties")) {
                            GenerateProperties(decoration);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Structures with parametric references are skipped entirely; inside other structures a
        /// component with references still gets properties when no valid family symbol can be
        /// loaded for it.
        /// </summary>
        private void GenerateProperties(List<Structure> structures)
        {
            if (structures.Count != 0) {
                foreach (Structure structure in structures) {
                    if (structure.ParametricReferences.Count == 0) {
                        foreach (Feature component in structure.Components) {
                            if (component.ParametricReferences.Count == 0 || !HasValidFamily(component)) {
                                string name = GetFeatureName(component);
                                using (new GeneratorTransactionCommitter(this, "Generate '" + name + "' properties")) {
                                    GenerateProperties(component);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void GenerateProperties(List<Feature> features)
        {
            foreach (Feature feature in features) {
                if (feature.ParametricReferences.Count == 0) {
                    using (new GeneratorTransactionCommitter(this, "Generate '" + feature.ComponentTypeName + "' properties")) {
                        GenerateProperties(feature);
                    }
                }
            }
        }

        /// <summary>
        /// When the application's shared parameter file differs from the remembered one, the cached
        /// custom definitions are dropped, and the new path is remembered if that file exists.
        /// </summary>
        private void UpdateCurrentSharedPropertiesFilePath()
        {
            if (App.CurrentSharedPropertiesFilePath != _document.Application.SharedParametersFilename) {
                App.ClearCustomPropertyDefinitions();
                if (!string.IsNullOrEmpty(_document.Application.SharedParametersFilename) && File.Exists(_document.Application.SharedParametersFilename)) {
                    App.CurrentSharedPropertiesFilePath = _document.Application.SharedParametersFilename;
                }
            }
        }

        /// <summary>
        /// Removes tunnel segments that have no object ids, extrusions, part instances or ACIS
        /// pieces, as nothing could be generated for them.
        /// </summary>
        private void FilterTunnelSegmentsWithNoGeometry(ref List<Structure> tunnels)
        {
            if (tunnels.Count == 0) {
                return;
            }
            foreach (Structure tunnel in tunnels) {
                tunnel.Components.RemoveAll(item => item.ComponentTypeName == "TUNNEL_SEGMENTS" && item.ObjIds.Count == 0 && item.Extrusions.Count == 0 && item.PartInstances.Count == 0 && item.AcisGeometries.Count == 0);
            }
        }

        /// <summary>
        /// Runs a first import: rejects a run already recorded as the last import and files of too
        /// old a version, reads all feature lists, generates them inside one transaction group with
        /// the fail processor logging, shows the log, and stores link, version, structure ids,
        /// import ids and the mapping tables in the project. The SAT folder is deleted at the end.
        /// </summary>
        internal void Import(string imxFileName)
        {
            UpdateCurrentSharedPropertiesFilePath();
            _rfaUnZipLocation = "";
            string lastImportId = App.GetImportParameter(_document, App.LastImportId);
            // The same update or create id as the last recorded import means this data was already
            // applied, so nothing is done.
            if ((_updateReq.UpdateInfo != null && lastImportId == _updateReq.UpdateInfo.Updateid) || (_updateReq.CreateInfo != null && lastImportId == _updateReq.CreateInfo.Updateid)) {
                App.ShowMessageDialog(Properties.Resources.FailedToImportIMXTitle, Properties.Resources.FailedToImportAlreadyDoneMessage, TaskDialogCommonButtons.None);
                return;
            }
            _importVersion = REVIT_PLUGIN_INTERNAL_VERSION;
            using (m_progress = new IWProgressBar()) {
                Process process = Process.GetCurrentProcess();
                m_progress.Show(new RevitMainWindowHandle(process.MainWindowHandle));
                FireProgressUpdate(Properties.Resources.ProgressLoading);
                _reader = new IMXReader(imxFileName);
                CultureInfo culture = CultureInfo.CreateSpecificCulture("en-US");
                NumberStyles style = NumberStyles.Number;
                // The version must parse with en-US rules and exceed IMX_MAX_VERSION_NOT_ALLOWED:
                // "2.15" is rejected and "2.16" accepted.
                if (!double.TryParse(_reader.ImxVersion(), style, culture, out _imxVersion) || _imxVersion <= IMX_MAX_VERSION_NOT_ALLOWED) {
                    _reader = null;
                    App.ShowMessageDialog(Properties.Resources.FailedToImportIMXTitle, Properties.Resources.FailedToImportIMXMessage, TaskDialogCommonButtons.None);
                    return;
                }

                List<Structure> bridges;
                List<Structure> tunnels;
                List<Road> roads;
                List<Feature> genericObjects;
                List<LinearDecoration> decorations;
                // Any reader exception aborts the run with the generic import failure message
                // before anything is generated.
                try {
                    bridges = _reader.ReadBridges();
                    tunnels = _reader.ReadTunnels();
                    FilterTunnelSegmentsWithNoGeometry(ref tunnels);
                    roads = _reader.ReadRoads();
                    genericObjects = _reader.ReadGenericObjects();
                    decorations = _reader.ReadLinearDecorations();
                } catch {
                    _reader = null;
                    App.ShowMessageDialog(Properties.Resources.FailedToImportIMXTitle, Properties.Resources.FailedToImportIMXMessage, TaskDialogCommonButtons.None);
                    return;
                }

                using (new TransactionGroupCommitter(this, _isUpdate ? Properties.Resources.TrUpdateFeatures : Properties.Resources.TrImportFeatures)) {
                    string logFileName = Path.Combine(Directory.GetParent(imxFileName).FullName, Path.GetFileNameWithoutExtension(imxFileName) + "-log.json");
                    // The log file sits beside the IMX file as its base name plus "-log.json"; the
                    // returned reactor becomes the callback for messages and failures.
                    SetCallback(FailProcessor.Instance().RegisterFailProcessor(logFileName));
                    string imxFolder = Directory.GetParent(imxFileName).FullName + "\\";
                    var searchPath = new List<string>();
                    // The empty entry lets family names that are already full paths resolve,
                    // followed by the working directory and the IMX folder; the temporary family
                    // folder is appended last.
                    searchPath.Add("");
                    searchPath.Add(Directory.GetCurrentDirectory() + "\\");
                    searchPath.Add(imxFolder);
                    SetFamilySearchPath(searchPath);
                    GenerateFeatures(bridges, tunnels, roads, genericObjects, decorations);
                    ShowUnsupportedFamily(logFileName);
                    try {
                        string linkPath = "";
                        // A linked file stores its link path; otherwise the local file path is
                        // stored.
                        bool isLinked = DesktopConnectorHelper.GetIMXLinkPathForStorage(imxFileName, ref linkPath);
                        if (!isLinked) {
                            linkPath = imxFileName;
                        }
                        UpdateHandlerInfo.CreateAndSetSystemProperty(_document, App.LinkValueName, linkPath);
                        UpdateHandlerInfo.CreateAndSetSystemProperty(_document, App.ImportVersion, _importVersion.ToString());
                        UpdateHandlerInfo.CreateAndSetSystemProperty(_document, App.StructureIds, string.Join(",", _structureIds));
                        if (_updateReq.CreateInfo != null) {
                            UpdateHandlerInfo.CreateAndSetSystemProperty(_document, App.OriginalImportId, _updateReq.CreateInfo.Updateid);
                        }
                        // LastImportId takes the create id when there is no update info or the
                        // version is 0.0, and the update id when both infos exist.
                        if (_updateReq.Version == 0.0 || _updateReq.UpdateInfo == null) {
                            if (_updateReq.CreateInfo != null) {
                                UpdateHandlerInfo.CreateAndSetSystemProperty(_document, App.LastImportId, _updateReq.CreateInfo.Updateid);
                            }
                        } else if (_updateReq.UpdateInfo != null && _updateReq.CreateInfo != null) {
                            UpdateHandlerInfo.CreateAndSetSystemProperty(_document, App.LastImportId, _updateReq.UpdateInfo.Updateid);
                        }
                        if (isLinked) {
                            DesktopConnectorHelper.CloseIMXFiles(imxFileName);
                        }
                        var settings = new Newtonsoft.Json.JsonSerializerSettings();
                        settings.Formatting = Newtonsoft.Json.Formatting.Indented;
                        settings.TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto;
                        UpdateHandlerInfo.CreateAndSetSystemProperty(_document, App.PropertyMapping, Newtonsoft.Json.JsonConvert.SerializeObject(_handler.PropertyMappingContent, settings));
                        UpdateHandlerInfo.CreateAndSetSystemProperty(_document, App.GroupsMapping, Newtonsoft.Json.JsonConvert.SerializeObject(_handler.CategoryOverrideGroups, settings));
                        UpdateHandlerInfo.CreateAndSetSystemProperty(_document, App.CategoryMapping, Newtonsoft.Json.JsonConvert.SerializeObject(_categoryMapper.CategoryKeyValues(), settings));
                        // The SAT folder is deleted only if every property write before it
                        // succeeded, since an exception jumps to the error dialog.
                        Directory.Delete(_satTempDirectory, true);
                        App.SaveCustomPropertyDefinitions();
                    } catch (Exception ex) {
                        App.ShowMessageDialog(Properties.Resources.FailedToImportIMXTitle, ex.ToString(), TaskDialogCommonButtons.None);
                    }
                    FailProcessor.Instance().UnregisterFailProcessor(true);
                }
            }
            _reader = null;
        }

        /// <summary>
        /// Applies a newer IMX file to a document imported earlier. It reads the stored import
        /// version, asks before applying when the structure ids do not match, reads the file,
        /// registers every id the new data produces, deletes elements no longer present,
        /// regenerates, and stores the run's properties, removing shared parameter bindings the
        /// handler reports as unused. Returns false when the user declines or the file cannot be
        /// read.
        /// </summary>
        public bool ApplyUpdate(string imxFileName)
        {
            UpdateCurrentSharedPropertiesFilePath();
            _rfaUnZipLocation = "";
            // Reset first and then read from the document, so property keys follow the naming the
            // original import used.
            _importVersion = 0;
            using (m_progress = new IWProgressBar()) {
                Process process = Process.GetCurrentProcess();
                m_progress.Show(new RevitMainWindowHandle(process.MainWindowHandle));
                FireProgressUpdate(Properties.Resources.ProgressLoading);
                _updateDetails.Clear();
                _isUpdate = true;
                try {
                    Element info = _document.ProjectInformation;
                    if (info != null) {
                        _importVersion = App.GetFileImportVersion(_document);
                        Parameter structureIdsParameter = info.LookupParameter(App.StructureIds);
                        // The question appears only when the project has stored structure ids and
                        // App reports them incompatible; any answer other than Yes cancels the
                        // update.
                        if (structureIdsParameter != null && structureIdsParameter.HasValue && !App.GetFileImportCompatible(_document, _structureIds)
                            && App.ShowMessageDialog(Properties.Resources.WarningWrongFileTitle, Properties.Resources.WarningWrongFile, TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No) != TaskDialogResult.Yes) {
                            return false;
                        }
                    }
                } catch (Exception ex) {
                    App.ShowMessageDialog(Properties.Resources.FailedToImportIMXTitle, ex.ToString(), TaskDialogCommonButtons.None);
                    return false;
                }

                _reader = new IMXReader(imxFileName);
                CultureInfo culture = CultureInfo.CreateSpecificCulture("en-US");
                NumberStyles style = NumberStyles.Number;
                if (!double.TryParse(_reader.ImxVersion(), style, culture, out _imxVersion) || _imxVersion <= IMX_MAX_VERSION_NOT_ALLOWED) {
                    _reader = null;
                    App.ShowMessageDialog(Properties.Resources.FailedToApplyUpdateTitle, Properties.Resources.FailedToApplyUpdateMessage, TaskDialogCommonButtons.None);
                    return false;
                }

                List<Structure> bridges;
                List<Structure> tunnels;
                List<Road> roads;
                List<Feature> genericObjects;
                List<LinearDecoration> decorations;
                try {
                    bridges = _reader.ReadBridges();
                    tunnels = _reader.ReadTunnels();
                    FilterTunnelSegmentsWithNoGeometry(ref tunnels);
                    roads = _reader.ReadRoads();
                    genericObjects = _reader.ReadGenericObjects();
                    decorations = _reader.ReadLinearDecorations();
                } catch {
                    _reader = null;
                    App.ShowMessageDialog(Properties.Resources.FailedToImportIMXTitle, Properties.Resources.FailedToImportIMXMessage, TaskDialogCommonButtons.None);
                    return false;
                }

                using (new TransactionGroupCommitter(this, _isUpdate ? Properties.Resources.TrUpdateFeatures : Properties.Resources.TrImportFeatures)) {
                    string logFileName = Path.Combine(Directory.GetParent(imxFileName).FullName, Path.GetFileNameWithoutExtension(imxFileName) + "-log.json");
                    SetCallback(FailProcessor.Instance().RegisterFailProcessor(logFileName));
                    GenerateProperties(bridges);
                    GenerateProperties(tunnels);
                    GenerateProperties(genericObjects);
                    GenerateProperties(decorations);
                    foreach (Structure bridge in bridges) {
                        foreach (Feature component in bridge.Components) {
                            CollectUpdateElementDetails(component);
                        }
                    }
                    foreach (Structure tunnel in tunnels) {
                        foreach (Feature component in tunnel.Components) {
                            CollectUpdateElementDetails(component);
                        }
                    }
                    foreach (Feature road in roads) {
                        // Roads register one generic-model id per mesh, guid plus mesh key,
                        // extended by the index of the first ACIS piece whose guid equals the mesh
                        // name.
                        foreach (Mesh mesh in _reader.ReadOptimizedMeshes(road.ObjIds, true)) {
                            string id = road.Guid + "_" + mesh.Key;
                            foreach (AcisGeometry acisGeometry in road.AcisGeometries) {
                                if (mesh.Name == acisGeometry.Guid) {
                                    id = id + "_" + acisGeometry.Index.ToString();
                                    break;
                                }
                            }
                            AddUpdateElementInfo(BuiltInCategory.OST_GenericModel, road.ComponentTypeName, id, FeatureInstanceType.Inventor, "", "");
                        }
                    }
                    if (genericObjects.Count != 0) {
                        foreach (Feature genericObject in genericObjects) {
                            CollectUpdateElementDetails(genericObject);
                        }
                    }
                    if (decorations.Count != 0) {
                        foreach (Feature decoration in decorations) {
                            CollectUpdateElementDetails(decoration);
                        }
                    }
                    // Deletion runs before generation so FindOrCreateElementToUpdate cannot pick a
                    // removed element and kept family instances are already recorded for reuse.
                    RemoveDeletedFeatures();
                    GenerateFeatures(bridges, tunnels, roads, genericObjects, decorations);
                    // After generation the generator leaves update mode and forgets the expected
                    // ids, so later calls on it create elements instead of searching.
                    _isUpdate = false;
                    _updateDetails.Clear();
                    FailProcessor.Instance().UnregisterFailProcessor(true);
                    try {
                        // The stored link is the file that was read, as after an import (the watcher
                        // is found again through it).
                        string linkPath = "";
                        bool isLinked = DesktopConnectorHelper.GetIMXLinkPathForStorage(imxFileName, ref linkPath);
                        if (!isLinked) {
                            linkPath = imxFileName;
                        }
                        UpdateHandlerInfo.CreateAndSetSystemProperty(_document, App.LinkValueName, linkPath);
                        UpdateHandlerInfo.CreateAndSetSystemProperty(_document, App.ImportVersion, _importVersion.ToString());
                        UpdateHandlerInfo.CreateAndSetSystemProperty(_document, App.StructureIds, string.Join(",", _structureIds));
                        // LastImportId is the update id, or empty when the status has no update
                        // info.
                        if (_updateReq.UpdateInfo != null) {
                            UpdateHandlerInfo.CreateAndSetSystemProperty(_document, App.LastImportId, _updateReq.UpdateInfo.Updateid);
                        } else {
                            UpdateHandlerInfo.CreateAndSetSystemProperty(_document, App.LastImportId, "");
                        }
                        if (_updateReq.CreateInfo != null) {
                            UpdateHandlerInfo.CreateAndSetSystemProperty(_document, App.OriginalImportId, _updateReq.CreateInfo.Updateid);
                        }
                        var settings = new Newtonsoft.Json.JsonSerializerSettings();
                        settings.Formatting = Newtonsoft.Json.Formatting.Indented;
                        settings.TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto;
                        UpdateHandlerInfo.CreateAndSetSystemProperty(_document, App.PropertyMapping, Newtonsoft.Json.JsonConvert.SerializeObject(_handler.PropertyMappingContent, settings));
                        Element info = _document.ProjectInformation;
                        if (info != null) {
                            Parameter catMapping = info.LookupParameter(App.CategoryMapping);
                            // The category mapping is written only when the project has none, so a
                            // mapping already stored in the project is kept.
                            if (catMapping == null || !catMapping.HasValue) {
                                UpdateHandlerInfo.CreateAndSetSystemProperty(_document, App.CategoryMapping, Newtonsoft.Json.JsonConvert.SerializeObject(_categoryMapper.CategoryKeyValues(), settings));
                            }
                        }
                        if (isLinked) {
                            DesktopConnectorHelper.CloseIMXFiles(imxFileName);
                        }
                        Directory.Delete(_satTempDirectory, true);
                        HashSet<string> unusedProperties = _handler.GetUnusedProperties();
                        if (unusedProperties.Count != 0) {
                            BindingMap bindings = _document.ParameterBindings;
                            using (new GeneratorTransactionCommitter(this, Properties.Resources.RemoveUnusedProperties)) {
                                // Bindings are removed inside one transaction for every listed
                                // guid that still resolves to a shared parameter.
                                foreach (string propertyGuid in unusedProperties) {
                                    SharedParameterElement sharedParameter = SharedParameterElement.Lookup(_document, new Guid(propertyGuid));
                                    if (sharedParameter != null) {
                                        bindings.Remove(sharedParameter.GetDefinition());
                                    }
                                }
                            }
                        }
                        App.SaveCustomPropertyDefinitions();
                    } catch (Exception ex) {
                        App.ShowMessageDialog(Properties.Resources.FailedToImportIMXTitle, ex.ToString(), TaskDialogCommonButtons.None);
                    }
                }
            }
            _reader = null;
            return true;
        }

        /// <summary>
        /// Returns false when any part instance's size name has no symbol in a family file that
        /// could be found; references whose file cannot be found are skipped, and a feature without
        /// references counts as valid.
        /// </summary>
        public bool HasValidFamily(Feature feature)
        {
            foreach (ParametricReference reference in feature.ParametricReferences) {
                string familyPath = "";
                if (string.IsNullOrEmpty(reference.Path)) {
                    continue;
                }
                RefReferenceLink link = Newtonsoft.Json.JsonConvert.DeserializeObject<RefReferenceLink>(reference.Path);
                if (link == null) {
                    continue;
                }
                familyPath = FindParametricReference(link);
                if (string.IsNullOrEmpty(familyPath) || !File.Exists(familyPath)) {
                    familyPath = GetFamilySourcePath(link.OriginalPath);
                    if (!File.Exists(familyPath)) {
                        continue;
                    }
                }
                foreach (PartInstance partInstance in feature.PartInstances) {
                    var transaction = new GeneratorTransaction(this, _activeTransactionName);
                    if (_familyManager.GetFamilySymbol(familyPath, partInstance.PartSizeName, transaction) == null) {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Warns once per family file the loader could not use, naming its location inside the zip,
        /// clears that list, and then opens the log dialog when the log file holds items; errors
        /// while reading the log are ignored. _callback is used without a null check, so
        /// SetCallback must have been called first.
        /// </summary>
        public void ShowUnsupportedFamily(string logFileName)
        {
            if (_familyManager.FamilyFilesWithoutSupportedFamily.Count <= 0) {
                return;
            }
            string templatesFolder = "\\Parts\\Templates\\";
            string[] separators = new string[] { templatesFolder };
            foreach (string familyFile in _familyManager.FamilyFilesWithoutSupportedFamily) {
                string zipPath = "";
                string[] parts = familyFile.Split(separators, StringSplitOptions.None);
                if (parts.Length > 1) {
                    // The part after "\Parts\Templates\" is appended to the zip path, so a file
                    // ending in "\Parts\Templates\Beam.rfa" is reported as the zip path followed
                    // by "\Parts\Templates\Beam.rfa"; other paths report an empty location.
                    zipPath = _zipRfaFileName + templatesFolder + parts[1];
                }
                string familyName = Path.GetFileNameWithoutExtension(familyFile);
                _callback.StartLogTypePart(familyName, "");
                FireMessageGenerated(new MessageMessage(MessageMessage.MsgSeverity.msg_warn, string.Format(Properties.Resources.WarningNewerVersionImport, zipPath)));
                _callback.EndLogTypePart();
            }
            _familyManager.ClearFamilyFilesWithoutSupportedFamily();
            if (File.Exists(logFileName)) {
                try {
                    Process process = Process.GetCurrentProcess();
                    RevitUpdateLogInfo logInfo = ImportImxCommand.ReadFromFileStream<RevitUpdateLogInfo>(logFileName);
                    if (logInfo != null && logInfo.RevitUpdateLogItems != null && logInfo.RevitUpdateLogItems.Count != 0) {
                        new ShowLogForm(logInfo).ShowDialog(new RevitMainWindowHandle(process.MainWindowHandle));
                    }
                } catch {
                }
            }
        }

        /// <summary>
        /// Field and schema names of the stored entity; elements written by earlier runs are read
        /// back through these exact names.
        /// </summary>
        private static string IWGUIDPARAMETERS_STR = "IWGuidParameters";
        internal static string IW_GUID_STR = "IW_GUID";
        internal static string IW_TYPENAME_STR = "IW_TypeName";
        internal static string IW_CID_STR = "IW_CID";
        internal static string IW_FID_STR = "IW_FID";
        internal static string IW_DIMS_STR = "IW_DIMS";
        internal static string IW_STATIC_DIMS_STR = "IW_STATIC_DIMS";
        internal static string IW_SLICES_LOCATION_STR = "IW_SLICES";
        private static string REVIT_NO_ALIGNMENTSUPORT_VER = "2021.0";
        /// <summary>
        /// Files whose version is at or below this value are rejected by Import and ApplyUpdate.
        /// </summary>
        private static double IMX_MAX_VERSION_NOT_ALLOWED = 2.15;
        /// <summary>
        /// Alignments are created only for file versions above this value.
        /// </summary>
        private static double IMX_MAX_VERSION_ALIG_NOT_ALLOWED = 2.21;
        /// <summary>
        /// Stored as the project's import version; any value above zero switches property keys to
        /// labels.
        /// </summary>
        private static int REVIT_PLUGIN_INTERNAL_VERSION = 1;
        /// <summary>
        /// Compared in upper case by IsRevitSchemaEntity, so these constants must stay upper case.
        /// </summary>
        internal static string REVIT_SCHEMA_CREATE_GUID = "0E213780-EE4E-4793-BB46-971C920AE770";
        internal static string REVIT_SCHEMA_UPDATE_GUID = "39C6F259-76C1-4D0A-8606-55F30DDC212F";
        internal static string IW_LOCATION_STR_GUID = "65AB7510-3851-404C-85E2-B60B327C767C";

        /// <summary>
        /// Placement of a family instance, serialized to JSON with its entity: origin in internal
        /// feet and rotations about X, Y and Z in radians. The parameterless constructor lets the
        /// JSON deserializer create it when GetLocationDefinition reads it back.
        /// </summary>
        private class InstanceLocationDefinition
        {
            public InstanceLocationDefinition()
            {
            }

            public InstanceLocationDefinition(XYZ pos, double angleX, double angleY, double angleZ)
            {
                X = pos.X;
                Y = pos.Y;
                Z = pos.Z;
                AngleX = angleX;
                AngleY = angleY;
                AngleZ = angleZ;
            }

            public double X { get; set; }
            public double Y { get; set; }
            public double Z { get; set; }
            public double AngleX { get; set; }
            public double AngleY { get; set; }
            public double AngleZ { get; set; }
        }

        /// <summary>
        /// What an update expects for one element id: kind, family and part size names, and the
        /// existing instance chosen for reuse, which ShouldInstanceBeDeleted fills in.
        /// </summary>
        private class UpdateFeatureInstanceDetails
        {
            public UpdateFeatureInstanceDetails(FeatureInstanceType featureType, string familyName = "", string partSizeName = "")
            {
                FeatureType = featureType;
                FamilyName = familyName;
                PartSizeName = partSizeName;
            }

            public FeatureInstanceType FeatureType { get; set; }
            public string FamilyName { get; set; }
            public string PartSizeName { get; set; }
            public FamilyInstance ToBeUpdated { get; set; }
        }

        /// <summary>
        /// Commits the reactor's error transaction through the generator when disposed.
        /// </summary>
        private class ErrorCommitter : IDisposable
        {
            private Generator m_generator;

            public ErrorCommitter(Generator generator)
            {
                m_generator = generator;
            }

            void IDisposable.Dispose()
            {
                m_generator.CommitErrorTransaction();
            }
        }

        /// <summary>
        /// Starts a transaction group on construction, assimilating any group still open, and
        /// assimilates it on disposal so a whole run becomes one undo step.
        /// </summary>
        private class TransactionGroupCommitter : IDisposable
        {
            private Generator m_parent;

            public TransactionGroupCommitter(Generator parent, string name)
            {
                m_parent = parent;
                m_parent.StartGroupTransaction(name);
            }

            void IDisposable.Dispose()
            {
                m_parent.CommitGroupTransaction();
            }
        }
    }
}
