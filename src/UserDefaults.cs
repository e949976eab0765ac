/*
 * Keeps category overrides as an ordered list of string key/value pairs, built up through Add.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace Autodesk.IWExportToRevit
{
	public class RevitCategoryOverride
	{
		public string Key { get; set; }
		public string Value { get; set; }
	}

	public class RevitCategoryOverrides
	{
		public List<RevitCategoryOverride> Mapping { get; set; } = new List<RevitCategoryOverride>();

		/// <summary>
		/// Appends without checking for an existing key, so duplicate keys stay as separate entries
		/// in insertion order.
		/// </summary>
		public void Add(string key, string value)
		{
			var pair = new RevitCategoryOverride { Key = key, Value = value };
			Mapping.Add(pair);
		}
	}
}
