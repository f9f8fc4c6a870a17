using System.Windows.Forms;

namespace ML2Mini
{
    public partial class ML2Mini : Form
    {
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ecuTypeLabel = new System.Windows.Forms.Label();
            this.itemComboBox = new System.Windows.Forms.ComboBox();
            this.connectButton = new System.Windows.Forms.Button();
            this.browseButton = new System.Windows.Forms.Button();
            this.exportButton = new System.Windows.Forms.Button();
            this.statusLabel = new System.Windows.Forms.Label();
            this.elapsedLabel = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.messageLabel = new System.Windows.Forms.Label();
            this.autoDetectCheckBox = new System.Windows.Forms.CheckBox();
            this.helpLinkLabel = new System.Windows.Forms.LinkLabel();
            this.websiteLinkLabel = new System.Windows.Forms.LinkLabel();
            this.previewBrowser = new System.Windows.Forms.WebBrowser();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.refreshTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // ecuTypeLabel
            // 
            this.ecuTypeLabel.AutoSize = true;
            this.ecuTypeLabel.Location = new System.Drawing.Point(8, 10);
            this.ecuTypeLabel.Name = "ecuTypeLabel";
            this.ecuTypeLabel.Text = "ECU:";
            // 
            // itemComboBox
            // 
            this.itemComboBox.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.itemComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.itemComboBox.Location = new System.Drawing.Point(48, 6);
            this.itemComboBox.Name = "itemComboBox";
            this.itemComboBox.Size = new System.Drawing.Size(232, 21);
            this.itemComboBox.TabIndex = 0;
            this.itemComboBox.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.OnComboBoxDrawItem);
            this.itemComboBox.SelectedIndexChanged += new System.EventHandler(this.OnDeviceSelectionChanged);
            this.itemComboBox.DropDownClosed += new System.EventHandler(this.OnLoadAsync);
            this.itemComboBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.OnComboKeyPress);
            // 
            // connectButton
            // 
            this.connectButton.Enabled = false;
            this.connectButton.Location = new System.Drawing.Point(8, 34);
            this.connectButton.Name = "connectButton";
            this.connectButton.Size = new System.Drawing.Size(86, 23);
            this.connectButton.TabIndex = 1;
            this.connectButton.Text = "Connect";
            this.connectButton.Click += new System.EventHandler(this.OnStartClick);
            // 
            // browseButton
            // 
            this.browseButton.Enabled = false;
            this.browseButton.Location = new System.Drawing.Point(101, 34);
            this.browseButton.Name = "browseButton";
            this.browseButton.Size = new System.Drawing.Size(86, 23);
            this.browseButton.TabIndex = 2;
            this.browseButton.Text = "Browse...";
            this.browseButton.Click += new System.EventHandler(this.OnBrowseClick);
            // 
            // exportButton
            // 
            this.exportButton.Enabled = false;
            this.exportButton.Location = new System.Drawing.Point(194, 34);
            this.exportButton.Name = "exportButton";
            this.exportButton.Size = new System.Drawing.Size(86, 23);
            this.exportButton.TabIndex = 3;
            this.exportButton.Text = "Export...";
            this.exportButton.Click += new System.EventHandler(this.OnExportClick);
            // 
            // statusLabel
            // 
            this.statusLabel.Location = new System.Drawing.Point(8, 62);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(180, 16);
            this.statusLabel.Text = LocalizationStrings.ConnectionState_Disconnected;
            // 
            // elapsedLabel
            // 
            this.elapsedLabel.Location = new System.Drawing.Point(194, 62);
            this.elapsedLabel.Name = "elapsedLabel";
            this.elapsedLabel.Size = new System.Drawing.Size(86, 16);
            this.elapsedLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(8, 80);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(272, 12);
            // 
            // messageLabel
            // 
            this.messageLabel.Location = new System.Drawing.Point(8, 94);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new System.Drawing.Size(272, 2);
            // 
            // autoDetectCheckBox
            // 
            this.autoDetectCheckBox.AutoSize = true;
            this.autoDetectCheckBox.Location = new System.Drawing.Point(8, 98);
            this.autoDetectCheckBox.Name = "autoDetectCheckBox";
            this.autoDetectCheckBox.TabIndex = 4;
            this.autoDetectCheckBox.Text = "Always on top";
            this.autoDetectCheckBox.CheckedChanged += new System.EventHandler(this.OnCheckBoxChanged);
            // 
            // helpLinkLabel
            // 
            this.helpLinkLabel.AutoSize = true;
            this.helpLinkLabel.Location = new System.Drawing.Point(150, 102);
            this.helpLinkLabel.Name = "helpLinkLabel";
            this.helpLinkLabel.TabIndex = 5;
            this.helpLinkLabel.Text = "Service";
            this.helpLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnStatusLinkClicked);
            // 
            // websiteLinkLabel
            // 
            this.websiteLinkLabel.AutoSize = true;
            this.websiteLinkLabel.Location = new System.Drawing.Point(210, 102);
            this.websiteLinkLabel.Name = "websiteLinkLabel";
            this.websiteLinkLabel.TabIndex = 6;
            this.websiteLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnBrowserToggleClicked);
            // 
            // previewBrowser
            // 
            this.previewBrowser.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.previewBrowser.Location = new System.Drawing.Point(8, 124);
            this.previewBrowser.Name = "previewBrowser";
            this.previewBrowser.Size = new System.Drawing.Size(668, 628);
            // 
            // openFileDialog
            // 
            this.openFileDialog.Filter = "Firmware files (*.bin)|*.bin|All files (*.*)|*.*";
            // 
            // saveFileDialog
            // 
            this.saveFileDialog.DefaultExt = "bin";
            this.saveFileDialog.Filter = "Firmware files (*.bin)|*.bin|All files (*.*)|*.*";
            // 
            // refreshTimer
            // 
            this.refreshTimer.Interval = 1000;
            this.refreshTimer.Tick += new System.EventHandler(this.OnElapsedTick);
            // 
            // ML2Mini
            // 
            this.ClientSize = new System.Drawing.Size(288, 126);
            this.Controls.Add(this.ecuTypeLabel);
            this.Controls.Add(this.itemComboBox);
            this.Controls.Add(this.connectButton);
            this.Controls.Add(this.browseButton);
            this.Controls.Add(this.exportButton);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.elapsedLabel);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.autoDetectCheckBox);
            this.Controls.Add(this.helpLinkLabel);
            this.Controls.Add(this.websiteLinkLabel);
            this.Controls.Add(this.previewBrowser);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "ML2Mini";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
