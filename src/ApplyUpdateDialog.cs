using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Autodesk.IWExportToRevit.Properties;

namespace Autodesk.IWExportToRevit
{
    /// <summary>
    /// A modal dialog allows user to view the newest available 
    /// updates of the model, and decide whether these updates should
    /// be applied or ignored.
    /// </summary>
    public partial class ApplyUpdateDialog : Form
    {
        /// <summary>
        /// Save the Update requests and display the update information.
        /// </summary>
        /// <param name="updateReq">Save Update requests with latest updates and notes.</param>
        public ApplyUpdateDialog(RevitUpdateStatus updateReq)
        {            
            InitializeComponent();

            // Only the bare file name is shown, so "C:\Models\Site.rvt" becomes "Site".
            m_updateDocument.Text = Path.GetFileNameWithoutExtension(updateReq.Destination);            
            RevitUpdate update = updateReq.UpdateInfo;
            
            // With no UpdateInfo, only the document name is filled in; the other labels keep their
            // designer text.
            if (update != null)
            {
                m_updateByValue.Text = update.FirstName + " " + update.LastName;
                // The stored parts are marked as UTC and are formatted without conversion to local
                // time. Out-of-range parts make the DateTime constructor throw.
                DateTime date = new DateTime(update.DateYear, update.DateMonth, update.DateDay, update.TimeHour,
                    update.TimeMinute, update.TimeSecond, DateTimeKind.Utc);
                m_updateDate.Text = date.ToLongDateString();
                m_updateTime.Text = date.ToLongTimeString();
                m_reNotes.Text = update.Notes;

                // Other updates are appended only when Updates has more than two entries.
                // Otherwise the notes show UpdateInfo alone.
                if (updateReq.Updates.Count > 2)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(update.Notes);
                    sb.Append("\r\n\r\n");
                    sb.Append(Resources.ApplyToMessage);
                    foreach (RevitUpdate upd in updateReq.Updates)
                    {
                        // The entry already shown as UpdateInfo is skipped.
                        if (upd.Update && upd != update)
                        {
                            DateTime updDate = new DateTime(upd.DateYear, upd.DateMonth, upd.DateDay, upd.TimeHour,
                                upd.TimeMinute, upd.TimeSecond, DateTimeKind.Utc);
                            sb.Append(Resources.UpdateByMessage);
                            sb.Append(upd.FirstName + " " + upd.LastName);
                            sb.Append(Resources.DateMessage);
                            sb.Append(updDate.ToLongDateString());
                            sb.Append(Resources.TimeMessage);
                            sb.Append(updDate.ToLongTimeString());
                            sb.Append("\r\n");
                            sb.Append(upd.Notes);
                            sb.Append("\r\n");
                        }
                    }

                    m_reNotes.Text = sb.ToString();
                }
            }
        }        
    }
}
