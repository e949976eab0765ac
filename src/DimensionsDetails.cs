/*
 * Shows an element's dimensions as name/value rows in a tabbed dialog. The constructor fills the
 * first tab, built in InitializeComponent, from the static and regular dimension dictionaries. It
 * then adds one tab per slice entry through setupPage, unless the slice dictionary holds a
 * non-empty location entry. setupPage builds the group box and list view at run time and attaches
 * the page to the tab control. Rows alternate light and dark gray by a running counter, and
 * InitializeComponent must run before any control field is touched.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Autodesk.IWExportToRevit
{
    public partial class DimensionsDetails : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.GroupBox m_DetailsGroup;
        private System.Windows.Forms.ListView m_dimensionList;
        private System.Windows.Forms.ColumnHeader m_colName;
        private System.Windows.Forms.ColumnHeader m_colValue;
        private System.Windows.Forms.TabControl m_tapCtrl;
        private System.Windows.Forms.TabPage m_pageOne;

        /// <summary>
        /// dims is enumerated without a null check, so it must not be null; staticDims and
        /// slicesDims may be null and are then skipped.
        /// </summary>
        public DimensionsDetails(string guid, long fid, string typeName, IDictionary<string,string> dims, IDictionary<string,string> staticDims, IDictionary<string,string> slicesDims)
        {
            InitializeComponent();

            Text = Properties.Resources.DimensionsString;
            m_DetailsGroup.Text = guid;
            // The first tab's caption is the translated type label followed by the fid in
            // brackets, e.g. "Label: [42]".
            m_pageOne.Text = SupportedImportTypes.TypeToTranslatedLabel(typeName) + ": [" + fid + "]";
            // One counter spans the static and regular rows so shading keeps alternating: with
            // three static rows (light, dark, light), the first regular row gets cnt 3 and is dark
            // gray.
            int cnt = 0;
            if (staticDims != null)
            {
                foreach (KeyValuePair<string, string> item in staticDims)
                {
                    ListViewItem listItem = m_dimensionList.Items.Add(item.Key);
                    listItem.SubItems.Add(item.Value);
                    if ((cnt % 2) == 0)
                        listItem.BackColor = System.Drawing.Color.LightGray;
                    else
                        listItem.BackColor = System.Drawing.Color.DarkGray;
                    cnt += 1;
                }

            }
            foreach (KeyValuePair<string, string> item in dims)
            {
                ListViewItem listItem = m_dimensionList.Items.Add(item.Key);
                listItem.SubItems.Add(item.Value);
                if ((cnt % 2) == 0)
                    listItem.BackColor = System.Drawing.Color.LightGray;
                else
                    listItem.BackColor = System.Drawing.Color.DarkGray;
                cnt += 1;
            }
            int tabIndex = 1;
            if (null != slicesDims)
            {
                string sliceLoc;
                // A non-empty location entry means no slice tabs are built at all.
                if (slicesDims.TryGetValue(Generator.IW_LOCATION_STR_GUID, out sliceLoc) && !String.IsNullOrEmpty(sliceLoc))
                {
                    // we no longer handle display of single loc in here
                }
                else
                {
                    foreach (KeyValuePair<string, string> slice in slicesDims)
                    {
                        TabPage newPage = new TabPage();
                        newPage.TabIndex = tabIndex;
                        newPage.Text = Properties.Resources.SliceString;
                        ListView newList = setupPage(newPage, slice.Key);
                        // Resetting the counter makes each slice tab start with a light gray row.
                        cnt = 0;
                        ListViewItem listItem = null;

                        bool grabIdVal = false;

                        // A slice value is read as alternating key and value tokens split on '='
                        // or ';' with empty tokens dropped, e.g. "FID=12;A=x" gives FID, 12, A, x.
                        string[] sliceList = slice.Value.Split(new char[] { '=', ';' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int ii = 0; ii < sliceList.Length; ii++)
                        {
                            if (sliceList[ii] == "FID")
                                grabIdVal = true;
                            // The extra increment steps from the key to its value, so each pass
                            // consumes one key/value pair.
                            ii++;
                            SlicePropertyDefinition detail = RevitUpdateStatus.SlicePropertyFromDom(sliceList[ii]);
                            if (grabIdVal)
                            {
                                grabIdVal = false;
                                // The FID value goes into the tab caption instead of becoming a
                                // row, e.g. the slice caption followed by "[12]".
                                newPage.Text += "[" + detail.Value + "]";
                            }
                            else
                            {
                                // A property with a category is listed as "[Category] Label";
                                // otherwise just the label.
                                if (String.IsNullOrEmpty(detail.Category))
                                    listItem = newList.Items.Add(detail.Label);
                                else
                                    listItem = newList.Items.Add("["+ detail.Category + "] " + detail.Label);
                                listItem.SubItems.Add(detail.Value);
                                if ((cnt % 2) == 0)
                                    listItem.BackColor = System.Drawing.Color.LightGray;
                                else
                                    listItem.BackColor = System.Drawing.Color.DarkGray;

                            }
                            // The counter also advances for the FID pair, so if FID comes first
                            // the first visible row has cnt 1 and is dark gray.
                            cnt += 1;
                        }
                        tabIndex += 1;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a tab page holding a group box titled with the given key and a two-column details
        /// list. It registers the page with the tab control and returns the list for the caller to
        /// fill. Layout of the group, page and form is suspended while controls are added, then
        /// resumed without an immediate relayout.
        /// </summary>
        private ListView setupPage(TabPage newPage, string guid)
        {
            System.Windows.Forms.GroupBox newGroup = new System.Windows.Forms.GroupBox();
            System.Windows.Forms.ListView newList = new System.Windows.Forms.ListView();
            System.Windows.Forms.ColumnHeader colName = new System.Windows.Forms.ColumnHeader();
            System.Windows.Forms.ColumnHeader colValue = new System.Windows.Forms.ColumnHeader();
            newGroup.SuspendLayout();
            newPage.SuspendLayout();
            SuspendLayout();
            // 
            // detailsGroup

            newGroup.Controls.Add(newList);
            newGroup.Dock = System.Windows.Forms.DockStyle.Fill;
            newGroup.Location = new System.Drawing.Point(3, 3);
            newGroup.Name = "detailsGroup";
            newGroup.Size = new System.Drawing.Size(469, 278);
            newGroup.TabIndex = 0;
            newGroup.TabStop = false;
            newGroup.Text = guid;
            // 
            // dimensionList
            // 
            newList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            colName,
            colValue});
            newList.Dock = System.Windows.Forms.DockStyle.Fill;
            newList.FullRowSelect = true;
            newList.GridLines = true;
            newList.Location = new System.Drawing.Point(3, 16);
            newList.MultiSelect = false;
            newList.Name = "dimensionList";
            newList.Size = new System.Drawing.Size(463, 259);
            newList.TabIndex = 0;
            newList.UseCompatibleStateImageBehavior = false;
            newList.View = System.Windows.Forms.View.Details;
            colName.Text = Properties.Resources.NameString;
            colName.Width = 330;
            colValue.Text = Properties.Resources.ValueString;
            colValue.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            colValue.Width = 140;
            // 
            // newPage
            // 
            newPage.Controls.Add(newGroup);
            newPage.Name = "newPage";
            newPage.Padding = new System.Windows.Forms.Padding(3);
            newPage.UseVisualStyleBackColor = true;

            // Adding the page here makes tabs appear in the slice dictionary's enumeration order.
            m_tapCtrl.Controls.Add(newPage);

            newGroup.ResumeLayout(false);
            newPage.ResumeLayout(false);
            ResumeLayout(false);

            return newList;
        }

        /// <summary>
        /// Components held in the container are released only on an explicit dispose, not from a
        /// finalizer path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sizes, positions and texts of the first tab's controls come from the form's resources
        /// through ApplyResources, unlike the fixed sizes used in setupPage.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DimensionsDetails));
            m_DetailsGroup = new System.Windows.Forms.GroupBox();
            m_dimensionList = new System.Windows.Forms.ListView();
            m_colName = new System.Windows.Forms.ColumnHeader();
            m_colValue = new System.Windows.Forms.ColumnHeader();
            m_tapCtrl = new System.Windows.Forms.TabControl();
            m_pageOne = new System.Windows.Forms.TabPage();
            m_DetailsGroup.SuspendLayout();
            m_tapCtrl.SuspendLayout();
            m_pageOne.SuspendLayout();
            SuspendLayout();
            // 
            // m_DetailsGroup
            // 
            m_DetailsGroup.Controls.Add(m_dimensionList);
            resources.ApplyResources(m_DetailsGroup, "m_DetailsGroup");
            m_DetailsGroup.Name = "m_DetailsGroup";
            m_DetailsGroup.TabStop = false;
            // 
            // m_dimensionList
            // 
            m_dimensionList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            m_colName,
            m_colValue});
            resources.ApplyResources(m_dimensionList, "m_dimensionList");
            m_dimensionList.FullRowSelect = true;
            m_dimensionList.GridLines = true;
            m_dimensionList.HideSelection = false;
            m_dimensionList.MultiSelect = false;
            m_dimensionList.Name = "m_dimensionList";
            m_dimensionList.UseCompatibleStateImageBehavior = false;
            m_dimensionList.View = System.Windows.Forms.View.Details;
            // 
            // m_colName
            // 
            resources.ApplyResources(m_colName, "m_colName");
            // 
            // m_colValue
            // 
            resources.ApplyResources(m_colValue, "m_colValue");
            // 
            // m_tapCtrl
            // 
            m_tapCtrl.Controls.Add(m_pageOne);
            resources.ApplyResources(m_tapCtrl, "m_tapCtrl");
            m_tapCtrl.Name = "m_tapCtrl";
            m_tapCtrl.SelectedIndex = 0;
            // 
            // m_pageOne
            // 
            m_pageOne.Controls.Add(m_DetailsGroup);
            resources.ApplyResources(m_pageOne, "m_pageOne");
            m_pageOne.Name = "m_pageOne";
            m_pageOne.UseVisualStyleBackColor = true;
            // 
            // DimensionsDetails
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            Controls.Add(m_tapCtrl);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DimensionsDetails";
            ShowIcon = false;
            ShowInTaskbar = false;
            m_DetailsGroup.ResumeLayout(false);
            m_tapCtrl.ResumeLayout(false);
            m_pageOne.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
