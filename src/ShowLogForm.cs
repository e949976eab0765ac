/*
 * Builds a dialog that lists each entry of a Revit update log, counts warning, error and fatal
 * entries into status labels, and shows the selected entry's message in a read-only text box. The
 * constructor fills both the list view and a dictionary keyed by part GUID plus a running counter.
 * The selection handler rebuilds that key from the row's GUID column and its Tag to find the
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Xml.Serialization;
using Autodesk.IWExportToRevit.Properties;


namespace Autodesk.IWExportToRevit
{
	/// <summary>
	/// Dialog listing the log entries produced by a Revit update.
	/// </summary>
	public class ShowLogForm : Form
	{
		#region Data

		RevitUpdateLogInfo m_logs = null;
		/// <summary>
		/// Keys are the PartGuid followed by the entry's 1-based position, so repeated GUIDs stay
		/// separate; for example, GUID "abc" as the third entry gives the key "abc3".
		/// </summary>
		Dictionary<string, GeneratorLogInfo> m_generatorLogInfos = new Dictionary<string, GeneratorLogInfo>();

		/// <summary>
		/// Set only in the constructor. Severities other than the three strings below are shown but
		/// not counted.
		/// </summary>
		private readonly int m_warningsCount = 0;
		private readonly int m_errorsCount = 0;
        private readonly int m_fatalsCount = 0;

        /// <summary>
        /// Compared exactly, including case, against each entry's Severity.
        /// </summary>
        private const string WarningStr = "Warning";
        private const string ErrorStr = "Error";
        private const string FatalStr = "Fatal";

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.SplitContainer m_splitContainer;
		private System.Windows.Forms.TableLayoutPanel m_tableLayoutPanelGrid;
		private System.Windows.Forms.TableLayoutPanel m_tableLayoutPanelMessage;
		private System.Windows.Forms.Panel m_messagePanel;
		private System.Windows.Forms.RichTextBox m_richTextBoxMessage;
		private System.Windows.Forms.Panel m_ooPanel;
		private System.Windows.Forms.Button m_okButton;
		private System.Windows.Forms.Panel m_infoPanel;
		private System.Windows.Forms.Panel m_gridPanel;
		private System.Windows.Forms.ListView m_listViewErrors;
		private System.Windows.Forms.ColumnHeader m_columnType;
		private System.Windows.Forms.ColumnHeader m_columnSeverity;
		private System.Windows.Forms.ColumnHeader m_columnGuid;
		private System.Windows.Forms.TableLayoutPanel m_tableLayoutPanelStatus;
		private System.Windows.Forms.Label m_lblWarnings;
		private System.Windows.Forms.Label m_lblErrors;
		private System.Windows.Forms.Label m_lblFatals;

		#endregion

		#region Constructor & Destructor

		/// <summary>
		/// Initializes a new instance of the <see cref="ShowLogForm"/> class.
		/// </summary>
		/// <param name="logs"></param>
		public ShowLogForm(RevitUpdateLogInfo logs)
		{
			// Must run first so that the list view and labels exist before they are filled.
			InitializeComponent();
			m_logs = logs;
			int counter = 0;
			// A null log, a null item list or an empty item list leaves the list empty, and each
			// label gets "0" appended.
			if (null != m_logs && null != m_logs.RevitUpdateLogItems && 0 != m_logs.RevitUpdateLogItems.Count)
            {
                foreach (GeneratorLogInfo logInfo in m_logs.RevitUpdateLogItems)
				{
					counter++;
					m_generatorLogInfos[logInfo.PartGuid + counter.ToString()] = logInfo;
                    ListViewItem item = new ListViewItem(SupportedImportTypes.TypeToTranslatedLabel(logInfo.TypeName), 0);
                    // The counter stored here is what the selection handler appends to the GUID to
                    // rebuild the dictionary key.
                    item.Tag = counter;
					item.SubItems.Add(SeverityToTranslatedLabel(logInfo.Severity));
					item.SubItems.Add(logInfo.PartGuid);

					m_listViewErrors.Items.Add(item);

					if (logInfo.Severity == WarningStr)
					    ++m_warningsCount;
                    else if (logInfo.Severity == ErrorStr)
                        ++m_errorsCount;
                    else if (logInfo.Severity == FatalStr)
                        ++m_fatalsCount;
				}
			}

			// Appends the number to the label's resource text rather than replacing it.
			m_lblFatals.Text += m_fatalsCount;
			m_lblErrors.Text += m_errorsCount;
			m_lblWarnings.Text += m_warningsCount;

			// Preselects the first row when there is any entry.
			if (0 != m_listViewErrors.Items.Count)
				m_listViewErrors.Items[0].Selected = true;
		}

		/// <summary>
		/// Maps the three known severity strings to localized resource text; any other value is
		/// returned unchanged.
		/// </summary>
		private string SeverityToTranslatedLabel(string severity)
		{
            switch(severity)
            {
                case WarningStr:
                    return Resources.SeverityWarning;
                case ErrorStr:
                    return Resources.SeverityError;
                case FatalStr:
                    return Resources.SeverityFatal;
                default:
                    return severity;
            }

		}


		/// <summary>
		/// Concatenates the third column's text with the Tag counter, matching the key built in the
		/// constructor. If there is no single selection or no match, the message box is cleared.
		/// </summary>
		private void m_listViewErrors_SelectedIndexChanged(object sender, EventArgs e)
		{
			ListView.SelectedListViewItemCollection selItems = m_listViewErrors.SelectedItems;
			GeneratorLogInfo logInfo = null;
			if (null != selItems && 1 == selItems.Count && null != selItems[0].SubItems && 2 <= selItems[0].SubItems.Count)
				if (m_generatorLogInfos.TryGetValue(selItems[0].SubItems[2].Text + selItems[0].Tag, out logInfo) && null != logInfo)
					m_richTextBoxMessage.Text = logInfo.Message;
				else
					m_richTextBoxMessage.Text = "";
			else
				m_richTextBoxMessage.Text = "";
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			// Managed components are released only on an explicit Dispose, not during
			// finalization.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Windows Form Designer generated code

		/// <summary>
		/// Designer layout. Texts and sizes come from the form's resources, the list view allows
		/// one full-row selection, and the OK button is the accept button returning
		/// DialogResult.OK.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ShowLogForm));
			this.m_splitContainer = new System.Windows.Forms.SplitContainer();
			this.m_tableLayoutPanelGrid = new System.Windows.Forms.TableLayoutPanel();
			this.m_infoPanel = new System.Windows.Forms.Panel();
			this.m_tableLayoutPanelStatus = new System.Windows.Forms.TableLayoutPanel();
			this.m_lblWarnings = new System.Windows.Forms.Label();
			this.m_lblErrors = new System.Windows.Forms.Label();
			this.m_lblFatals = new System.Windows.Forms.Label();
			this.m_gridPanel = new System.Windows.Forms.Panel();
			this.m_listViewErrors = new System.Windows.Forms.ListView();
			this.m_columnType = new System.Windows.Forms.ColumnHeader();
			this.m_columnSeverity = new System.Windows.Forms.ColumnHeader();
			this.m_columnGuid = new System.Windows.Forms.ColumnHeader();
			this.m_tableLayoutPanelMessage = new System.Windows.Forms.TableLayoutPanel();
			this.m_messagePanel = new System.Windows.Forms.Panel();
			this.m_richTextBoxMessage = new System.Windows.Forms.RichTextBox();
			this.m_ooPanel = new System.Windows.Forms.Panel();
			this.m_okButton = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.m_splitContainer)).BeginInit();
			this.m_splitContainer.Panel1.SuspendLayout();
			this.m_splitContainer.Panel2.SuspendLayout();
			this.m_splitContainer.SuspendLayout();
			this.m_tableLayoutPanelGrid.SuspendLayout();
			this.m_infoPanel.SuspendLayout();
			this.m_tableLayoutPanelStatus.SuspendLayout();
			this.m_gridPanel.SuspendLayout();
			this.m_tableLayoutPanelMessage.SuspendLayout();
			this.m_messagePanel.SuspendLayout();
			this.m_ooPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// m_splitContainer
			// 
			resources.ApplyResources(this.m_splitContainer, "m_splitContainer");
			this.m_splitContainer.Name = "m_splitContainer";
			// 
			// m_splitContainer.Panel1
			// 
			resources.ApplyResources(this.m_splitContainer.Panel1, "m_splitContainer.Panel1");
			this.m_splitContainer.Panel1.Controls.Add(this.m_tableLayoutPanelGrid);
			// 
			// m_splitContainer.Panel2
			// 
			resources.ApplyResources(this.m_splitContainer.Panel2, "m_splitContainer.Panel2");
			this.m_splitContainer.Panel2.Controls.Add(this.m_tableLayoutPanelMessage);
			// 
			// m_tableLayoutPanelGrid
			// 
			resources.ApplyResources(this.m_tableLayoutPanelGrid, "m_tableLayoutPanelGrid");
			this.m_tableLayoutPanelGrid.Controls.Add(this.m_infoPanel, 0, 1);
			this.m_tableLayoutPanelGrid.Controls.Add(this.m_gridPanel, 0, 0);
			this.m_tableLayoutPanelGrid.Name = "m_tableLayoutPanelGrid";
			// 
			// m_infoPanel
			// 
			resources.ApplyResources(this.m_infoPanel, "m_infoPanel");
			this.m_infoPanel.Controls.Add(this.m_tableLayoutPanelStatus);
			this.m_infoPanel.Name = "m_infoPanel";
			// 
			// m_tableLayoutPanelStatus
			// 
			resources.ApplyResources(this.m_tableLayoutPanelStatus, "m_tableLayoutPanelStatus");
			this.m_tableLayoutPanelStatus.Controls.Add(this.m_lblWarnings, 2, 0);
			this.m_tableLayoutPanelStatus.Controls.Add(this.m_lblErrors, 1, 0);
			this.m_tableLayoutPanelStatus.Controls.Add(this.m_lblFatals, 0, 0);
			this.m_tableLayoutPanelStatus.Name = "m_tableLayoutPanelStatus";
			// 
			// m_lblWarnings
			// 
			resources.ApplyResources(this.m_lblWarnings, "m_lblWarnings");
			this.m_lblWarnings.Name = "m_lblWarnings";
			// 
			// m_lblErrors
			// 
			resources.ApplyResources(this.m_lblErrors, "m_lblErrors");
			this.m_lblErrors.Name = "m_lblErrors";
			// 
			// m_lblFatals
			// 
			resources.ApplyResources(this.m_lblFatals, "m_lblFatals");
			this.m_lblFatals.Name = "m_lblFatals";
			// 
			// m_gridPanel
			// 
			resources.ApplyResources(this.m_gridPanel, "m_gridPanel");
			this.m_gridPanel.Controls.Add(this.m_listViewErrors);
			this.m_gridPanel.Name = "m_gridPanel";
			// 
			// m_listViewErrors
			// 
			resources.ApplyResources(this.m_listViewErrors, "m_listViewErrors");
			this.m_listViewErrors.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.m_columnType,
			this.m_columnSeverity,
			this.m_columnGuid});
			this.m_listViewErrors.FullRowSelect = true;
			this.m_listViewErrors.HideSelection = false;
			this.m_listViewErrors.MultiSelect = false;
			this.m_listViewErrors.Name = "m_listViewErrors";
			this.m_listViewErrors.UseCompatibleStateImageBehavior = false;
			this.m_listViewErrors.View = System.Windows.Forms.View.Details;
			this.m_listViewErrors.SelectedIndexChanged += new System.EventHandler(this.m_listViewErrors_SelectedIndexChanged);
			// 
			// m_columnType
			// 
			resources.ApplyResources(this.m_columnType, "m_columnType");
			// 
			// m_columnSeverity
			// 
			resources.ApplyResources(this.m_columnSeverity, "m_columnSeverity");
			// 
			// m_columnGuid
			// 
			resources.ApplyResources(this.m_columnGuid, "m_columnGuid");
			// 
			// m_tableLayoutPanelMessage
			// 
			resources.ApplyResources(this.m_tableLayoutPanelMessage, "m_tableLayoutPanelMessage");
			this.m_tableLayoutPanelMessage.Controls.Add(this.m_messagePanel, 0, 0);
			this.m_tableLayoutPanelMessage.Controls.Add(this.m_ooPanel, 0, 1);
			this.m_tableLayoutPanelMessage.Name = "m_tableLayoutPanelMessage";
			// 
			// m_messagePanel
			// 
			resources.ApplyResources(this.m_messagePanel, "m_messagePanel");
			this.m_messagePanel.Controls.Add(this.m_richTextBoxMessage);
			this.m_messagePanel.Name = "m_messagePanel";
			// 
			// m_richTextBoxMessage
			// 
			resources.ApplyResources(this.m_richTextBoxMessage, "m_richTextBoxMessage");
			this.m_richTextBoxMessage.Name = "m_richTextBoxMessage";
			this.m_richTextBoxMessage.ReadOnly = true;
			// 
			// m_ooPanel
			// 
			resources.ApplyResources(this.m_ooPanel, "m_ooPanel");
			this.m_ooPanel.Controls.Add(this.m_okButton);
			this.m_ooPanel.Name = "m_ooPanel";
			// 
			// m_okButton
			// 
			resources.ApplyResources(this.m_okButton, "m_okButton");
			this.m_okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.m_okButton.Name = "m_okButton";
			this.m_okButton.UseVisualStyleBackColor = true;
			// 
			// ShowLogForm
			// 
			this.AcceptButton = this.m_okButton;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.m_splitContainer);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ShowLogForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.m_splitContainer.Panel1.ResumeLayout(false);
			this.m_splitContainer.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.m_splitContainer)).EndInit();
			this.m_splitContainer.ResumeLayout(false);
			this.m_tableLayoutPanelGrid.ResumeLayout(false);
			this.m_infoPanel.ResumeLayout(false);
			this.m_tableLayoutPanelStatus.ResumeLayout(false);
			this.m_tableLayoutPanelStatus.PerformLayout();
			this.m_gridPanel.ResumeLayout(false);
			this.m_tableLayoutPanelMessage.ResumeLayout(false);
			this.m_messagePanel.ResumeLayout(false);
			this.m_ooPanel.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		#endregion
	}
}
