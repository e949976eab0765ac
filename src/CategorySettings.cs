/*
 * Shows a dialog where the user picks, for each of twelve fixed element-group keys, a Revit model
 * category that DirectShape accepts. The constructor collects the eligible categories and
 * subcategories from the document and fills every combo box with the same sorted list. It then
 * preselects each box from the saved overrides and falls back to OST_GenericModel for any key
 * without a usable entry. OK checks that every box has a selection and copies the key-to-category
 * pairs into a separate result object, which callers read through ResultsOverrides. Window bounds
 * are read from a JSON file in the user data folder on Load and written back to it on FormClosing.
 */
using Autodesk.IWExportToRevit.Properties;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Autodesk.IWExportToRevit
{
   public class CategorySettings : System.Windows.Forms.Form
   {
      /// <summary>
      /// Holds the eligible categories keyed by built-in category, so a category reached both as a
      /// parent and as a subcategory is listed once. The same ComboItem instances are put into
      /// every combo box, which is what lets IndexOf find them later.
      /// </summary>
      private Dictionary<BuiltInCategory, ComboItem> m_catEnumList = new Dictionary<BuiltInCategory, ComboItem>();
    
      /// <summary>
      /// Links each key used in override files to its combo box. Loading, the OK check and event
      /// wiring all walk this dictionary.
      /// </summary>
      private Dictionary<string, System.Windows.Forms.ComboBox> m_comboBoxesMapping = new Dictionary<string, System.Windows.Forms.ComboBox>();

      /// <summary>
      /// Caches the overrides loaded from the add-in folder. LoadDefaultMapping adds default
      /// entries to it for keys that have none, and a call with false reuses it instead of
      /// reloading.
      /// </summary>
      private RevitCategoryKeyValues m_catOverrides;

      /// <summary>
      /// Filled only when OK is clicked. Its Mapping list is created in the constructor after
      /// FillDataComponents, and it stays empty after a cancel.
      /// </summary>
      private RevitCategoryKeyValues m_catOverridesRet = new RevitCategoryKeyValues();

      /// <summary>
      /// InitializeComponent must run first, because FillDataComponents reads the combo box fields
      /// it creates.
      /// </summary>
      public CategorySettings(Document doc)
      {
         this.InitializeComponent();
         FillDataComponents(doc);

         m_catOverridesRet.Mapping = new List<RevitCategoryKeyValue>();
      }

      #region Fill combo box and load category mappings

      private void FillDataComponents(Document doc)
      {
         foreach (Category item in doc.Settings.Categories)
         {
            try
            {
               BuiltInCategory builtInCat = item.BuiltInCategory;

               // A category is kept only if DirectShape accepts its id, it is a model category,
               // and it has not been added already.
               if (!DirectShape.IsValidCategoryId(item.Id, doc) || item.CategoryType != CategoryType.Model || m_catEnumList.ContainsKey(builtInCat))
                  continue;

               m_catEnumList.Add(builtInCat, new ComboItem(builtInCat, item.Name));

               // Subcategories are looked at only for parents that passed the filter above.
               if (item.SubCategories == null || item.SubCategories.IsEmpty)
                  continue;

               foreach (Category category in item.SubCategories)
               {
                  BuiltInCategory builtInSubCat = category.BuiltInCategory;

                  if (!DirectShape.IsValidCategoryId(category.Id, doc) || category.CategoryType != CategoryType.Model || m_catEnumList.ContainsKey(builtInSubCat))
                     continue;

                  m_catEnumList.Add(builtInSubCat, new ComboItem(builtInSubCat, category.Name));
               }
            }
            catch (Exception ex)
            {
               // The error is reported and the loop goes on to the next category. A parent that
               // was added before a subcategory failed stays in the list.
               App.ShowMessageDialog(Resources.CategoryMapping, ex.ToString(), TaskDialogCommonButtons.None);
            }
         }

         List<ComboItem> catNames = new List<ComboItem>();
         foreach (var cat in m_catEnumList)
         {
            catNames.Add(cat.Value);
         }
         // Sorts by display name using invariant-culture comparison, so all boxes list the
         // categories alphabetically.
         catNames.Sort(new ComboItemComparer());

         m_comboBoxesMapping["ABUTMENTS"] = m_cboAbutment;
         m_comboBoxesMapping["BEARINGS"] = m_cboBearing;
         m_comboBoxesMapping["DECKS"] = m_cboDeck;
         m_comboBoxesMapping["PIERFOUNDATIONS"] = m_cboFoundation;
         m_comboBoxesMapping["GENERIC_CITY_FEATURES"] = m_cboGenericFeature;
         m_comboBoxesMapping["GIRDERS"] = m_cboGirder;
         m_comboBoxesMapping["PIERS"] = m_cboPier;
         m_comboBoxesMapping["TUNNEL_SEGMENTS"] = m_cboTunnelSegment;
         m_comboBoxesMapping["PARAMETRIC_SEGMENTS"] = m_cboParametricSegment;
         m_comboBoxesMapping["CROSSFRAMES"] = m_cboCrossFrame;
         m_comboBoxesMapping["LINEAR_DECORATIONS"] = m_cboLinearDecoration;
         m_comboBoxesMapping["PORTALS"] = m_cboPortal;

         ComboItem[] rangeArray = catNames.ToArray();
         foreach (KeyValuePair<string, System.Windows.Forms.ComboBox> assocKVP in m_comboBoxesMapping)
         {
            assocKVP.Value.Items.AddRange(rangeArray);
         }

         // Passes false, and m_catOverrides is still null at this point, so the saved overrides
         // are loaded from disk here.
         LoadDefaultMapping(false);

         foreach (KeyValuePair<string, System.Windows.Forms.ComboBox> assocKVP in m_comboBoxesMapping)
         {
            // The handlers are attached after preselection, so the selections made while loading
            // do not fire them.
            assocKVP.Value.SelectedValueChanged += OnSelectedValueChanged;
            assocKVP.Value.KeyPress += OnKeyPressEventHandler;
         }
      }

      /// <summary>
      /// true forces a reload, passing the flag on to the loader. false only reloads when nothing
      /// is cached. If the overrides are null or empty, no box is changed.
      /// </summary>
      private void LoadDefaultMapping(bool loadDefaults)
      {
         if (m_catOverrides == null || loadDefaults)
         {
            string addinPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            m_catOverrides = RevitUpdateStatus.LoadCategoryOverrides(addinPath, loadDefaults);
         }

         if (m_catOverrides != null && m_catOverrides.Mapping != null && m_catOverrides.Mapping.Count > 0)
         {
            foreach (KeyValuePair<string, System.Windows.Forms.ComboBox> assocKVP in m_comboBoxesMapping)
            {
               bool found = false;

               // The first mapping entry whose key matches decides the selection for that box.
               foreach (RevitCategoryKeyValue assoc in m_catOverrides.Mapping)
               {
                  if (assoc.Key != assocKVP.Key)
                     continue;

                  // The stored value must be the name of a BuiltInCategory member, the same form
                  // OK writes. Enum.Parse throws otherwise.
                  BuiltInCategory builtInCat = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), assoc.Value);

                  ComboItem comboItem;
                  // A category missing from this document's eligible list leaves found false, so
                  // the key goes to the Generic Model default below.
                  if (!m_catEnumList.TryGetValue(builtInCat, out comboItem) || comboItem == null)
                     break;

                  // IndexOf matches by reference, because ComboItem does not override Equals and
                  // each box holds the shared instances.
                  assocKVP.Value.SelectedIndex = assocKVP.Value.Items.IndexOf(comboItem);

                  found = true;
                  break;
               }

               // Records OST_GenericModel for this key in the cached overrides. It is selected
               // only when the document offers that category; otherwise the box keeps its current
               // selection.
               if (!found)
               {
                  // Load defaults value
                  m_catOverrides.Add(assocKVP.Key, "OST_GenericModel");
                  ComboItem comboItem;
                  if (m_catEnumList.TryGetValue(BuiltInCategory.OST_GenericModel, out comboItem) && comboItem != null)
                  {
                     assocKVP.Value.SelectedIndex = assocKVP.Value.Items.IndexOf(comboItem);
                  }
               }
            }
         }
      }

      /// <summary>
      /// Returns an empty mapping unless OK completed.
      /// </summary>
      public RevitCategoryKeyValues ResultsOverrides()
      {
         return m_catOverridesRet;
      }
      #endregion

      #region Expand / Collapse

      /// <summary>
      /// Clicking the header panel, its label or its arrow toggles the bridge group. The arrow
      /// points down while the group is expanded.
      /// </summary>
      private void m_bridgeHeader_Click(object sender, EventArgs e)
      {
         m_bridgeElementsSupportPanel.Visible = !m_bridgeElementsSupportPanel.Visible;
         if (m_bridgeElementsSupportPanel.Visible)
         {
            m_bridgeArraowImg.Image = Resources.ArrowBlackDown;
         }
         else
         {
            m_bridgeArraowImg.Image = Resources.ArrowBlackUp;
         }
      }
      /// <summary>
      /// Works the same way as the bridge header, for the tunnel group.
      /// </summary>
      private void m_tunnelHeader_Click(object sender, EventArgs e)
      {
         m_tunnelElementsSupportPanel.Visible = !m_tunnelElementsSupportPanel.Visible;
         if (m_tunnelElementsSupportPanel.Visible)
         {
            m_tunnelArraowImg.Image = Resources.ArrowBlackDown;
         }
         else
         {
            m_tunnelArraowImg.Image = Resources.ArrowBlackUp;
         }
      }
      #endregion

      #region Events

      private void m_btnOK_Click(object sender, EventArgs e)
      {
         // Cleared first, so repeated OK attempts do not pile up duplicate entries.
         m_catOverridesRet.Mapping.Clear();
         bool aCategoryNotSet = false;
         foreach (KeyValuePair<string, System.Windows.Forms.ComboBox> assocKVP in m_comboBoxesMapping)
         {
            // An empty box is painted coral and focused, and the last empty box visited keeps the
            // focus. Filled boxes are still added to the result, but the dialog stays open.
            if (assocKVP.Value.SelectedItem == null)
            {
               assocKVP.Value.BackColor = System.Drawing.Color.Coral;
               assocKVP.Value.Focus();
               aCategoryNotSet = true;
            }
            else
            {
               assocKVP.Value.BackColor = SystemColors.Control;
               ComboItem comboItem = assocKVP.Value.SelectedItem as ComboItem;
               // Category.ToString() gives the enum member name, for example OST_GenericModel.
               // LoadDefaultMapping parses the same form back.
               if (comboItem != null)
                  m_catOverridesRet.Add(assocKVP.Key, comboItem.Category.ToString());
            }
         }

         if (aCategoryNotSet)
            return;

         DialogResult = DialogResult.OK;
         Close();
      }

      private void m_btnClearOverrides_Click(object sender, EventArgs e)
      {
         LoadDefaultMapping(true);
      }
      #endregion

      #region Private classes

      /// <summary>
      /// Pairs a built-in category with its display name. ToString returns Name so the combo boxes
      /// show readable text.
      /// </summary>
      private class ComboItem
      {
         public ComboItem(BuiltInCategory category, string name)
         {
            Category = category;
            Name = name;
         }
         public BuiltInCategory Category { get; set; }
         public string Name { get; set; }
         public override string ToString()
         {
            return Name;
         }
      }

      /// <summary>
      /// Equal names return 0 straight away; other pairs are ordered by invariant-culture
      /// comparison.
      /// </summary>
      private class ComboItemComparer : IComparer<ComboItem>
      {
         public int Compare(ComboItem x, ComboItem y)
         {
            if (x.Name == y.Name)
            {
               return 0;
            }
            else
            {
               return string.Compare(x.Name, y.Name, StringComparison.InvariantCulture);
            }
         }
      }
      #endregion

      #region UI Behaviour
      /// <summary>
      /// This one static handler serves all twelve boxes. It turns a box coral when its selection
      /// becomes null and back to the control colour otherwise, and closes any open drop-down.
      /// </summary>
      private static void OnSelectedValueChanged(object sender, EventArgs e)
      {
         var comboBox = sender as System.Windows.Forms.ComboBox;
         if (comboBox != null)
         {
            if (comboBox.SelectedItem == null)
            {
               comboBox.BackColor = System.Drawing.Color.Coral;
            }
            else
            {
               comboBox.BackColor = SystemColors.Control;
            }
            comboBox.DroppedDown = false;
         }
      }
      /// <summary>
      /// Any key press closes the drop-down list, leaving typing to the autocomplete set on each
      /// box.
      /// </summary>
      private void OnKeyPressEventHandler(object sender, KeyPressEventArgs e)
      {
         var comboBox = sender as System.Windows.Forms.ComboBox;
         if (comboBox != null)
         {
            comboBox.DroppedDown = false;
         }
      }
      #endregion

      #region Device settings
      /// <summary>
      /// Reads the same file path that FormClosing writes. The result may be null, which the Load
      /// handler checks.
      /// </summary>
      private WindowsStateProperties LoadWindowState()
      {
         string filePath = Path.Combine(App.GetAutodeskUserDataFolder(), "WindowState.json");
         return ImportImxCommand.ReadFromFileStream<WindowsStateProperties>(filePath);
      }

      private void CategorySettings_Load(object sender, EventArgs e)
      {
         WindowsStateProperties windowState = LoadWindowState();
         if (windowState != null)
         {
            // A zero width or height is treated as no usable saved state, so the designer defaults
            // stay. A saved minimized state is turned into Normal so the dialog opens visibly.
            if (windowState.Size.Height != 0 && windowState.Size.Width != 0)
            {
               WindowState = windowState.WindowState;
               if (WindowState == FormWindowState.Minimized)
                  WindowState = FormWindowState.Normal;

               // Manual, so the saved place is kept: Mono applies CenterParent after Load.
               StartPosition = FormStartPosition.Manual;
               Location = windowState.Location;
               Size = windowState.Size;
            }
         }
      }

      /// <summary>
      /// In Normal state the live bounds are stored. When maximized, RestoreBounds is stored
      /// instead, so the next open restores the normal size, and the maximized state is kept in
      /// WindowState.
      /// </summary>
      private void CategorySettings_FormClosing(object sender, FormClosingEventArgs e)
      {
         // Save window state
         string strFilePath = Path.Combine(App.GetAutodeskUserDataFolder(), "WindowState.json");

         WindowsStateProperties windowState = new WindowsStateProperties();
         if (this.WindowState == FormWindowState.Normal)
         {
            windowState.Location = Location;
            windowState.Size = Size;
         }
         else
         {
            windowState.Location = RestoreBounds.Location;
            windowState.Size = RestoreBounds.Size;
         }
         windowState.WindowState = WindowState;
         ImportImxCommand.SaveToFileStream(strFilePath, windowState);
      }
      #endregion

      #region Designer

      private IContainer components = null;

      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      /// <summary>
      /// Builds a bridge group with nine labelled combo boxes and a tunnel group with three, each
      /// under a clickable header. Cancel is set as CancelButton with DialogResult.Cancel, so
      /// Escape or Cancel closes without filling the result. The Load and FormClosing handlers are
      /// also wired here.
      /// </summary>
      private void InitializeComponent()
      {
         ComponentResourceManager resources = new ComponentResourceManager(typeof(CategorySettings));
         this.m_bridgeElementsSupportPanel = new System.Windows.Forms.Panel();
         this.m_tableLayoutBridgeSplit = new System.Windows.Forms.TableLayoutPanel();
         this.m_lblDeck = new System.Windows.Forms.Label();
         this.m_lblAbutment = new System.Windows.Forms.Label();
         this.m_lblGirder = new System.Windows.Forms.Label();
         this.m_lblBearing = new System.Windows.Forms.Label();
         this.m_lblPier = new System.Windows.Forms.Label();
         this.m_lblFoundation = new System.Windows.Forms.Label();
         this.m_lblGenericFeature = new System.Windows.Forms.Label();
         this.m_lblCrossFrame = new System.Windows.Forms.Label();
         this.m_lblLinearDecoration = new System.Windows.Forms.Label();
         this.m_cboDeck = new System.Windows.Forms.ComboBox();
         this.m_cboAbutment = new System.Windows.Forms.ComboBox();
         this.m_cboGirder = new System.Windows.Forms.ComboBox();
         this.m_cboBearing = new System.Windows.Forms.ComboBox();
         this.m_cboPier = new System.Windows.Forms.ComboBox();
         this.m_cboFoundation = new System.Windows.Forms.ComboBox();
         this.m_cboGenericFeature = new System.Windows.Forms.ComboBox();
         this.m_cboCrossFrame = new System.Windows.Forms.ComboBox();
         this.m_cboLinearDecoration = new System.Windows.Forms.ComboBox();
         this.m_bridgeMainPanel = new System.Windows.Forms.Panel();
         this.m_bridgeSupprtPanel = new System.Windows.Forms.TableLayoutPanel();
         this.m_lblBridge = new System.Windows.Forms.Label();
         this.m_bridgeArraowImg = new System.Windows.Forms.PictureBox();
         this.m_mainSupportPanel = new System.Windows.Forms.TableLayoutPanel();
         this.m_tunnelElementsSupportPanel = new System.Windows.Forms.Panel();
         this.m_tableLayoutTunnelSplit = new System.Windows.Forms.TableLayoutPanel();
         this.m_segmentLabel = new System.Windows.Forms.Label();
         this.m_cboTunnelSegment = new System.Windows.Forms.ComboBox();
         this.m_parametricSegmentLabel = new System.Windows.Forms.Label();
         this.m_cboParametricSegment = new System.Windows.Forms.ComboBox();
         this.m_portalLabel = new System.Windows.Forms.Label();
         this.m_cboPortal = new System.Windows.Forms.ComboBox();
         this.m_tunnelMainPanel = new System.Windows.Forms.Panel();
         this.m_pannelSupprtPanel = new System.Windows.Forms.TableLayoutPanel();
         this.m_lblTunnel = new System.Windows.Forms.Label();
         this.m_tunnelArraowImg = new System.Windows.Forms.PictureBox();
         this.m_btnClearOverrides = new System.Windows.Forms.Button();
         this.m_btnCancel = new System.Windows.Forms.Button();
         this.m_btnOK = new System.Windows.Forms.Button();
         this.m_bridgeElementsSupportPanel.SuspendLayout();
         this.m_tableLayoutBridgeSplit.SuspendLayout();
         this.m_bridgeMainPanel.SuspendLayout();
         this.m_bridgeSupprtPanel.SuspendLayout();
         ((ISupportInitialize)(this.m_bridgeArraowImg)).BeginInit();
         this.m_mainSupportPanel.SuspendLayout();
         this.m_tunnelElementsSupportPanel.SuspendLayout();
         this.m_tableLayoutTunnelSplit.SuspendLayout();
         this.m_tunnelMainPanel.SuspendLayout();
         this.m_pannelSupprtPanel.SuspendLayout();
         ((ISupportInitialize)(this.m_tunnelArraowImg)).BeginInit();
         this.SuspendLayout();
         // 
         // m_bridgeElementsSupportPanel
         // 
         resources.ApplyResources(this.m_bridgeElementsSupportPanel, "m_bridgeElementsSupportPanel");
         this.m_mainSupportPanel.SetColumnSpan(this.m_bridgeElementsSupportPanel, 2);
         this.m_bridgeElementsSupportPanel.Controls.Add(this.m_tableLayoutBridgeSplit);
         this.m_bridgeElementsSupportPanel.Name = "m_bridgeElementsSupportPanel";
         // 
         // m_tableLayoutBridgeSplit
         // 
         resources.ApplyResources(this.m_tableLayoutBridgeSplit, "m_tableLayoutBridgeSplit");
         this.m_tableLayoutBridgeSplit.Controls.Add(this.m_lblDeck, 0, 0);
         this.m_tableLayoutBridgeSplit.Controls.Add(this.m_lblAbutment, 0, 1);
         this.m_tableLayoutBridgeSplit.Controls.Add(this.m_lblGirder, 0, 2);
         this.m_tableLayoutBridgeSplit.Controls.Add(this.m_lblBearing, 0, 3);
         this.m_tableLayoutBridgeSplit.Controls.Add(this.m_lblPier, 0, 4);
         this.m_tableLayoutBridgeSplit.Controls.Add(this.m_lblFoundation, 0, 5);
         this.m_tableLayoutBridgeSplit.Controls.Add(this.m_lblGenericFeature, 0, 6);
         this.m_tableLayoutBridgeSplit.Controls.Add(this.m_lblCrossFrame, 0, 7);
         this.m_tableLayoutBridgeSplit.Controls.Add(this.m_lblLinearDecoration, 0, 8);
         this.m_tableLayoutBridgeSplit.Controls.Add(this.m_cboDeck, 1, 0);
         this.m_tableLayoutBridgeSplit.Controls.Add(this.m_cboAbutment, 1, 1);
         this.m_tableLayoutBridgeSplit.Controls.Add(this.m_cboGirder, 1, 2);
         this.m_tableLayoutBridgeSplit.Controls.Add(this.m_cboBearing, 1, 3);
         this.m_tableLayoutBridgeSplit.Controls.Add(this.m_cboPier, 1, 4);
         this.m_tableLayoutBridgeSplit.Controls.Add(this.m_cboFoundation, 1, 5);
         this.m_tableLayoutBridgeSplit.Controls.Add(this.m_cboGenericFeature, 1, 6);
         this.m_tableLayoutBridgeSplit.Controls.Add(this.m_cboCrossFrame, 1, 7);
         this.m_tableLayoutBridgeSplit.Controls.Add(this.m_cboLinearDecoration, 1, 8);
         this.m_tableLayoutBridgeSplit.Name = "m_tableLayoutBridgeSplit";
         // 
         // m_lblDeck
         // 
         resources.ApplyResources(this.m_lblDeck, "m_lblDeck");
         this.m_lblDeck.Name = "m_lblDeck";
         // 
         // m_lblAbutment
         // 
         resources.ApplyResources(this.m_lblAbutment, "m_lblAbutment");
         this.m_lblAbutment.Name = "m_lblAbutment";
         // 
         // m_lblGirder
         // 
         resources.ApplyResources(this.m_lblGirder, "m_lblGirder");
         this.m_lblGirder.Name = "m_lblGirder";
         // 
         // m_lblBearing
         // 
         resources.ApplyResources(this.m_lblBearing, "m_lblBearing");
         this.m_lblBearing.Name = "m_lblBearing";
         // 
         // m_lblPier
         // 
         resources.ApplyResources(this.m_lblPier, "m_lblPier");
         this.m_lblPier.Name = "m_lblPier";
         // 
         // m_lblFoundation
         // 
         resources.ApplyResources(this.m_lblFoundation, "m_lblFoundation");
         this.m_lblFoundation.Name = "m_lblFoundation";
         // 
         // m_lblGenericFeature
         // 
         resources.ApplyResources(this.m_lblGenericFeature, "m_lblGenericFeature");
         this.m_lblGenericFeature.Name = "m_lblGenericFeature";
         // 
         // m_lblCrossFrame
         // 
         resources.ApplyResources(this.m_lblCrossFrame, "m_lblCrossFrame");
         this.m_lblCrossFrame.Name = "m_lblCrossFrame";
         // 
         // m_lblLinearDecoration
         // 
         resources.ApplyResources(this.m_lblLinearDecoration, "m_lblLinearDecoration");
         this.m_lblLinearDecoration.Name = "m_lblLinearDecoration";
         // 
         // m_cboDeck
         // 
         resources.ApplyResources(this.m_cboDeck, "m_cboDeck");
         this.m_cboDeck.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
         this.m_cboDeck.AutoCompleteSource = AutoCompleteSource.ListItems;
         this.m_cboDeck.BackColor = SystemColors.Window;
         this.m_cboDeck.FormattingEnabled = true;
         this.m_cboDeck.Name = "m_cboDeck";
         // 
         // m_cboAbutment
         // 
         resources.ApplyResources(this.m_cboAbutment, "m_cboAbutment");
         this.m_cboAbutment.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
         this.m_cboAbutment.AutoCompleteSource = AutoCompleteSource.ListItems;
         this.m_cboAbutment.FormattingEnabled = true;
         this.m_cboAbutment.Name = "m_cboAbutment";
         // 
         // m_cboGirder
         // 
         resources.ApplyResources(this.m_cboGirder, "m_cboGirder");
         this.m_cboGirder.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
         this.m_cboGirder.AutoCompleteSource = AutoCompleteSource.ListItems;
         this.m_cboGirder.FormattingEnabled = true;
         this.m_cboGirder.Name = "m_cboGirder";
         // 
         // m_cboBearing
         // 
         resources.ApplyResources(this.m_cboBearing, "m_cboBearing");
         this.m_cboBearing.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
         this.m_cboBearing.AutoCompleteSource = AutoCompleteSource.ListItems;
         this.m_cboBearing.FormattingEnabled = true;
         this.m_cboBearing.Name = "m_cboBearing";
         // 
         // m_cboPier
         // 
         resources.ApplyResources(this.m_cboPier, "m_cboPier");
         this.m_cboPier.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
         this.m_cboPier.AutoCompleteSource = AutoCompleteSource.ListItems;
         this.m_cboPier.FormattingEnabled = true;
         this.m_cboPier.Name = "m_cboPier";
         // 
         // m_cboFoundation
         // 
         resources.ApplyResources(this.m_cboFoundation, "m_cboFoundation");
         this.m_cboFoundation.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
         this.m_cboFoundation.AutoCompleteSource = AutoCompleteSource.ListItems;
         this.m_cboFoundation.FormattingEnabled = true;
         this.m_cboFoundation.Name = "m_cboFoundation";
         // 
         // m_cboGenericFeature
         // 
         resources.ApplyResources(this.m_cboGenericFeature, "m_cboGenericFeature");
         this.m_cboGenericFeature.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
         this.m_cboGenericFeature.AutoCompleteSource = AutoCompleteSource.ListItems;
         this.m_cboGenericFeature.FormattingEnabled = true;
         this.m_cboGenericFeature.Name = "m_cboGenericFeature";
         // 
         // m_cboCrossFrame
         // 
         resources.ApplyResources(this.m_cboCrossFrame, "m_cboCrossFrame");
         this.m_cboCrossFrame.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
         this.m_cboCrossFrame.AutoCompleteSource = AutoCompleteSource.ListItems;
         this.m_cboCrossFrame.FormattingEnabled = true;
         this.m_cboCrossFrame.Name = "m_cboCrossFrame";
         // 
         // m_cboLinearDecoration
         // 
         resources.ApplyResources(this.m_cboLinearDecoration, "m_cboLinearDecoration");
         this.m_cboLinearDecoration.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
         this.m_cboLinearDecoration.AutoCompleteSource = AutoCompleteSource.ListItems;
         this.m_cboLinearDecoration.FormattingEnabled = true;
         this.m_cboLinearDecoration.Name = "m_cboLinearDecoration";
         // 
         // m_bridgeMainPanel
         // 
         this.m_mainSupportPanel.SetColumnSpan(this.m_bridgeMainPanel, 2);
         this.m_bridgeMainPanel.Controls.Add(this.m_bridgeSupprtPanel);
         resources.ApplyResources(this.m_bridgeMainPanel, "m_bridgeMainPanel");
         this.m_bridgeMainPanel.Name = "m_bridgeMainPanel";
         // 
         // m_bridgeSupprtPanel
         // 
         resources.ApplyResources(this.m_bridgeSupprtPanel, "m_bridgeSupprtPanel");
         this.m_bridgeSupprtPanel.Controls.Add(this.m_lblBridge, 1, 0);
         this.m_bridgeSupprtPanel.Controls.Add(this.m_bridgeArraowImg, 0, 0);
         this.m_bridgeSupprtPanel.Name = "m_bridgeSupprtPanel";
         this.m_bridgeSupprtPanel.Click += new EventHandler(this.m_bridgeHeader_Click);
         // 
         // m_lblBridge
         // 
         resources.ApplyResources(this.m_lblBridge, "m_lblBridge");
         this.m_lblBridge.Name = "m_lblBridge";
         this.m_lblBridge.Click += new EventHandler(this.m_bridgeHeader_Click);
         // 
         // m_bridgeArraowImg
         // 
         resources.ApplyResources(this.m_bridgeArraowImg, "m_bridgeArraowImg");
         this.m_bridgeArraowImg.Image = Resources.ArrowBlackDown;
         this.m_bridgeArraowImg.Name = "m_bridgeArraowImg";
         this.m_bridgeArraowImg.TabStop = false;
         this.m_bridgeArraowImg.Click += new EventHandler(this.m_bridgeHeader_Click);
         // 
         // m_mainSupportPanel
         // 
         resources.ApplyResources(this.m_mainSupportPanel, "m_mainSupportPanel");
         this.m_mainSupportPanel.Controls.Add(this.m_tunnelElementsSupportPanel, 0, 3);
         this.m_mainSupportPanel.Controls.Add(this.m_tunnelMainPanel, 0, 2);
         this.m_mainSupportPanel.Controls.Add(this.m_bridgeMainPanel, 0, 0);
         this.m_mainSupportPanel.Controls.Add(this.m_bridgeElementsSupportPanel, 0, 1);
         this.m_mainSupportPanel.Name = "m_mainSupportPanel";
         // 
         // m_tunnelElementsSupportPanel
         // 
         resources.ApplyResources(this.m_tunnelElementsSupportPanel, "m_tunnelElementsSupportPanel");
         this.m_mainSupportPanel.SetColumnSpan(this.m_tunnelElementsSupportPanel, 2);
         this.m_tunnelElementsSupportPanel.Controls.Add(this.m_tableLayoutTunnelSplit);
         this.m_tunnelElementsSupportPanel.Name = "m_tunnelElementsSupportPanel";
         // 
         // m_tableLayoutTunnelSplit
         // 
         resources.ApplyResources(this.m_tableLayoutTunnelSplit, "m_tableLayoutTunnelSplit");
         this.m_tableLayoutTunnelSplit.Controls.Add(this.m_segmentLabel, 0, 0);
         this.m_tableLayoutTunnelSplit.Controls.Add(this.m_cboTunnelSegment, 1, 0);
         this.m_tableLayoutTunnelSplit.Controls.Add(this.m_parametricSegmentLabel, 0, 1);
         this.m_tableLayoutTunnelSplit.Controls.Add(this.m_cboParametricSegment, 1, 1);
         this.m_tableLayoutTunnelSplit.Controls.Add(this.m_portalLabel, 0, 2);
         this.m_tableLayoutTunnelSplit.Controls.Add(this.m_cboPortal, 1, 2);
         this.m_tableLayoutTunnelSplit.Name = "m_tableLayoutTunnelSplit";
         // 
         // m_segmentLabel
         // 
         resources.ApplyResources(this.m_segmentLabel, "m_segmentLabel");
         this.m_segmentLabel.Name = "m_segmentLabel";
         // 
         // m_cboTunnelSegment
         // 
         resources.ApplyResources(this.m_cboTunnelSegment, "m_cboTunnelSegment");
         this.m_cboTunnelSegment.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
         this.m_cboTunnelSegment.AutoCompleteSource = AutoCompleteSource.ListItems;
         this.m_cboTunnelSegment.FormattingEnabled = true;
         this.m_cboTunnelSegment.Name = "m_cboTunnelSegment";
         // 
         // m_parametricSegmentLabel
         // 
         resources.ApplyResources(this.m_parametricSegmentLabel, "m_parametricSegmentLabel");
         this.m_parametricSegmentLabel.Name = "m_parametricSegmentLabel";
         // 
         // m_cboParametricSegment
         // 
         resources.ApplyResources(this.m_cboParametricSegment, "m_cboParametricSegment");
         this.m_cboParametricSegment.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
         this.m_cboParametricSegment.AutoCompleteSource = AutoCompleteSource.ListItems;
         this.m_cboParametricSegment.FormattingEnabled = true;
         this.m_cboParametricSegment.Name = "m_cboParametricSegment";
         // 
         // m_portalLabel
         // 
         resources.ApplyResources(this.m_portalLabel, "m_portalLabel");
         this.m_portalLabel.Name = "m_portalLabel";
         // 
         // m_cboPortal
         // 
         resources.ApplyResources(this.m_cboPortal, "m_cboPortal");
         this.m_cboPortal.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
         this.m_cboPortal.AutoCompleteSource = AutoCompleteSource.ListItems;
         this.m_cboPortal.FormattingEnabled = true;
         this.m_cboPortal.Name = "m_cboPortal";
         // 
         // m_tunnelMainPanel
         // 
         this.m_mainSupportPanel.SetColumnSpan(this.m_tunnelMainPanel, 2);
         this.m_tunnelMainPanel.Controls.Add(this.m_pannelSupprtPanel);
         resources.ApplyResources(this.m_tunnelMainPanel, "m_tunnelMainPanel");
         this.m_tunnelMainPanel.Name = "m_tunnelMainPanel";
         // 
         // m_pannelSupprtPanel
         // 
         resources.ApplyResources(this.m_pannelSupprtPanel, "m_pannelSupprtPanel");
         this.m_pannelSupprtPanel.Controls.Add(this.m_lblTunnel, 1, 0);
         this.m_pannelSupprtPanel.Controls.Add(this.m_tunnelArraowImg, 0, 0);
         this.m_pannelSupprtPanel.Name = "m_pannelSupprtPanel";
         this.m_pannelSupprtPanel.Click += new EventHandler(this.m_tunnelHeader_Click);
         // 
         // m_lblTunnel
         // 
         resources.ApplyResources(this.m_lblTunnel, "m_lblTunnel");
         this.m_lblTunnel.Name = "m_lblTunnel";
         this.m_lblTunnel.Click += new EventHandler(this.m_tunnelHeader_Click);
         // 
         // m_tunnelArraowImg
         // 
         resources.ApplyResources(this.m_tunnelArraowImg, "m_tunnelArraowImg");
         this.m_tunnelArraowImg.Image = Resources.ArrowBlackDown;
         this.m_tunnelArraowImg.Name = "m_tunnelArraowImg";
         this.m_tunnelArraowImg.TabStop = false;
         this.m_tunnelArraowImg.Click += new EventHandler(this.m_tunnelHeader_Click);
         // 
         // m_btnClearOverrides
         // 
         resources.ApplyResources(this.m_btnClearOverrides, "m_btnClearOverrides");
         this.m_btnClearOverrides.Name = "m_btnClearOverrides";
         this.m_btnClearOverrides.UseVisualStyleBackColor = true;
         this.m_btnClearOverrides.Click += new EventHandler(this.m_btnClearOverrides_Click);
         // 
         // m_btnCancel
         // 
         resources.ApplyResources(this.m_btnCancel, "m_btnCancel");
         this.m_btnCancel.DialogResult = DialogResult.Cancel;
         this.m_btnCancel.Name = "m_btnCancel";
         this.m_btnCancel.UseVisualStyleBackColor = true;
         // 
         // m_btnOK
         // 
         resources.ApplyResources(this.m_btnOK, "m_btnOK");
         this.m_btnOK.Name = "m_btnOK";
         this.m_btnOK.UseVisualStyleBackColor = true;
         this.m_btnOK.Click += new EventHandler(this.m_btnOK_Click);
         // 
         // CategorySettings
         // 
         resources.ApplyResources(this, "$this");
         this.AutoScaleMode = AutoScaleMode.Font;
         this.CancelButton = this.m_btnCancel;
         this.Controls.Add(this.m_btnOK);
         this.Controls.Add(this.m_btnCancel);
         this.Controls.Add(this.m_btnClearOverrides);
         this.Controls.Add(this.m_mainSupportPanel);
         this.MaximizeBox = false;
         this.MinimizeBox = false;
         this.Name = "CategorySettings";
         this.ShowIcon = false;
         this.ShowInTaskbar = false;
         this.FormClosing += new FormClosingEventHandler(this.CategorySettings_FormClosing);
         this.Load += new EventHandler(this.CategorySettings_Load);
         this.m_bridgeElementsSupportPanel.ResumeLayout(false);
         this.m_tableLayoutBridgeSplit.ResumeLayout(false);
         this.m_tableLayoutBridgeSplit.PerformLayout();
         this.m_bridgeMainPanel.ResumeLayout(false);
         this.m_bridgeSupprtPanel.ResumeLayout(false);
         ((ISupportInitialize)(this.m_bridgeArraowImg)).EndInit();
         this.m_mainSupportPanel.ResumeLayout(false);
         this.m_tunnelElementsSupportPanel.ResumeLayout(false);
         this.m_tableLayoutTunnelSplit.ResumeLayout(false);
         this.m_tableLayoutTunnelSplit.PerformLayout();
         this.m_tunnelMainPanel.ResumeLayout(false);
         this.m_pannelSupprtPanel.ResumeLayout(false);
         ((ISupportInitialize)(this.m_tunnelArraowImg)).EndInit();
         this.ResumeLayout(false);
      }

      /// <summary>
      /// These are the designer-created controls. The twelve combo boxes are reached by key through
      /// m_comboBoxesMapping, not by field name.
      /// </summary>
      private System.Windows.Forms.Panel m_bridgeElementsSupportPanel;
      private System.Windows.Forms.TableLayoutPanel m_mainSupportPanel;
      private System.Windows.Forms.Panel m_bridgeMainPanel;
      private System.Windows.Forms.TableLayoutPanel m_bridgeSupprtPanel;
      private System.Windows.Forms.Label m_lblBridge;
      private System.Windows.Forms.PictureBox m_bridgeArraowImg;
      private System.Windows.Forms.TableLayoutPanel m_tableLayoutBridgeSplit;
      private System.Windows.Forms.Label m_lblDeck;
      private System.Windows.Forms.Label m_lblAbutment;
      private System.Windows.Forms.Label m_lblGirder;
      private System.Windows.Forms.Label m_lblBearing;
      private System.Windows.Forms.Label m_lblPier;
      private System.Windows.Forms.Label m_lblFoundation;
      private System.Windows.Forms.Label m_lblGenericFeature;
      private System.Windows.Forms.Label m_lblCrossFrame;
      private System.Windows.Forms.Label m_lblLinearDecoration;
      private System.Windows.Forms.ComboBox m_cboDeck;
      private System.Windows.Forms.ComboBox m_cboAbutment;
      private System.Windows.Forms.ComboBox m_cboGirder;
      private System.Windows.Forms.ComboBox m_cboBearing;
      private System.Windows.Forms.ComboBox m_cboPier;
      private System.Windows.Forms.ComboBox m_cboFoundation;
      private System.Windows.Forms.ComboBox m_cboGenericFeature;
      private System.Windows.Forms.ComboBox m_cboCrossFrame;
      private System.Windows.Forms.ComboBox m_cboLinearDecoration;
      private System.Windows.Forms.Panel m_tunnelMainPanel;
      private System.Windows.Forms.TableLayoutPanel m_pannelSupprtPanel;
      private System.Windows.Forms.Label m_lblTunnel;
      private System.Windows.Forms.PictureBox m_tunnelArraowImg;
      private System.Windows.Forms.Panel m_tunnelElementsSupportPanel;
      private System.Windows.Forms.TableLayoutPanel m_tableLayoutTunnelSplit;
      private System.Windows.Forms.Label m_segmentLabel;
      private System.Windows.Forms.Label m_parametricSegmentLabel;
      private System.Windows.Forms.Label m_portalLabel;
      private System.Windows.Forms.ComboBox m_cboTunnelSegment;
      private System.Windows.Forms.ComboBox m_cboParametricSegment;
      private System.Windows.Forms.ComboBox m_cboPortal;
      private System.Windows.Forms.Button m_btnClearOverrides;
      private System.Windows.Forms.Button m_btnCancel;
      private System.Windows.Forms.Button m_btnOK;
      #endregion
   }
}
