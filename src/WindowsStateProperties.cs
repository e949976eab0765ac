using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.IWExportToRevit
{
    /// <summary>
    /// Window bounds and state of a dialog, saved and read as JSON.
    /// </summary>
    public class WindowsStateProperties
    {
        public Point Location { get; set; }
        public Size Size { get; set; }
        public FormWindowState WindowState { get; set; }
    }
}
