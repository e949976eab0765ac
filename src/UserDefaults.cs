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
		/// <summary>
		/// Mapping has no initializer, so Add throws NullReferenceException until a list is
		/// assigned here or by deserialization.
		/// </summary>
		public List<RevitCategoryOverride> Mapping { get; set; }

		/// <summary>
		/// Duplicate keys are appended, not replaced.
		/// </summary>
		public void Add(string key, string value)
		{
			var pair = new RevitCategoryOverride { Key = key, Value = value };
			Mapping.Add(pair);
		}
	}
}
