/*
 * Parameterless constructor for the details form, which only builds its designer controls.
 */
using System.Windows.Forms;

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
