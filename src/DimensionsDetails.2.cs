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
   }
}
