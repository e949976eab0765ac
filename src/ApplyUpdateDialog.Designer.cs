namespace Autodesk.IWExportToRevit
{
    partial class ApplyUpdateDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ApplyUpdateDialog));
            this.m_gbInformation = new System.Windows.Forms.GroupBox();
            this.m_tlpInformation = new System.Windows.Forms.TableLayoutPanel();
            this.m_updateDocument = new System.Windows.Forms.Label();
            this.m_updateTime = new System.Windows.Forms.Label();
            this.m_updateDate = new System.Windows.Forms.Label();
            this.m_updateByValue = new System.Windows.Forms.Label();
            this.m_lblUpdateBy = new System.Windows.Forms.Label();
            this.m_lblDate = new System.Windows.Forms.Label();
            this.m_lblTime = new System.Windows.Forms.Label();
            this.m_lblDocument = new System.Windows.Forms.Label();
            this.m_gbNotes = new System.Windows.Forms.GroupBox();
            this.m_reNotes = new System.Windows.Forms.RichTextBox();
            this.m_title = new System.Windows.Forms.RichTextBox();
            this.m_tlpMain = new System.Windows.Forms.TableLayoutPanel();
            this.m_btnHelp = new System.Windows.Forms.Button();
            this.m_bApply = new System.Windows.Forms.Button();
            this.m_linkViewLog = new System.Windows.Forms.LinkLabel();
            this.m_bIgnore = new System.Windows.Forms.Button();
            this.m_gbInformation.SuspendLayout();
            this.m_tlpInformation.SuspendLayout();
            this.m_gbNotes.SuspendLayout();
            this.m_tlpMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_gbInformation
            // 
            resources.ApplyResources(this.m_gbInformation, "m_gbInformation");
            this.m_gbInformation.Controls.Add(this.m_tlpInformation);
            this.m_gbInformation.Name = "m_gbInformation";
            this.m_gbInformation.TabStop = false;
            // 
            // m_tlpInformation
            // 
            resources.ApplyResources(this.m_tlpInformation, "m_tlpInformation");
            this.m_tlpInformation.Controls.Add(this.m_updateDocument, 1, 0);
            this.m_tlpInformation.Controls.Add(this.m_updateTime, 1, 3);
            this.m_tlpInformation.Controls.Add(this.m_updateDate, 1, 2);
            this.m_tlpInformation.Controls.Add(this.m_updateByValue, 1, 1);
            this.m_tlpInformation.Controls.Add(this.m_lblUpdateBy, 0, 1);
            this.m_tlpInformation.Controls.Add(this.m_lblDate, 0, 2);
            this.m_tlpInformation.Controls.Add(this.m_lblTime, 0, 3);
            this.m_tlpInformation.Controls.Add(this.m_lblDocument, 0, 0);
            this.m_tlpInformation.Name = "m_tlpInformation";
            // 
            // m_updateDocument
            // 
            resources.ApplyResources(this.m_updateDocument, "m_updateDocument");
            this.m_updateDocument.Name = "m_updateDocument";
            // 
            // m_updateTime
            // 
            resources.ApplyResources(this.m_updateTime, "m_updateTime");
            this.m_updateTime.Name = "m_updateTime";
            // 
            // m_updateDate
            // 
            resources.ApplyResources(this.m_updateDate, "m_updateDate");
            this.m_updateDate.Name = "m_updateDate";
            // 
            // m_updateByValue
            // 
            resources.ApplyResources(this.m_updateByValue, "m_updateByValue");
            this.m_updateByValue.Name = "m_updateByValue";
            // 
            // m_lblUpdateBy
            // 
            resources.ApplyResources(this.m_lblUpdateBy, "m_lblUpdateBy");
            this.m_lblUpdateBy.Name = "m_lblUpdateBy";
            // 
            // m_lblDate
            // 
            resources.ApplyResources(this.m_lblDate, "m_lblDate");
            this.m_lblDate.Name = "m_lblDate";
            // 
            // m_lblTime
            // 
            resources.ApplyResources(this.m_lblTime, "m_lblTime");
            this.m_lblTime.Name = "m_lblTime";
            // 
            // m_lblDocument
            // 
            resources.ApplyResources(this.m_lblDocument, "m_lblDocument");
            this.m_lblDocument.Name = "m_lblDocument";
            // 
            // m_gbNotes
            // 
            resources.ApplyResources(this.m_gbNotes, "m_gbNotes");
            this.m_gbNotes.Controls.Add(this.m_reNotes);
            this.m_gbNotes.Name = "m_gbNotes";
            this.m_gbNotes.TabStop = false;
            // 
            // m_reNotes
            // 
            resources.ApplyResources(this.m_reNotes, "m_reNotes");
            this.m_reNotes.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.m_reNotes.Name = "m_reNotes";
            this.m_reNotes.ReadOnly = true;
            // 
            // m_title
            // 
            resources.ApplyResources(this.m_title, "m_title");
            this.m_title.BackColor = System.Drawing.SystemColors.Control;
            this.m_title.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.m_title.Name = "m_title";
            this.m_title.ReadOnly = true;
            // 
            // m_tlpMain
            // 
            resources.ApplyResources(this.m_tlpMain, "m_tlpMain");
            this.m_tlpMain.Controls.Add(this.m_title, 0, 0);
            this.m_tlpMain.Controls.Add(this.m_gbNotes, 0, 2);
            this.m_tlpMain.Controls.Add(this.m_gbInformation, 0, 1);
            this.m_tlpMain.Name = "m_tlpMain";
            // 
            // m_btnHelp
            // 
            resources.ApplyResources(this.m_btnHelp, "m_btnHelp");
            this.m_btnHelp.Name = "m_btnHelp";
            this.m_btnHelp.UseVisualStyleBackColor = true;
            // 
            // m_bApply
            // 
            resources.ApplyResources(this.m_bApply, "m_bApply");
            this.m_bApply.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.m_bApply.Name = "m_bApply";
            this.m_bApply.UseVisualStyleBackColor = true;
            // 
            // m_linkViewLog
            // 
            resources.ApplyResources(this.m_linkViewLog, "m_linkViewLog");
            this.m_linkViewLog.Name = "m_linkViewLog";
            this.m_linkViewLog.TabStop = true;
            // 
            // m_bIgnore
            // 
            resources.ApplyResources(this.m_bIgnore, "m_bIgnore");
            this.m_bIgnore.DialogResult = System.Windows.Forms.DialogResult.No;
            this.m_bIgnore.Name = "m_bIgnore";
            this.m_bIgnore.UseVisualStyleBackColor = true;
            // 
            // ApplyUpdateDialog
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.m_bIgnore);
            this.Controls.Add(this.m_linkViewLog);
            this.Controls.Add(this.m_bApply);
            this.Controls.Add(this.m_btnHelp);
            this.Controls.Add(this.m_tlpMain);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ApplyUpdateDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.m_gbInformation.ResumeLayout(false);
            this.m_tlpInformation.ResumeLayout(false);
            this.m_tlpInformation.PerformLayout();
            this.m_gbNotes.ResumeLayout(false);
            this.m_tlpMain.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.GroupBox m_gbInformation;
        private System.Windows.Forms.GroupBox m_gbNotes;
        private System.Windows.Forms.RichTextBox m_reNotes;
        private System.Windows.Forms.RichTextBox m_title;
        private System.Windows.Forms.Label m_lblTime;
        private System.Windows.Forms.Label m_lblDate;
        private System.Windows.Forms.Label m_lblUpdateBy;
        private System.Windows.Forms.TableLayoutPanel m_tlpInformation;
        private System.Windows.Forms.TableLayoutPanel m_tlpMain;
        private System.Windows.Forms.Button m_btnHelp;
        private System.Windows.Forms.Button m_bApply;
        private System.Windows.Forms.LinkLabel m_linkViewLog;
        private System.Windows.Forms.Label m_updateTime;
        private System.Windows.Forms.Label m_updateDate;
        private System.Windows.Forms.Label m_updateByValue;
        private System.Windows.Forms.Label m_updateDocument;
        private System.Windows.Forms.Label m_lblDocument;
        private System.Windows.Forms.Button m_bIgnore;
    }
}
