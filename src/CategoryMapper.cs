/*
 * Keeps, for each import type or class name, the set of Revit built-in categories its elements may
 * use. The constructor first builds one default category per supported import type and then
 * applies the overrides read through RevitUpdateStatus.LoadCategoryOverrides. It then fills the
 * per-name sets from the paired class-name and override lists on the request's create entry. Any
 * supported import type the request left out gets a set holding just its default. Callers read,
 * flatten or export these sets, or add to them.
 */
using Autodesk.Revit.DB;
using IWBridge.ShapeImport;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Autodesk.IWExportToRevit
{
    public class CategoryMapper
    {
        /// <summary>
        /// A set per name because the request can pair one class name with several overrides.
        /// </summary>
        private Dictionary<string, HashSet<BuiltInCategory>> _categoryMappings = new Dictionary<string, HashSet<BuiltInCategory>>();
        /// <summary>
        /// Exactly one category per key; EnsureCategoryMappingsCreated reads it, so it has to be
        /// filled before any per-type set is seeded.
        /// </summary>
        private Dictionary<string, BuiltInCategory> _defaultCategoryMappings = new Dictionary<string, BuiltInCategory>();
        /// <summary>
        /// Order matters: LoadCategoryMappings indexes _defaultCategoryMappings for every supported
        /// type, and the Dictionary indexer throws KeyNotFoundException for a key that was never
        /// loaded.
        /// </summary>
        public CategoryMapper(RevitUpdateStatus updateReq)
        {
            LoadCategoryDefaults();
            LoadCategoryMappings(updateReq);
        }

        private void LoadCategoryDefaults()
        {
            // Defaults.  
            _defaultCategoryMappings.Clear();

            foreach (string importType in SupportedImportTypes.TypesAsList())
                _defaultCategoryMappings[importType] = SupportedImportTypes.TypeToDefaultCategory(importType);

            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // With false, the per-user override file is read when it exists, otherwise the mapping
            // file beside this assembly.
            RevitCategoryKeyValues keyValues = RevitUpdateStatus.LoadCategoryOverrides(assemblyFolder, false);

            foreach (RevitCategoryKeyValue mapping in keyValues.Mapping)
            {
                BuiltInCategory category;
                // A value that doesn't parse as a BuiltInCategory name is skipped, so the type
                // keeps its built-in default. A key that isn't a supported type still gets an
                // entry.
                if (Enum.TryParse<BuiltInCategory>(mapping.Value, out category))
                    _defaultCategoryMappings[mapping.Key] = category;
            }
        }

        private void EnsureCategoryMappingsCreated(string importType)
        {
            // Only a name with no set yet is seeded, so categories taken from the request replace
            // the default rather than join it.
            if (!_categoryMappings.TryGetValue(importType, out _))
            {
                _categoryMappings[importType] = new HashSet<BuiltInCategory>();
                _categoryMappings[importType].Add(_defaultCategoryMappings[importType]);
            }
        }

        private void LoadCategoryMappings(RevitUpdateStatus updateReq)
        {
            _categoryMappings.Clear();
            if (updateReq != null && updateReq.CreateInfo != null && updateReq.CreateInfo.CategoryOverrides != null && updateReq.CreateInfo.CategoryClassNames != null)
            {
                // The two lists are paired by index, and the loop stops at the shorter one.
                // Example: names ["A","A","B"] with overrides ["OST_Walls","OST_Floors"] give A
                // the set {OST_Walls, OST_Floors}, and B gets nothing here.
                for (int index = 0; index < updateReq.CreateInfo.CategoryOverrides.Count && index < updateReq.CreateInfo.CategoryClassNames.Count; index++)
                {
                    BuiltInCategory category;
                    // An override that doesn't parse is dropped, and its class name gains nothing
                    // from that pair.
                    if (Enum.TryParse<BuiltInCategory>(updateReq.CreateInfo.CategoryOverrides[index], out category))
                    {
                        string key = updateReq.CreateInfo.CategoryClassNames[index];
                        if (!_categoryMappings.TryGetValue(key, out HashSet<BuiltInCategory> mappings))
                        {
                            mappings = new HashSet<BuiltInCategory>();
                            _categoryMappings[key] = mappings;
                        }
                        mappings.Add(category);
                    }
                }
            }

            // Runs after the request entries so that those entries take precedence over the
            // defaults.
            foreach (string importType in SupportedImportTypes.TypesAsList())
                EnsureCategoryMappingsCreated(importType);
        }

        /// <summary>
        /// Emits one pair per category, so a name holding two categories appears twice and a name
        /// with an empty set doesn't appear at all.
        /// </summary>
        public RevitCategoryKeyValues CategoryKeyValues()
        {
            RevitCategoryKeyValues result = new RevitCategoryKeyValues();
            result.Mapping = new List<RevitCategoryKeyValue>();
            foreach (KeyValuePair<string, HashSet<BuiltInCategory>> categoryMapping in _categoryMappings)
            {
                foreach (BuiltInCategory category in categoryMapping.Value) 
                    result.Add(categoryMapping.Key, category.ToString());
            }
            return result;
        }

        /// <summary>
        /// The union of every set; a category mapped under several names appears once.
        /// </summary>
        public HashSet<BuiltInCategory> GetCategories()
        {
            HashSet<BuiltInCategory> results = new HashSet<BuiltInCategory>();
            foreach (KeyValuePair<string, HashSet<BuiltInCategory>> categoryMapping in _categoryMappings)
            {
                foreach (BuiltInCategory category in categoryMapping.Value)
                    results.Add(category);
            }

            return results;

        }

        /// <summary>
        /// Returns the stored set itself, so adding to the result changes this mapper. An unknown
        /// name is registered with an empty set.
        /// </summary>
        public HashSet<BuiltInCategory> GetMappings(string typeName)
        {
            if (!_categoryMappings.TryGetValue(typeName, out HashSet<BuiltInCategory> mappings))
            {
                mappings = new HashSet<BuiltInCategory>();
                _categoryMappings.Add(typeName, mappings);
            }
            return mappings;
        }

        /// <summary>
        /// Reads only the defaults and ignores categories coming from the request.
        /// </summary>
        public BuiltInCategory GetDefaultMapping(string typeName)
        {
            if (_defaultCategoryMappings.TryGetValue(typeName, out BuiltInCategory defaultCategory))
                return defaultCategory;

            // Fall back to generic models.
            return BuiltInCategory.OST_GenericModel;
        }

        /// <summary>
        /// Adding a category already in the set does nothing.
        /// </summary>
        public void AddCategoryMapping(string typeName, BuiltInCategory category)
        {
            if (!_categoryMappings.TryGetValue(typeName, out HashSet<BuiltInCategory> mappings))
            {
                mappings = new HashSet<BuiltInCategory>();
                _categoryMappings[typeName] = mappings;
            }
            mappings.Add(category);
        }
    }
}
