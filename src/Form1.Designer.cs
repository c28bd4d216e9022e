namespace QuanoFen
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TreeView MapListView;
        private System.Windows.Forms.Button ChangeMapListViewButton;
        private System.Windows.Forms.PictureBox MapPictureBG;
        private System.Windows.Forms.PictureBox MapPicture;
        private System.Windows.Forms.Button DownloadSelectedMapButton;
        private System.Windows.Forms.Button CancelSelectedDownloadButton;
        private System.Windows.Forms.ProgressBar ProgressBar;
        private System.Windows.Forms.Label ProgressBarInfoLabel;
        private System.Windows.Forms.Integration.ElementHost MapDescriptionHost;
        private System.Windows.Forms.LinkLabel PELVETOWebsiteLink;
        private System.Windows.Forms.ToolTip ToolTip;
        private System.Windows.Forms.Label ProgressBarInfo;
        private TextBlockScrollingWPF textBlockScrollingWPF1;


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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.MapListView = new System.Windows.Forms.TreeView();
            this.ChangeMapListViewButton = new System.Windows.Forms.Button();
            this.MapPictureBG = new System.Windows.Forms.PictureBox();
            this.MapPicture = new System.Windows.Forms.PictureBox();
            this.DownloadSelectedMapButton = new System.Windows.Forms.Button();
            this.CancelSelectedDownloadButton = new System.Windows.Forms.Button();
            this.ProgressBar = new System.Windows.Forms.ProgressBar();
            this.ProgressBarInfoLabel = new System.Windows.Forms.Label();
            this.PELVETOWebsiteLink = new System.Windows.Forms.LinkLabel();
            this.ToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.ProgressBarInfo = new System.Windows.Forms.Label();
            this.MapDescriptionHost = new System.Windows.Forms.Integration.ElementHost();
            this.textBlockScrollingWPF1 = new QuanoFen.TextBlockScrollingWPF();
            ((System.ComponentModel.ISupportInitialize)(this.MapPictureBG)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.MapPicture)).BeginInit();
            this.SuspendLayout();
            // 
            // MapListView
            // 
            this.MapListView.Location = new System.Drawing.Point(16, 9);
            this.MapListView.Name = "MapListView";
            this.MapListView.Size = new System.Drawing.Size(196, 323);
            this.MapListView.TabIndex = 0;
            this.MapListView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.MapListView_AfterSelect);
            // 
            // ChangeMapListViewButton
            // 
            this.ChangeMapListViewButton.Location = new System.Drawing.Point(30, 338);
            this.ChangeMapListViewButton.Name = "ChangeMapListViewButton";
            this.ChangeMapListViewButton.Size = new System.Drawing.Size(170, 25);
            this.ChangeMapListViewButton.TabIndex = 1;
            this.ChangeMapListViewButton.Text = "Change Tree List View";
            this.ChangeMapListViewButton.UseVisualStyleBackColor = true;
            this.ChangeMapListViewButton.Click += new System.EventHandler(this.ChangeMapListViewButton_Click);
            // 
            // MapPictureBG
            // 
            this.MapPictureBG.Location = new System.Drawing.Point(225, 9);
            this.MapPictureBG.Name = "MapPictureBG";
            this.MapPictureBG.Size = new System.Drawing.Size(300, 178);
            this.MapPictureBG.TabIndex = 2;
            this.MapPictureBG.TabStop = false;
            // 
            // MapPicture
            // 
            this.MapPicture.Location = new System.Drawing.Point(228, 12);
            this.MapPicture.Name = "MapPicture";
            this.MapPicture.Size = new System.Drawing.Size(294, 172);
            this.MapPicture.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.MapPicture.TabIndex = 4;
            this.MapPicture.TabStop = false;
            // 
            // DownloadSelectedMapButton
            // 
            this.DownloadSelectedMapButton.Enabled = false;
            this.DownloadSelectedMapButton.Location = new System.Drawing.Point(534, 9);
            this.DownloadSelectedMapButton.Name = "DownloadSelectedMapButton";
            this.DownloadSelectedMapButton.Size = new System.Drawing.Size(193, 25);
            this.DownloadSelectedMapButton.TabIndex = 5;
            this.DownloadSelectedMapButton.Text = "Download Selected Map";
            this.DownloadSelectedMapButton.UseVisualStyleBackColor = true;
            this.DownloadSelectedMapButton.Click += new System.EventHandler(this.DownloadSelectedMapButton_Click);
            // 
            // CancelSelectedDownloadButton
            // 
            this.CancelSelectedDownloadButton.Enabled = false;
            this.CancelSelectedDownloadButton.Location = new System.Drawing.Point(534, 40);
            this.CancelSelectedDownloadButton.Name = "CancelSelectedDownloadButton";
            this.CancelSelectedDownloadButton.Size = new System.Drawing.Size(193, 25);
            this.CancelSelectedDownloadButton.TabIndex = 6;
            this.CancelSelectedDownloadButton.Text = "Cancel Selected Download";
            this.CancelSelectedDownloadButton.UseVisualStyleBackColor = true;
            this.CancelSelectedDownloadButton.Click += new System.EventHandler(this.CancelSelectedDownloadButton_Click);
            // 
            // ProgressBar
            // 
            this.ProgressBar.Location = new System.Drawing.Point(534, 71);
            this.ProgressBar.Name = "ProgressBar";
            this.ProgressBar.Size = new System.Drawing.Size(193, 23);
            this.ProgressBar.TabIndex = 7;
            // 
            // ProgressBarInfoLabel
            // 
            this.ProgressBarInfoLabel.AutoSize = true;
            this.ProgressBarInfoLabel.Location = new System.Drawing.Point(398, 97);
            this.ProgressBarInfoLabel.Name = "ProgressBarInfoLabel";
            this.ProgressBarInfoLabel.Size = new System.Drawing.Size(0, 13);
            this.ProgressBarInfoLabel.TabIndex = 8;
            // 
            // PELVETOWebsiteLink
            // 
            this.PELVETOWebsiteLink.AutoSize = true;
            this.PELVETOWebsiteLink.Location = new System.Drawing.Point(534, 174);
            this.PELVETOWebsiteLink.Name = "PELVETOWebsiteLink";
            this.PELVETOWebsiteLink.Size = new System.Drawing.Size(149, 13);
            this.PELVETOWebsiteLink.TabIndex = 10;
            this.PELVETOWebsiteLink.TabStop = true;
            this.PELVETOWebsiteLink.Text = "Link To Selected Map\'s Topic";
            this.PELVETOWebsiteLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.PELVETOWebsiteLink_LinkClicked);
            // 
            // ProgressBarInfo
            // 
            this.ProgressBarInfo.AutoSize = true;
            this.ProgressBarInfo.Location = new System.Drawing.Point(531, 97);
            this.ProgressBarInfo.Name = "ProgressBarInfo";
            this.ProgressBarInfo.Size = new System.Drawing.Size(170, 13);
            this.ProgressBarInfo.TabIndex = 11;
            this.ProgressBarInfo.Text = " No active downloads for this map.";
            // 
            // MapDescriptionHost
            // 
            this.MapDescriptionHost.Location = new System.Drawing.Point(228, 193);
            this.MapDescriptionHost.Name = "MapDescriptionHost";
            this.MapDescriptionHost.Size = new System.Drawing.Size(499, 170);
            this.MapDescriptionHost.TabIndex = 9;
            this.MapDescriptionHost.Text = "elementHost1";
            this.MapDescriptionHost.Child = this.textBlockScrollingWPF1;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(739, 373);
            this.Controls.Add(this.ProgressBarInfo);
            this.Controls.Add(this.PELVETOWebsiteLink);
            this.Controls.Add(this.MapDescriptionHost);
            this.Controls.Add(this.ProgressBarInfoLabel);
            this.Controls.Add(this.ProgressBar);
            this.Controls.Add(this.CancelSelectedDownloadButton);
            this.Controls.Add(this.DownloadSelectedMapButton);
            this.Controls.Add(this.MapPicture);
            this.Controls.Add(this.MapPictureBG);
            this.Controls.Add(this.ChangeMapListViewButton);
            this.Controls.Add(this.MapListView);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "PELVETO Map Manager";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.Form1_Paint);
            ((System.ComponentModel.ISupportInitialize)(this.MapPictureBG)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.MapPicture)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
