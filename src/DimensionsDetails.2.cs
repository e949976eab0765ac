using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Autodesk.IWExportToRevit
{
   public partial class DimensionsDetails : Form
   {
      public DimensionsDetails()
      {
         InitializeComponent();
      }

      /// <summary>
      /// Builds a read-only view of one shape's stored data; each dimension row is tagged (static),
      /// its slice value, or (dynamic), checked in that order, so a key in both static and slice
      /// maps shows as static.
      /// </summary>
      public DimensionsDetails(string guid, long cid, string typeName, IDictionary<string, string> dims, IDictionary<string, string> staticDims, IDictionary<string, string> sliceDims)
      {
         InitializeComponent();

         Guid_RichTextBox.Text = guid;

         StringBuilder SB = new StringBuilder();
         SB.Append(cid);
         CID_RichTextBox.Text = SB.ToString();

         TypeName_RichTextBox.Text = typeName;

         if (dims != null)
         {
            foreach (KeyValuePair<string, string> dim in dims)
            {
               // Reset and reuse the builder per row so each key label starts empty.
               SB.Length = 0;
               SB.Append(dim.Key);
               SB.Append(" ");
               // staticDims and sliceDims are dereferenced whenever dims is non-null, so both must
               // be non-null then.
               if (staticDims.ContainsKey(dim.Key))
                  SB.Append("(static)");
               else if (sliceDims.ContainsKey(dim.Key))
                  SB.Append("(" + sliceDims[dim.Key] + ")");
               else
                  SB.Append("(dynamic)");
               DataGridViewRow row = new DataGridViewRow();
               DataGridViewTextBoxCell keyCell = new DataGridViewTextBoxCell();
               keyCell.Value = SB.ToString();
               row.Cells.Add(keyCell);
               DataGridViewTextBoxCell valueCell = new DataGridViewTextBoxCell();
               // The cell is typed double but receives the stored string unchanged.
               valueCell.ValueType = typeof(double);
               valueCell.Value = dim.Value;
               row.Cells.Add(valueCell);
               Parameters_DataGridView.Rows.Add(row);
            }
         }
      }
   }
}
