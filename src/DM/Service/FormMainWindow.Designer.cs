using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DM.Service
{
    partial class FormMainWindow : System.Windows.Forms.Form

    {
        #region "Fields"

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ListView listViewMessageList;
        private System.Windows.Forms.ColumnHeader columnId;
        private System.Windows.Forms.ColumnHeader columnName;
        private System.Windows.Forms.ColumnHeader columnDateTime;
        private System.Windows.Forms.ColumnHeader columnData;
        private System.Windows.Forms.ColumnHeader columnStatus;
        private System.Windows.Forms.ColumnHeader columnProcessedTime;
        private System.Windows.Forms.SplitContainer splitContainerMain;
        private System.Windows.Forms.TextBox textBoxFeedback;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.ColumnHeader columnHeaderErrors;
        private System.Windows.Forms.Button btnLoadProduction;
        private TabPage tabPage3;
        private System.Windows.Forms.ListView listViewScriptList;
        private System.Windows.Forms.ColumnHeader columnHeaderName;
        private System.Windows.Forms.ColumnHeader columnHeaderVersion;
        private System.Windows.Forms.ColumnHeader columnHeaderAssembly;
        private System.Windows.Forms.ColumnHeader columnHeaderCompileErrors;
        private System.Windows.Forms.TextBox textBoxScriptView;
        private ImageList imageListSeverity;
        private ListView listViewLogMessages;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        private TextBox tbErrors;
        private ColumnHeader columnProcessUntil;
        private ColumnHeader columnHeaderEnabled;
        private ColumnHeader columnHeaderConfig;
        private ColumnHeader columnHeaderQueue;
        private Button buttonClearCompleted;

        #endregion

        #region "Methods"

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

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMainWindow));
            this.listViewMessageList = new System.Windows.Forms.ListView();
            this.columnId = new System.Windows.Forms.ColumnHeader();
            this.columnDateTime = new System.Windows.Forms.ColumnHeader();
            this.columnName = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderQueue = new System.Windows.Forms.ColumnHeader();
            this.columnData = new System.Windows.Forms.ColumnHeader();
            this.columnStatus = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderErrors = new System.Windows.Forms.ColumnHeader();
            this.columnProcessedTime = new System.Windows.Forms.ColumnHeader();
            this.columnProcessUntil = new System.Windows.Forms.ColumnHeader();
            this.splitContainerMain = new System.Windows.Forms.SplitContainer();
            this.tbErrors = new System.Windows.Forms.TextBox();
            this.textBoxFeedback = new System.Windows.Forms.TextBox();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.listViewLogMessages = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.imageListSeverity = new System.Windows.Forms.ImageList(this.components);
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.textBoxScriptView = new System.Windows.Forms.TextBox();
            this.listViewScriptList = new System.Windows.Forms.ListView();
            this.columnHeaderName = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderEnabled = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderVersion = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderConfig = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderAssembly = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderCompileErrors = new System.Windows.Forms.ColumnHeader();
            this.btnLoadProduction = new System.Windows.Forms.Button();
            this.buttonClearCompleted = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerMain)).BeginInit();
            this.splitContainerMain.Panel1.SuspendLayout();
            this.splitContainerMain.Panel2.SuspendLayout();
            this.splitContainerMain.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.SuspendLayout();
            // 
            // listViewMessageList
            // 
            this.listViewMessageList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnId,
            this.columnDateTime,
            this.columnName,
            this.columnHeaderQueue,
            this.columnData,
            this.columnStatus,
            this.columnHeaderErrors,
            this.columnProcessedTime,
            this.columnProcessUntil});
            this.listViewMessageList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewMessageList.FullRowSelect = true;
            this.listViewMessageList.Location = new System.Drawing.Point(0, 0);
            this.listViewMessageList.Name = "listViewMessageList";
            this.listViewMessageList.Size = new System.Drawing.Size(891, 286);
            this.listViewMessageList.TabIndex = 0;
            this.listViewMessageList.UseCompatibleStateImageBehavior = false;
            this.listViewMessageList.View = System.Windows.Forms.View.Details;
            this.listViewMessageList.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.listViewMessageList_ItemSelectionChanged);
            this.listViewMessageList.SelectedIndexChanged += new System.EventHandler(this.listViewMessageList_SelectedIndexChanged);
            // 
            // columnId
            // 
            this.columnId.Text = "Id";
            this.columnId.Width = 61;
            // 
            // columnDateTime
            // 
            this.columnDateTime.Text = "Date Time";
            this.columnDateTime.Width = 109;
            // 
            // columnName
            // 
            this.columnName.Text = "Name";
            this.columnName.Width = 112;
            // 
            // columnHeaderQueue
            // 
            this.columnHeaderQueue.Text = "Q";
            this.columnHeaderQueue.Width = 100;
            // 
            // columnData
            // 
            this.columnData.Text = "Message Data";
            this.columnData.Width = 294;
            // 
            // columnStatus
            // 
            this.columnStatus.Text = "Status";
            this.columnStatus.Width = 77;
            // 
            // columnHeaderErrors
            // 
            this.columnHeaderErrors.Text = "Errors";
            this.columnHeaderErrors.Width = 173;
            // 
            // columnProcessedTime
            // 
            this.columnProcessedTime.Text = "Processed Time";
            this.columnProcessedTime.Width = 80;
            // 
            // columnProcessUntil
            // 
            this.columnProcessUntil.Text = "Wait Until";
            // 
            // splitContainerMain
            // 
            this.splitContainerMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainerMain.Location = new System.Drawing.Point(3, 3);
            this.splitContainerMain.Name = "splitContainerMain";
            this.splitContainerMain.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainerMain.Panel1
            // 
            this.splitContainerMain.Panel1.Controls.Add(this.listViewMessageList);
            // 
            // splitContainerMain.Panel2
            // 
            this.splitContainerMain.Panel2.Controls.Add(this.tbErrors);
            this.splitContainerMain.Panel2.Controls.Add(this.textBoxFeedback);
            this.splitContainerMain.Size = new System.Drawing.Size(891, 573);
            this.splitContainerMain.SplitterDistance = 286;
            this.splitContainerMain.TabIndex = 1;
            // 
            // tbErrors
            // 
            this.tbErrors.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(192)))), ((int)(((byte)(192)))));
            this.tbErrors.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tbErrors.Location = new System.Drawing.Point(0, 209);
            this.tbErrors.Multiline = true;
            this.tbErrors.Name = "tbErrors";
            this.tbErrors.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbErrors.Size = new System.Drawing.Size(891, 74);
            this.tbErrors.TabIndex = 1;
            this.tbErrors.Visible = false;
            // 
            // textBoxFeedback
            // 
            this.textBoxFeedback.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxFeedback.Location = new System.Drawing.Point(0, 0);
            this.textBoxFeedback.Multiline = true;
            this.textBoxFeedback.Name = "textBoxFeedback";
            this.textBoxFeedback.Size = new System.Drawing.Size(891, 283);
            this.textBoxFeedback.TabIndex = 0;
            // 
            // tabControl1
            // 
            this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Location = new System.Drawing.Point(8, 17);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(905, 605);
            this.tabControl1.TabIndex = 2;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.splitContainerMain);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(897, 579);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Messages";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.listViewLogMessages);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(897, 579);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Log File";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // listViewLogMessages
            // 
            this.listViewLogMessages.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4});
            this.listViewLogMessages.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewLogMessages.FullRowSelect = true;
            this.listViewLogMessages.Location = new System.Drawing.Point(3, 3);
            this.listViewLogMessages.Name = "listViewLogMessages";
            this.listViewLogMessages.Size = new System.Drawing.Size(891, 573);
            this.listViewLogMessages.SmallImageList = this.imageListSeverity;
            this.listViewLogMessages.TabIndex = 0;
            this.listViewLogMessages.UseCompatibleStateImageBehavior = false;
            this.listViewLogMessages.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Severity";
            this.columnHeader1.Width = 123;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Script Name";
            this.columnHeader2.Width = 170;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Message";
            this.columnHeader3.Width = 479;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Date Time";
            this.columnHeader4.Width = 116;
            // 
            // imageListSeverity
            // 
            this.imageListSeverity.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListSeverity.ImageStream")));
            this.imageListSeverity.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListSeverity.Images.SetKeyName(0, "Info");
            this.imageListSeverity.Images.SetKeyName(1, "Warning");
            this.imageListSeverity.Images.SetKeyName(2, "Error");
            this.imageListSeverity.Images.SetKeyName(3, "Debug");
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.textBoxScriptView);
            this.tabPage3.Controls.Add(this.listViewScriptList);
            this.tabPage3.Location = new System.Drawing.Point(4, 22);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage3.Size = new System.Drawing.Size(897, 579);
            this.tabPage3.TabIndex = 2;
            this.tabPage3.Text = "Scripts";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // textBoxScriptView
            // 
            this.textBoxScriptView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxScriptView.Location = new System.Drawing.Point(7, 253);
            this.textBoxScriptView.Multiline = true;
            this.textBoxScriptView.Name = "textBoxScriptView";
            this.textBoxScriptView.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxScriptView.Size = new System.Drawing.Size(884, 320);
            this.textBoxScriptView.TabIndex = 1;
            // 
            // listViewScriptList
            // 
            this.listViewScriptList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listViewScriptList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderName,
            this.columnHeaderEnabled,
            this.columnHeaderVersion,
            this.columnHeaderConfig,
            this.columnHeaderAssembly,
            this.columnHeaderCompileErrors});
            this.listViewScriptList.FullRowSelect = true;
            this.listViewScriptList.Location = new System.Drawing.Point(6, 6);
            this.listViewScriptList.Name = "listViewScriptList";
            this.listViewScriptList.Size = new System.Drawing.Size(885, 240);
            this.listViewScriptList.TabIndex = 0;
            this.listViewScriptList.UseCompatibleStateImageBehavior = false;
            this.listViewScriptList.View = System.Windows.Forms.View.Details;
            this.listViewScriptList.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.listViewScriptList_ItemSelectionChanged);
            // 
            // columnHeaderName
            // 
            this.columnHeaderName.Text = "Name";
            this.columnHeaderName.Width = 201;
            // 
            // columnHeaderEnabled
            // 
            this.columnHeaderEnabled.Text = "Enabled";
            // 
            // columnHeaderVersion
            // 
            this.columnHeaderVersion.Text = "Version";
            // 
            // columnHeaderConfig
            // 
            this.columnHeaderConfig.Text = "Cfg";
            // 
            // columnHeaderAssembly
            // 
            this.columnHeaderAssembly.Text = "Assembly";
            this.columnHeaderAssembly.Width = 220;
            // 
            // columnHeaderCompileErrors
            // 
            this.columnHeaderCompileErrors.Text = "Compile Errors";
            this.columnHeaderCompileErrors.Width = 587;
            // 
            // btnLoadProduction
            // 
            this.btnLoadProduction.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnLoadProduction.Location = new System.Drawing.Point(741, 6);
            this.btnLoadProduction.Name = "btnLoadProduction";
            this.btnLoadProduction.Size = new System.Drawing.Size(168, 23);
            this.btnLoadProduction.TabIndex = 3;
            this.btnLoadProduction.Text = "Load Production (Compile)";
            this.btnLoadProduction.UseVisualStyleBackColor = true;
            this.btnLoadProduction.Click += new System.EventHandler(this.btnLoadProduction_Click);
            // 
            // buttonClearCompleted
            // 
            this.buttonClearCompleted.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonClearCompleted.Location = new System.Drawing.Point(567, 6);
            this.buttonClearCompleted.Name = "buttonClearCompleted";
            this.buttonClearCompleted.Size = new System.Drawing.Size(168, 23);
            this.buttonClearCompleted.TabIndex = 4;
            this.buttonClearCompleted.Text = "Clear Completed Messages";
            this.buttonClearCompleted.UseVisualStyleBackColor = true;
            this.buttonClearCompleted.Click += new System.EventHandler(this.buttonClearCompleted_Click);
            // 
            // FormMainWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(925, 634);
            this.Controls.Add(this.buttonClearCompleted);
            this.Controls.Add(this.btnLoadProduction);
            this.Controls.Add(this.tabControl1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FormMainWindow";
            this.Text = "AiL (Service Manager)";
            this.Load += new System.EventHandler(this.FormMainWindow_Load);
            this.splitContainerMain.Panel1.ResumeLayout(false);
            this.splitContainerMain.Panel2.ResumeLayout(false);
            this.splitContainerMain.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerMain)).EndInit();
            this.splitContainerMain.ResumeLayout(false);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            this.tabPage3.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        #endregion
    }
}
