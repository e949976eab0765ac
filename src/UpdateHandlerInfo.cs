/*
 * Holds the per-document state used while updating InfraWorks-exported elements in a Revit
 * document. It reads JSON-serialized group and property mappings from project information
 * parameters, collects parameter definitions already bound to each category, and resolves or
 * creates shared parameter definitions, binding them as instance parameters. Each definition it
 * resolves is recorded by GUID in PropertyMapping and in a used set, which GetUnusedProperties
 * compares afterwards. LoadCategoryOverrideGroups and LoadPropertyMapping replace the mapping
 * objects wholesale, so they must run before GetOrCreateProperty for the saved mappings to be
 * consulted. It also finds or creates a 3D view and caches it.
 */
namespace Autodesk.IWExportToRevit
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Autodesk.Revit.ApplicationServices;
    using Autodesk.Revit.DB;
    using IWBridge;
    using IWBridge.ShapeImport;
    using Newtonsoft.Json;

    /// <summary>
    /// This class stores working info for the specific Revit document whose
    /// IWElement ids we are currently updating.
    /// </summary>
    internal class UpdateHandlerInfo
    {
        /// <summary>
        /// Appended straight to the LocalApplicationData folder path. The leading and trailing
        /// backslashes make plain string concatenation form a valid folder path.
        /// </summary>
        public static readonly string DefaultInfraWorksLocation = "\\Autodesk\\Autodesk InfraWorks\\";
        /// <summary>
        /// Appended to the folder above to give the full path of the shared parameter file that
        /// LocalOpenSharedParameterFile creates when Revit has none configured.
        /// </summary>
        public static readonly string DefaultInfraWorksFileName = "SharedParameters.txt";
        /// <summary>
        /// Read only by GetView3d. When true, a new isometric view is created even if a printable
        /// 3D view already exists.
        /// </summary>
        private readonly bool _isNewImport;
        private readonly Document _document;
        /// <summary>
        /// Used to get the default category of a component type. When the target category differs
        /// from it, definition lookups in GetOrCreateProperty use a category-suffixed type name.
        /// </summary>
        private readonly CategoryMapper _categoryMapper;
        /// <summary>
        /// One instance binding per category, built on first need and reused. Every definition
        /// bound for a category then shares the same binding object.
        /// </summary>
        private readonly Dictionary<BuiltInCategory, InstanceBinding> _instanceBindings = new Dictionary<BuiltInCategory, InstanceBinding>();
        /// <summary>
        /// Backs CategoryProperties. Keys are definition names when filled by
        /// CollectCategoryProperties and property labels when filled by GetOrCreateProperty, so
        /// both paths must agree on the key text for cache hits.
        /// </summary>
        private readonly Dictionary<BuiltInCategory, Dictionary<string, Definition>> _properties = new Dictionary<BuiltInCategory, Dictionary<string, Definition>>();

        ////
        //// All the properties defined for each revit category
        ////
        public Dictionary<BuiltInCategory, Dictionary<string, Definition>> CategoryProperties => _properties;

        ////
        //// All the override groups defined for each revit category
        //// Here, overrideGroup means the name of property group
        ////
        private DefinedCategoryOverrideGroups _overrideGroups = new DefinedCategoryOverrideGroups();

        /// <summary>
        /// Exposes whichever object is current. LoadCategoryOverrideGroups replaces it, and
        /// SearchPropertyByGuidOnGroups writes new category-to-group entries into it.
        /// </summary>
        public DefinedCategoryOverrideGroups CategoryOverrideGroups => _overrideGroups;

        ////
        //// All the property mappings defined for each revit category
        //// The first Dictionary is the mapping between Revit category and property mappings
        //// The second Dictonary is the mapping between IW property and Revit property
        ////
        private DefinedCategoryProperties _definedCategoryProperties = new DefinedCategoryProperties();

        /// <summary>
        /// Exposes whichever object is current. LoadPropertyMapping replaces it, and
        /// GetOrCreateProperty adds entries to its PropertyMapping.
        /// </summary>
        public DefinedCategoryProperties PropertyMappingContent => _definedCategoryProperties;

        /// <summary>
        /// Evaluated on every access, so after LoadPropertyMapping it returns the loaded
        /// dictionary. The inner dictionary maps a prefixed property name to a shared parameter
        /// GUID string.
        /// </summary>
        public Dictionary<BuiltInCategory, Dictionary<string, string>> PropertyMapping => _definedCategoryProperties.PropertyMapping;

        ////
        //// A record of which properties are computed by ComputeEntryEx.  We want to retain
        //// the old property values for any properties we don't compute.
        ////
        private readonly HashSet<string> _usedDefinitions = new HashSet<string>();

        /// <summary>
        /// Cached by GetView3d, so the search and any creation happen at most once while it stays
        /// set.
        /// </summary>
        private Autodesk.Revit.DB.View3D _view3D;
        /// <summary>
        /// Opened lazily by GetOrCreateProperty. It stays null, and opening is retried on the next
        /// call, if the open fails.
        /// </summary>
        private DefinitionFile _defFile;

        /// <summary>
        /// Only stores its arguments. No document access happens until the load, collect or lookup
        /// methods are called.
        /// </summary>
        public UpdateHandlerInfo(Document document, CategoryMapper categoryMapper, bool isNewImport)
        {
            _isNewImport = isNewImport;
            _document = document;
            _categoryMapper = categoryMapper;
        }

        /// <summary>
        /// Leaves the default, empty groups object in place when the project information has no
        /// such parameter or the parameter has no value.
        /// </summary>
        public void LoadCategoryOverrideGroups()
        {
            Parameter parameter = _document.ProjectInformation.LookupParameter(App.GroupsMapping);
            if (parameter != null && parameter.HasValue)
            {
                // Deserialization replaces the whole object. JSON without the mapping leaves it
                // null, so it is reset to an empty dictionary, because GetOrCreateProperty and
                // SearchPropertyByGuidOnGroups index it directly.
                _overrideGroups = JsonConvert.DeserializeObject<DefinedCategoryOverrideGroups>(parameter.AsString());
                if (_overrideGroups.OverrideGroupMapping == null)
                {
                    _overrideGroups.OverrideGroupMapping = new Dictionary<BuiltInCategory, string>();
                }
            }
        }

        /// <summary>
        /// Same pattern as LoadCategoryOverrideGroups, but for the per-category name-to-GUID
        /// mapping. Nothing changes when the parameter is absent or empty.
        /// </summary>
        public void LoadPropertyMapping()
        {
            Parameter parameter = _document.ProjectInformation.LookupParameter(App.PropertyMapping);
            if (parameter != null && parameter.HasValue)
            {
                // A null mapping is replaced with an empty one, because GetOrCreateProperty adds
                // category entries to it and GetUnusedProperties iterates it.
                _definedCategoryProperties = JsonConvert.DeserializeObject<DefinedCategoryProperties>(parameter.AsString());
                if (_definedCategoryProperties.PropertyMapping == null)
                {
                    _definedCategoryProperties.PropertyMapping = new Dictionary<BuiltInCategory, Dictionary<string, string>>();
                }
            }
        }

        /// <summary>
        /// Collects all the properties for a BuiltInCategory from the Revit document.
        /// These are added to the category properties.
        /// </summary>
        /// <param name="category">The Revit category.</param>
        public void CollectCategoryProperties(BuiltInCategory category)
        {
            // Can end up running out of memory on really large InfraWorks exports.  So here we use
            // the low-level "forward iterator" and collect up all the properties associated with
            // the given Revit category.

            var cat = Category.GetCategory(_document, category);
            // Creates the category entry on first use. Repeated calls reuse it and overwrite
            // same-named definitions through the indexer.
            if (!CategoryProperties.TryGetValue(category, out var properties))
            {
                properties = new Dictionary<string, Definition>();
                CategoryProperties[category] = properties;
            }

            // Walks every definition-to-binding pair in the document. Only definitions whose
            // binding includes this category are kept.
            DefinitionBindingMapIterator iter = _document.ParameterBindings.ForwardIterator();
            // Positions the iterator before the first pair; MoveNext must succeed before Current
            // or Key are read.
            iter.Reset();
            while (iter.MoveNext())
            {
                // assume shared property doesn't use internal instance properties
                if ((iter.Current as ElementBinding).Categories.Contains(cat))
                {
                    // The key of each pair is its definition, stored by name. If two bound
                    // definitions share a name, the one visited last wins.
                    Definition def = iter.Key as Definition;
                    properties[def.Name] = def;
                }
            }
        }

        /// <summary>
        /// Resolves a definition in two steps. First it tries the saved GUID mapping for the
        /// category and name. If that fails, it falls back to the category cache by label, or by
        /// the ParentGuid resource when the name is IW_PARENT_KEY. It returns null when neither
        /// step matches.
        /// </summary>
        public Definition GetPropertyDef(BuiltInCategory category, string name, string label)
        {
            if (PropertyMapping.TryGetValue(category, out var guidMapping) && guidMapping.TryGetValue(name, out var parameterGuid))
            {
                // A mapped GUID with no shared parameter element in this document falls through to
                // the label lookup instead of returning null.
                var element = SharedParameterElement.Lookup(_document, new Guid(parameterGuid));
                if (element != null)
                {
                    return element.GetDefinition();
                }
            }

            // A category that was never collected or created has no cache entry, so no definition
            // can be found.
            if (!CategoryProperties.TryGetValue(category, out var properties))
            {
                return null;
            }

            // IW_PARENT_KEY is looked up under the ParentGuid resource text, matching the label
            // that GetOrCreateProperty substitutes when it caches that property.
            return properties.TryGetValue(name == "IW_PARENT_KEY" ? Properties.Resources.ParentGuid : label, out Definition result)
                ? result
                : null;
        }

        /// <summary>
        /// This function is to create element id property, user will can't change it.
        /// </summary>
        /// <param name="document">Document that this element located.</param>
        /// <param name="name">Property name.</param>
        /// <param name="value">Property value.</param>
        public static void CreateAndSetSystemProperty(Document document, string name, string value)
        {
            // Writes a text value onto the project information element. It creates and binds a
            // hidden shared parameter first if the element has no parameter with that name.
            Element element = document.ProjectInformation;
            if (element == null)
            {
                return;
            }

            // Two cases:
            // 1. if already has the same name parameter, use it directly
            // 2. if doesn't have the same name parameter, will create this parameter and set value
            Parameter parameter = element.LookupParameter(name);
            // When the parameter already exists, only its value is set, in a transaction of its
            // own. The shared parameter file is never touched on this path.
            if (parameter != null)
            {
                using (Transaction transaction = new Transaction(document, string.Format(Properties.Resources.SetValueString, name)))
                {
                    transaction.Start();
                    parameter.Set(value);
                    transaction.Commit();
                }

                return;
            }

            Autodesk.Revit.ApplicationServices.Application app = document.Application;
            // Without a shared parameter file no definition can be created, so the method returns
            // silently and the value is not set.
            DefinitionFile sharedParameterFile = LocalOpenSharedParameterFile(app);
            if (sharedParameterFile == null)
            {
                return;
            }

            BuiltInCategory bic = BuiltInCategory.OST_ProjectInformation;
            // The group name is the resource prefix plus the enum member name, e.g. the prefix
            // followed by OST_ProjectInformation. This is the same scheme GetOrCreateProperty uses
            // for its default groups.
            string groupName = Properties.Resources.AttributesString + bic.ToString();
            DefinitionGroup myGroup = sharedParameterFile.Groups[groupName];
            if (myGroup == null)
            {
                myGroup = sharedParameterFile.Groups.Create(groupName);
            }

            // Creating the definition, binding it and setting the value share one transaction, so
            // a failure before Commit leaves none of them applied.
            using (Transaction ts = new Transaction(document, string.Format(Properties.Resources.SetValueString, name)))
            {
                ts.Start();
                Definition myDefinition = myGroup.Definitions[name];
                if (myDefinition == null)
                {
                    // A text definition that users cannot edit, not shown in the UI, and hidden
                    // when empty. It is created only if the group does not already hold one with
                    // this name.
                    ExternalDefinitionCreationOptions excOption = new ExternalDefinitionCreationOptions(name, SpecTypeId.String.Text);
                    excOption.UserModifiable = false;
                    excOption.Visible = false;
                    excOption.HideWhenNoValue = true;
                    myDefinition = myGroup.Definitions.Create(excOption);
                }

                CategorySet myCategory = app.Create.NewCategorySet();
                // The binding covers only the project information category, so the parameter
                // appears on that single element.
                myCategory.Insert(document.Settings.Categories[bic]);
                InstanceBinding instBinding = app.Create.NewInstanceBinding(myCategory);
                document.ParameterBindings.Insert(myDefinition, instBinding);

                // Looked up again because the parameter exists on the element only after the
                // binding insert. If the lookup still fails, the value is skipped but the binding
                // is committed.
                parameter = element.LookupParameter(name);
                if (parameter != null)
                {
                    parameter.Set(value);
                }

                ts.Commit();
            }
        }

        /// <summary>
        /// Returns the application's open shared parameter file, creating an empty one first when
        /// no file name is configured. It returns null when opening fails.
        /// </summary>
        private static DefinitionFile LocalOpenSharedParameterFile(Autodesk.Revit.ApplicationServices.Application app)
        {
            if (string.IsNullOrEmpty(app.SharedParametersFilename))
            {
                try
                {
                    // Builds the folder from LocalApplicationData plus DefaultInfraWorksLocation
                    // and creates it if missing. Any failure in this block is swallowed, and the
                    // open below then uses whatever file name the application has.
                    var folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + DefaultInfraWorksLocation;
                    Directory.CreateDirectory(folderPath);
                    var path = folderPath + DefaultInfraWorksFileName;
                    // Writing empty text creates or truncates the file. This only runs when no
                    // shared parameter file name was set, so a configured file is never
                    // overwritten here.
                    File.WriteAllText(path, string.Empty);
                    app.SharedParametersFilename = path;
                    // After the application is pointed at the new file, App's custom property
                    // definitions are cleared and its current shared-properties path is set to the
                    // same file.
                    App.ClearCustomPropertyDefinitions();
                    App.CurrentSharedPropertiesFilePath = path;
                }
                catch
                {
                }
            }

            // Exceptions from opening are swallowed and turned into a null result. Every caller
            // treats null as "cannot create definitions".
            try
            {
                return app.OpenSharedParameterFile();
            }
            catch
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// Convenience overload; it forwards an empty part instance id to the full
        /// GetOrCreateProperty.
        /// </summary>
        public Definition GetOrCreateProperty(
            string componentTypeName,
            BuiltInCategory category,
            PropertyNaming propertyNaming,
            string prefix,
            IWPropertyType propertyType,
            Dictionary<string, PropertyNaming> parametersType)
        {
            return GetOrCreateProperty(componentTypeName, category, propertyNaming, prefix, propertyType, parametersType, "");
        }

        /// <summary>
        /// Loop a property by its guid
        /// </summary>
        /// <param name="myGroup"></param>
        /// <param name="propGuid"></param>
        /// <returns></returns>
        private Definition SearchPropertyByGuid(DefinitionGroup myGroup, string propGuid)
        {
            // Linear scan of a single group. Definitions that are not external are skipped.
            // Matching compares GUID.ToString(), the lowercase hyphenated form, with the given
            // string, so braces or uppercase text never match, and null or empty input returns
            // null.
            var defIter = myGroup.Definitions.GetEnumerator();
            while (defIter.MoveNext())
            {
                if (defIter.Current is ExternalDefinition myDefinition)
                {
                    if (myDefinition.GUID.ToString() == propGuid)
                    {
                        return myDefinition;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Loop all groups to find property by its guid
        /// </summary>
        /// <param name="groups"></param>
        /// <param name="category"></param>
        /// <param name="propGuid"></param>
        /// <returns></returns>
        private Definition SearchPropertyByGuidOnGroups(DefinitionGroups groups, string propGuid, BuiltInCategory category)
        {
            // Scans every group with the same GUID text match. On a hit, the group's name becomes
            // the category's override group, so later new properties of that category are created
            // in that group.
            var propGroupIter = groups.GetEnumerator();
            while (propGroupIter.MoveNext())
            {
                var defIter = propGroupIter.Current.Definitions.GetEnumerator();
                while (defIter.MoveNext())
                {
                    if (defIter.Current is ExternalDefinition myDefinition)
                    {
                        if (myDefinition.GUID.ToString() == propGuid)
                        {
                            _overrideGroups.OverrideGroupMapping[category] = propGroupIter.Current.Name;
                            return myDefinition;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Create "Revit Shared Properties" if necessary, and return the property
        /// in the given category with the given name.
        /// </summary>
        public Definition GetOrCreateProperty(
            string componentTypeName,
            BuiltInCategory category,
            PropertyNaming propertyNaming,
            string prefix,
            IWPropertyType propertyType,
            Dictionary<string, PropertyNaming> parametersType,
            string partInstId)
        {
            // Drives the Revit data type chosen below. It may be overridden to Stationing by the
            // parameter metadata.
            var propertyDataType = propertyNaming.Type; // type used to calculate Revit data type: single, double, integer, string
            // The prefixed name is the key in the category's GUID mapping, e.g. prefix "Pier_"
            // with name "Height" gives "Pier_Height".
            var propertyName = prefix + propertyNaming.Name;

            // Adds the category's inner dictionary to the live PropertyMapping, so entries written
            // below become visible through PropertyMappingContent and GetUnusedProperties.
            if (!PropertyMapping.TryGetValue(category, out var customMapping))
            {
                customMapping = new Dictionary<string, string>();
                PropertyMapping.Add(category, customMapping);
            }

            // Find the predefined properties
            if (customMapping.TryGetValue(propertyName, out var parameterGuid))
            {
                // Fast path: a mapped GUID that still resolves in the document returns its
                // definition at once and is marked used, with no binding work. If the GUID no
                // longer resolves, full resolution continues below.
                var element = SharedParameterElement.Lookup(_document, new Guid(parameterGuid));
                if (element != null)
                {
                    _usedDefinitions.Add(parameterGuid);
                    return element.GetDefinition();
                }
            }

            // Find or create the predefined or customized properties, cache it
            var propertyLabel = string.IsNullOrEmpty(propertyNaming.Label) ? propertyNaming.Name : propertyNaming.Label;
            // The property type is used only to pick the parameter group when binding, and may be
            // forced to Identity just below.
            var pType = propertyType;
            // The parent key property is renamed to the ParentGuid resource text and bound under
            // Identity Data. GetPropertyDef applies the same rename when looking it up.
            if (propertyLabel == "IW_PARENT_KEY")
            {
                propertyLabel = Properties.Resources.ParentGuid;
                pType = IWPropertyType.Identity;
            }

            // The file is opened once and reused by later calls.
            if (_defFile == null)
            {
                _defFile = LocalOpenSharedParameterFile(_document.Application);
            }

            if (_defFile == null)
            {
                return null;
            }

            // The label is the description unless the parameter metadata supplies a non-empty
            // tooltip.
            var description = propertyLabel;

            // The metadata is keyed by the unprefixed name, unlike the GUID mapping, which uses
            // the prefixed name.
            if (parametersType != null)
            {
                PropertyNaming parameterNaming = null;
                if (parametersType.TryGetValue(propertyNaming.Name, out parameterNaming) && parameterNaming != null)
                {
                    if (!string.IsNullOrEmpty(parameterNaming.Tooltip))
                    {
                        description = parameterNaming.Tooltip;
                    }

                    // The station flag wins over the naming type, mapping the data type to
                    // Stationing in the switch below.
                    if (parameterNaming.IsStation)
                    {
                        propertyDataType = IWParameterType.Stationing;
                    }
                }
            }

            // Ensures the per-category definition cache exists. It is keyed by label, not by the
            // prefixed name.
            if (!CategoryProperties.TryGetValue(category, out var properties))
            {
                properties = new Dictionary<string, Definition>();
                CategoryProperties.Add(category, properties);
            }

            // A cache hit skips group lookup, creation and binding, and only records the GUID
            // mapping in the else branch further down.
            if (!properties.TryGetValue(propertyLabel, out var myDefinition))
            {
                // first find a predefined group defined by original iwe or being defined by user
                if (!_overrideGroups.OverrideGroupMapping.TryGetValue(category, out var groupName))
                {
                    // Default group name: resource prefix plus the category enum name, e.g. the
                    // prefix followed by OST_Walls.
                    groupName = Properties.Resources.AttributesString + category.ToString();
                }

                DefinitionGroup myGroup = _defFile.Groups[groupName];
                if (myGroup == null)
                {
                    // If creating the group throws, a second attempt uses a unique GUID-suffixed
                    // name. If both fail, the group stays null and the method returns null.
                    try
                    {
                        myGroup = _defFile.Groups.Create(groupName);
                    }
                    catch
                    {
                        try
                        {
                            groupName = Properties.Resources.AttributesString + Guid.NewGuid();
                            myGroup = _defFile.Groups.Create(groupName);
                        }
                        catch
                        {
                        }
                    }
                }

                if (myGroup == null)       //// If local InfraWorks Group Definition couldn't be obtained, return the function.
                {
                    return null;
                }

                // Unit is a new concept for Revit, HostID has a ForgeTypeId
                var propertyDataTypeID = SpecTypeId.String.Text;

                // This code should never run, but if by some reason it does, then String would be the default type
                switch (propertyDataType)
                {
                    case IWParameterType.Angle:
                        propertyDataTypeID = SpecTypeId.Angle;
                        break;
                    case IWParameterType.Area:
                        propertyDataTypeID = SpecTypeId.Area;
                        break;
                    case IWParameterType.Bool:
                        propertyDataTypeID = SpecTypeId.Boolean.YesNo;
                        break;
                    case IWParameterType.Int:
                        propertyDataTypeID = SpecTypeId.Int.Integer;
                        break;
                    case IWParameterType.Length:
                        propertyDataTypeID = SpecTypeId.Length;
                        break;
                    case IWParameterType.Moment:
                        propertyDataTypeID = SpecTypeId.Moment;
                        break;
                    // Unitless numbers map to Number. Any type not listed falls through to text.
                    case IWParameterType.None:
                        propertyDataTypeID = SpecTypeId.Number;
                        break;
                    case IWParameterType.Speed:
                        propertyDataTypeID = SpecTypeId.Speed;
                        break;
                    case IWParameterType.Stress:
                        propertyDataTypeID = SpecTypeId.Stress;
                        break;
                    case IWParameterType.Temperature:
                        propertyDataTypeID = SpecTypeId.HvacTemperature;
                        break;
                    case IWParameterType.Volume:
                        propertyDataTypeID = SpecTypeId.Volume;
                        break;
                    case IWParameterType.Weight:
                        propertyDataTypeID = SpecTypeId.Mass;
                        break;
                    // Reached either from the naming type or from the station flag set earlier.
                    case IWParameterType.Stationing:
                        propertyDataTypeID = SpecTypeId.Stationing;
                        break;
                    default:
                        propertyDataTypeID = SpecTypeId.String.Text;
                        break;
                }

                string typeName = componentTypeName;
                BuiltInCategory defaultBIC = _categoryMapper.GetDefaultMapping(componentTypeName);
                // Enum names are compared upper-cased. Example: a component whose default category
                // differs from OST_StructuralColumns, when placed in that category, looks up its
                // definition GUID under componentTypeName plus "_OST_STRUCTURALCOLUMNS".
                if (defaultBIC.ToString().ToUpper() != category.ToString().ToUpper())  // if BIC is overrided, defautl definition has to be extended to avoid type conflicting
                {
                    typeName = componentTypeName + "_" + category.ToString().ToUpper();
                }

                // Supplies the GUID string to search for and create with. The useCurrent flag
                // selects whether a GUID search happens at all.
                string originalDefGuid = App.GetApplicationPropertyDefinitionGuid(typeName, propertyName, partInstId, out bool useCurrent);

                if (!useCurrent)
                {
                    // Search order: this group by GUID, then this group by label, then all groups
                    // by GUID. The last search may also redirect the category's override group.
                    myDefinition = SearchPropertyByGuid(myGroup, originalDefGuid);
                    if (myDefinition == null)
                    {
                        myDefinition = myGroup.Definitions[propertyLabel];
                    }

                    if (myDefinition == null)
                    {
                        myDefinition = SearchPropertyByGuidOnGroups(_defFile.Groups, originalDefGuid, category);
                    }
                }
                else
                {
                    // With useCurrent set, only a label lookup in the target group is made.
                    myDefinition = myGroup.Definitions[propertyLabel];
                }

                // A new definition uses the supplied GUID when one is given, otherwise a fresh
                // one, so the same property keeps a stable GUID across exports when the GUID is
                // known.
                if (myDefinition == null)
                {
                    // won't find the property in any group with guid defined in iwe
                    // will create new property
                    ExternalDefinitionCreationOptions excOption = new ExternalDefinitionCreationOptions(propertyLabel, propertyDataTypeID)
                    {
                        Description = description,
                        GUID = string.IsNullOrEmpty(originalDefGuid) ? Guid.NewGuid() : Guid.Parse(originalDefGuid),
                        UserModifiable = false,
                        Visible = true,
                        HideWhenNoValue = true,
                    };
                    try
                    {
                        // If creation throws, the label is read again from the group. Errors there
                        // are swallowed and leave the definition null.
                        myDefinition = myGroup.Definitions.Create(excOption);
                    }
                    catch
                    {
                        try
                        {
                            // get it again in case there is
                            myDefinition = myGroup.Definitions[propertyLabel];
                        }
                        catch
                        {
                        }
                    }
                }

                // Nothing is cached when no definition was obtained, so the next call for this
                // label tries again.
                if (myDefinition == null)
                {
                    return null;
                }

                // Cached before binding, so later calls for this label take the cache path even if
                // binding is skipped below.
                properties[propertyLabel] = myDefinition;

                // first find and create a category set
                if (!_instanceBindings.TryGetValue(category, out var instBinding))
                {
                    // Runs once per category. The binding holds only that category.
                    var myCategory = _document.Application.Create.NewCategorySet();
                    var cat = Category.GetCategory(_document, category);
                    myCategory.Insert(cat);
                    instBinding = _document.Application.Create.NewInstanceBinding(myCategory);

                    _instanceBindings[category] = instBinding;
                }

                // Definitions without a GUID, which are not external, are cached but not mapped or
                // bound.
                var extDefinition = myDefinition as ExternalDefinition;
                var defGuid = extDefinition != null ? extDefinition.GUID.ToString() : "";

                // even if the definition was found, i'd rather be sure to know
                // if even exists in the active document;
                // i agree that it is strange to really have no property in loaded groups
                // but present in unloaded groups, but do not see a reason not to consider
                // this condition
                if (!string.IsNullOrEmpty(defGuid))
                {
                    // Marks the GUID used and stores the mapping, so the next call for this
                    // prefixed name takes the fast path at the top.
                    _usedDefinitions.Add(defGuid);
                    customMapping[propertyName] = defGuid;

                    // then the definition
                    BindingMap map = _document.ParameterBindings;
                    // This modifies the document, and unlike CreateAndSetSystemProperty this
                    // method starts no transaction, so the caller must already have one open.
                    // Dimension properties bind under Geometry, identity ones under Identity Data,
                    // and all others under General.
                    if (pType == IWPropertyType.Dimension)
                    {
                        map.Insert(myDefinition, instBinding, GroupTypeId.Geometry);
                    }
                    else if (pType == IWPropertyType.Identity)
                    {
                        map.Insert(myDefinition, instBinding, GroupTypeId.IdentityData);
                    }
                    else
                    {
                        map.Insert(myDefinition, instBinding, GroupTypeId.General);
                    }
                }
            }
            else
            {
                // Cached definitions from CollectCategoryProperties are internal. A GUID is
                // recorded only when the definition's element is a shared parameter and the name
                // is not yet mapped.
                if (myDefinition is InternalDefinition internalDefinition)
                {
                    if (!customMapping.ContainsKey(propertyName))
                    {
                        var element = _document.GetElement(internalDefinition.Id) as SharedParameterElement;
                        if (element != null)
                        {
                            var guid = element.GuidValue.ToString();
                            _usedDefinitions.Add(guid);
                            customMapping[propertyName] = guid;
                        }
                    }
                }
                else
                {
                    // An external cached definition is mapped by GUID but, unlike the internal
                    // case, not marked used here.
                    var extDefinition = myDefinition as ExternalDefinition;
                    if (extDefinition != null && !customMapping.ContainsKey(propertyName))
                    {
                        customMapping[propertyName] = extDefinition.GUID.ToString();
                    }
                }
            }

            return myDefinition;
        }

        /// <summary>
        /// Returns the mapped GUIDs that were never marked used during this instance's lifetime. A
        /// GUID mapped under several names or categories appears once, because the result is a set.
        /// </summary>
        public HashSet<string> GetUnusedProperties()
        {
            HashSet<string> unused = new HashSet<string>();
            foreach (var byCategory in PropertyMapping)
            {
                foreach (var byPropertyName in byCategory.Value)
                {
                    if (!_usedDefinitions.Contains(byPropertyName.Value))
                    {
                        unused.Add(byPropertyName.Value);
                    }
                }
            }

            return unused;
        }

        public View3D GetView3d()
        {
            // Runs the search only while nothing is cached. A document-less instance always
            // returns null.
            if (_view3D == null && _document != null)
            {
                // Try to find default 3d view
                var collector = new FilteredElementCollector(_document).OfClass(typeof(View));
                // Takes the first printable 3D view in collector order.
                foreach (var obj in collector)
                {
                    if (obj is View3D view && view.CanBePrinted)
                    {
                        _view3D = view;
                        break;
                    }
                }

                // If not found, need to create a new one
                if (!_isNewImport && _view3D != null)
                {
                    return _view3D;
                }

                // Finds the first view family type of the three-dimensional family, needed to
                // create an isometric view.
                ViewFamilyType vft = null;
                collector = new FilteredElementCollector(_document).OfClass(typeof(ViewFamilyType));
                foreach (var obj in collector)
                {
                    if (obj is ViewFamilyType v && v.ViewFamily == ViewFamily.ThreeDimensional)
                    {
                        vft = v;
                        break;
                    }
                }

                // Returns null here even when a printable view was cached above for a new import.
                // A later call then returns that cached view.
                if (vft == null)
                {
                    return null;
                }

                // Starts its own transaction, so it must be called when no other transaction is
                // open on the document.
                using var trans = new Transaction(_document, Properties.Resources.CreateNew3DView);
                trans.Start();
                // The new isometric view is cached, so later calls return it without creating
                // another.
                _view3D = View3D.CreateIsometric(_document, vft.Id);
                trans.Commit();
            }

            return _view3D;
        }
    }
}
