/*
 * Defines the JSON shapes exchanged with the export step and the logic that loads, repairs and
 * rewrites its status file. RevitUpdateStatus holds RevitUpdate entries. FixPaths records which
 * entry is the create entry and which is the update entry, and CreateInfo and UpdateInfo read
 * those indexes. LoadStatus reads the file, runs FixPaths, then merges category key/value
 * overrides into the create entry's paired class-name and override lists. The save methods write
 * only when Version is 0, and they leave the two category lists out of the written file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IWBridge;
using IWBridge.ShapeImport;
using static Autodesk.IWExportToRevit.Properties.Resources;
using Autodesk.IWExportToRevit.Properties;
using Newtonsoft.Json;

namespace Autodesk.IWExportToRevit
{
    // Container class for revit update information.
    public class RevitUpdate
    {
        /// <summary>
        /// False marks the create entry and true an update entry; FixPaths sets the two indexes
        /// from this flag.
        /// </summary>
        public bool Update { get; set; }
        /// <summary>
        /// FixPaths turns forward slashes into backslashes on load.
        /// </summary>
        public string Path { get; set; }
        public string Notes { get; set; }
        public string Updateid { get; set; }

        // Inventor parameter name.  
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> CategoryClassNames { get; set; }

        // BuiltIn modeling category mapping.  
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> CategoryOverrides { get; set; }

        public List<string> StructureIds { get; set; }
        public List<long> StructureTypes { get; set; }
        public int DateDay { get; set; }
        public int DateMonth { get; set; }
        public int DateYear { get; set; }
        public int TimeSecond { get; set; }
        public int TimeMinute { get; set; }
        public int TimeHour { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    };

    public class RevitCategoryKeyValue
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class RevitCategoryKeyValues
    {
        public List<RevitCategoryKeyValue> Mapping { get; set; }
        /// <summary>
        /// Mapping has to be assigned first, because Add does not create the list.
        /// </summary>
        public void Add(string key, string value)
        {
            Mapping.Add(new RevitCategoryKeyValue() { Key = key, Value = value });
        }
    }

    /// <summary>
    /// Stored as a JSON string by SlicePropertyToDom and read back by SlicePropertyFromDom.
    /// </summary>
    public class SlicePropertyDefinition
    {
        public string Label { get; set; }
        public string Tooltip { get; set; }
        public IWParameterType Type { get; set; }
        public string Value { get; set; }
        public string Category { get; set; }
        
    }

    public class DefinedCategoryProperties
    {
        public DefinedCategoryProperties()
        {
            PropertyMapping = new Dictionary<BuiltInCategory, Dictionary<string, string>>();
        }

        public Dictionary<BuiltInCategory, Dictionary<string, string>> PropertyMapping { get; set; }
    }

    public class DefinedCategoryOverrideGroups
    {
        public DefinedCategoryOverrideGroups()
        {
            OverrideGroupMapping = new Dictionary<BuiltInCategory, string>();
        }

        public Dictionary<BuiltInCategory, string> OverrideGroupMapping { get; set; }
    }


    public class RevitUpdateStatus
    {
        /// <summary>
        /// With DefaultValueHandling.Populate and DefaultValue 0, a file without Version loads as
        /// 0, which is the only value at which the save and most path methods rewrite anything.
        /// </summary>
        [DefaultValue(0d)]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public double Version { get; private set;  }
        public List<RevitUpdate> Updates { get; set; }
        /// <summary>
        /// Not serialized; FixPaths and the path methods set it to the create entry's path.
        /// </summary>
        [JsonIgnore]
        public string Destination { get; set; }
        /// <summary>
        /// Not serialized; LoadStatus and InvalidateUpdatesAndSave set it, and ClearUpdatesAndSave
        /// saves back to it.
        /// </summary>
        [JsonIgnore]
        public string JsonPath { get; set; }

        /// <summary>
        /// Indexes into Updates, where -1 means none. FixPaths and ProcessUpdatesAndSave set them,
        /// and CreateInfo and UpdateInfo read them.
        /// </summary>
        private int m_createInfoIndex = -1;
        private int m_updateInfoIndex = -1;

        /// <summary>
        /// Writes ExportMappingOverride.json in the user data folder, the file
        /// LoadCategoryOverrides tries first.
        /// </summary>
        public static bool SaveCategoryOverrides(string assemblyFolder, RevitCategoryKeyValues value)
        {
            return ImportImxCommand.SaveToFileStream(Path.Combine(App.GetAutodeskUserDataFolder(), "ExportMappingOverride.json"), value);
        }

        /// <summary>
        /// Reads the mapping file beside the assembly instead when loadDefaults is true or the user
        /// override file doesn't exist.
        /// </summary>
        public static RevitCategoryKeyValues LoadCategoryOverrides(string assemblyFolder, bool loadDefaults)
        {
            string path = Path.Combine(App.GetAutodeskUserDataFolder(), "ExportMappingOverride.json");
            if (!File.Exists(path) || loadDefaults)
            {
                path = Path.Combine(assemblyFolder, "ExportMapping.json");
            }
            return ImportImxCommand.ReadFromFileStream<RevitCategoryKeyValues>(path);
        }

        /// <summary>
        /// Checks the first character that isn't a space or tab. A '{' means value is a serialized
        /// SlicePropertyDefinition. Anything else, or an empty or all-blank string, is wrapped as a
        /// plain Value. Example: "  {...}" is deserialized, while "abc" gives a definition with
        /// only Value "abc".
        /// </summary>
        public static SlicePropertyDefinition SlicePropertyFromDom(string value)
        {
            bool fromJson = false;
            foreach (char cValue in value)
            {
                if (cValue == ' ' || cValue == '\t') 
                    continue;
                else if (cValue == '{')
                    fromJson = true;
                else fromJson = false;
                // Stops at the first non-blank character, so later braces don't matter.
                break;
            }
            if (fromJson)
            {
                return JsonConvert.DeserializeObject<SlicePropertyDefinition>(value);
            }
            return new SlicePropertyDefinition() { Value = value };
        }

        /// <summary>
        /// A key found in parameterTypes takes its type, label, tooltip and category label from
        /// there. Any other key becomes a String property labelled with the key itself, with no
        /// tooltip or category.
        /// </summary>
        public static string SlicePropertyToDom(string keyName, string value, Dictionary<string, PropertyNaming> parameterTypes)
        {            
            SlicePropertyDefinition slicePropDef = new SlicePropertyDefinition();
            if (parameterTypes.TryGetValue(keyName, out PropertyNaming propName))
            {
                slicePropDef.Type = propName.Type;
                slicePropDef.Label = propName.Label;
                slicePropDef.Tooltip = propName.Tooltip;
                slicePropDef.Category = propName.CategoryLabel;
            }
            else
            { 
                slicePropDef.Type = IWParameterType.String;
                slicePropDef.Label = keyName;
            }
            slicePropDef.Value = value;

            JsonSerializerSettings settings = new JsonSerializerSettings();
            return JsonConvert.SerializeObject(slicePropDef, settings);
        }

        /// <summary>
        /// Every property written by this overload is typed UserVisibleInt and uses the key as both
        /// label and tooltip.
        /// </summary>
        public static string SlicePropertyToDom(string keyName, string value)
        {
            SlicePropertyDefinition slicePropDef = new SlicePropertyDefinition();
            slicePropDef.Type = IWParameterType.UserVisibleInt;
            slicePropDef.Label = keyName;
            slicePropDef.Tooltip = keyName;
            slicePropDef.Value = value;
            JsonSerializerSettings settings = new JsonSerializerSettings();
            return JsonConvert.SerializeObject(slicePropDef, settings);
        }

        /// <summary>
        /// Appends each override pair to the create entry's paired lists unless the same name
        /// already sits at an index whose override equals the same value. Loading twice therefore
        /// doesn't duplicate pairs, while one name can still gain several categories. Either list
        /// is created when null. Nothing happens when the request, its create entry or the
        /// overrides are null, or the mapping is empty.
        /// </summary>
        public static void ApplyCategoryOverrides(RevitUpdateStatus updateReq, RevitCategoryKeyValues revitCategoryOverrides)
        {
            if (updateReq != null && updateReq.CreateInfo != null && revitCategoryOverrides != null && revitCategoryOverrides.Mapping.Count > 0)
            {
                {
                    try
                    {
                        // Add defined categories for elements.
                        if (updateReq.CreateInfo.CategoryClassNames == null)
                        {
                            updateReq.CreateInfo.CategoryClassNames = new List<string>();
                        }
                        if (updateReq.CreateInfo.CategoryOverrides == null)
                        {
                            updateReq.CreateInfo.CategoryOverrides = new List<string>();
                        }

                        foreach (RevitCategoryKeyValue keyValuePair in revitCategoryOverrides.Mapping)
                        {
                            string revitCategoryKey = keyValuePair.Key;
                            string revitCategoryValue = keyValuePair.Value;

                            // See if we mapped it before.  
                            int classNameIndex = 0;
                            bool found = false;
                            foreach (string className in updateReq.CreateInfo.CategoryClassNames)
                            {
                                // The index bound guards against a class-name list that is longer
                                // than the override list.
                                if (revitCategoryKey == className && classNameIndex < updateReq.CreateInfo.CategoryOverrides.Count && revitCategoryValue == updateReq.CreateInfo.CategoryOverrides[classNameIndex])
                                {
                                    found = true;
                                    break;
                                }
                                classNameIndex++;
                            }

                            if (!found)
                            {
                                updateReq.CreateInfo.CategoryClassNames.Add(revitCategoryKey);
                                updateReq.CreateInfo.CategoryOverrides.Add(revitCategoryValue);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are shown in a dialog and not rethrown; pairs already appended
                        // stay.
                        App.ShowMessageDialog(Resources.FailedTitle, ex.ToString(), TaskDialogCommonButtons.None);
                    }
                }
            }
        }

        /// <summary>
        /// When reading yields null, FixPaths and JsonPath are skipped, and ApplyCategoryOverrides
        /// then does nothing.
        /// </summary>
        public static RevitUpdateStatus LoadStatus(string statusFileName, string assemblyFolder)
        {
            RevitUpdateStatus revitUpdateStatus = ImportImxCommand.ReadFromFileStream<RevitUpdateStatus>(statusFileName);
            if (revitUpdateStatus != null)
            {
                revitUpdateStatus.FixPaths();
                revitUpdateStatus.JsonPath = statusFileName;
            }

            // The overrides are read again on every load and merged into the create entry in
            // memory only.
            RevitCategoryKeyValues revitCategoryOverrides = LoadCategoryOverrides(assemblyFolder, false);

            ApplyCategoryOverrides(revitUpdateStatus, revitCategoryOverrides);
            
            return revitUpdateStatus;
        }

        /// <summary>
        /// Nulls the two category lists, whose NullValueHandling.Ignore keeps them out of the JSON,
        /// writes the file, then puts the lists back in memory.
        /// </summary>
        private void SaveActiveContent(string jsonFileName)
        {
            if (Version == 0)
            {
                List<string> oldClassNames = CreateInfo.CategoryClassNames;
                List<string> oldOverrides = CreateInfo.CategoryOverrides;

                CreateInfo.CategoryClassNames = null;
                CreateInfo.CategoryOverrides = null;

                ImportImxCommand.SaveToFileStream(jsonFileName, this);

                CreateInfo.CategoryClassNames = oldClassNames;
                CreateInfo.CategoryOverrides = oldOverrides;
            }
        }

        /// <summary>
        /// Leaves everything unchanged when the create entry's file still exists. Otherwise it
        /// points the create and update entries at the .imx beside jsonFileName, rebuilds the
        /// update paths and rewrites the file. Example: jsonFileName C:\a\s.json gives C:\a\s.imx.
        /// </summary>
        public void EnsurePathsAreUpdated(string jsonFileName)
        {
            string newImxPath = Path.ChangeExtension(jsonFileName, ".imx");
 
            // Imx is copied back as these same  names for both create and update, except the directories are
            // different.  The folder has to exist so check here to see if it does or doesn't.
            if (Version == 0)
            {

                // Returns early, without touching Destination, when there is no create entry.
                if (CreateInfo == null || File.Exists(CreateInfo.Path))
                {
                    return;
                }

                CreateInfo.Path = newImxPath;

                if (UpdateInfo != null)
                {
                    UpdateInfo.Path = newImxPath;
                }

                // The update paths are rebuilt under the new create folder.
                Destination = CreateInfo.Path;
                FixUpdatePaths();

                SaveActiveContent(jsonFileName);
            }
            else 
            { 
                foreach (RevitUpdate update in Updates)
                    update.Path = newImxPath;
            }
            // Reached on the nonzero-Version branch and after a rewrite, and CreateInfo has to be
            // non-null here.
            Destination = CreateInfo.Path;
        }

        /// <summary>
        /// The last entry with Update false becomes the create entry and the last with Update true
        /// becomes the update entry. An index stays -1 when no such entry exists. Destination takes
        /// the create entry's path.
        /// </summary>
        public void FixPaths()
        {
            int i = 0;
            foreach (RevitUpdate update in Updates)
            {
                update.Path = update.Path.Replace('/', '\\');

                if (!update.Update)
                {
                    m_createInfoIndex = i;
                    Destination = update.Path;
                }
                else
                {
                    m_updateInfoIndex = i;
                }
                i++;
            }
        }

        [JsonIgnore]
        public RevitUpdate CreateInfo
        {
            get
            {
                if (m_createInfoIndex == -1)
                {
                    return null;
                }
                return Updates[m_createInfoIndex];
            }
        }

        [JsonIgnore]
        public RevitUpdate UpdateInfo
        {
            get
            {
                if (m_updateInfoIndex == -1)
                {
                    return null;
                }
                return Updates[m_updateInfoIndex];
            }
        }

        public void FixUpdatePaths()
        {
            if (Version == 0)
            {
                foreach (RevitUpdate update in Updates)
                {
                    if (update.Update)
                    {
                        update.Path = Path.Combine(Path.GetDirectoryName(Destination), Directory.GetParent(update.Path).Name, Path.GetFileName(update.Path));
                    }
                }
            }
        }

        private void ProcessUpdatesAndSave(string path)
        {
            // Update entries are about to be removed, so their index no longer applies.
            m_updateInfoIndex = -1;

            // Keeps only the create entry, now at index 0, with its category lists cleared, and
            // then saves.
            if (m_createInfoIndex != -1)
            {
                RevitUpdate createInfo = CreateInfo;
                createInfo.CategoryClassNames = null;
                createInfo.CategoryOverrides = null;
                Updates.Clear();
                if (createInfo != null)
                {
                    Updates.Add(createInfo);
                    m_createInfoIndex = 0;
                }
                else
                {
                    m_createInfoIndex = -1;
                }
            }
            SaveActiveContent(path);
        }

        /// <summary>
        /// JsonPath moves to newPath at any Version; the list is trimmed and saved there only when
        /// Version is 0.
        /// </summary>
        public void InvalidateUpdatesAndSave(string newPath)
        {
            if (Version == 0)
            {
                ProcessUpdatesAndSave(newPath);
            }
            JsonPath = newPath;
        }

        /// <summary>
        /// Unlike the other path methods, runs at any Version and gives every entry, the create
        /// entry included, the same path.
        /// </summary>
        public void EnforceUpdatePath(string newImxPath)
        {
            // The interface doesn't allow choosing a path in the IMX so we rename it to be the path in the json
            // after all processing is complete.
            Destination = newImxPath;
            foreach (RevitUpdate update in Updates)
            {
                update.Path = newImxPath;
            }
        }

        /// <summary>
        /// At Version 0, deletes each update entry's .imx file and reports any failure without
        /// stopping. It then trims the list and saves back to JsonPath.
        /// </summary>
        public void ClearUpdatesAndSave()
        {
            if (Version == 0)
            {
                foreach (RevitUpdate update in Updates)
                {
                    if (update.Update)
                    {
                        // Manifest path is the same as the .imx file path.
                        try
                        {
                            File.Delete(Path.ChangeExtension(update.Path, "imx"));
                        }
                        catch (Exception ex)
                        {
                            App.ShowMessageDialog(Resources.FailedTitle, ex.ToString(), TaskDialogCommonButtons.None);
                        }
                    }
                }
                ProcessUpdatesAndSave(JsonPath);
            }
        }
    }
}
