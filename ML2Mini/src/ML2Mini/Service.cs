/*
 * Shows the license state of an attached device and lets the user apply a new license file or save
 * a diagnostic log. On load, the mode flag passed to the constructor picks the path: in one mode
 * the device panel is disabled and the log tab is shown, otherwise CheckDevices reads the device
 * and fills the serial-number and license-state labels. CheckDevices and the license-apply handler
 * follow the same sequence: initialize the device interface in shared mode to read a GUID, release
 * it, then open the device by that GUID and close it when done. Applying a valid license runs the
 * load routine again so the labels refresh. Log export adds exchange-storage XML from the
 * connection control when one exists, then writes everything through a log helper.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using DiscoAPILib;
using ServiceAPILib;

namespace ML2Mini
{
    public class Service : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.OpenFileDialog zipFileOpenDialog;
        private System.Windows.Forms.SaveFileDialog logFileSaveDialog;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage checkLicensePageTab;
        private System.Windows.Forms.TabPage openCarPageTab;
        private System.Windows.Forms.LinkLabel logFilesLink;
        private System.Windows.Forms.Panel openedDeviceInfoPanel;
        private System.Windows.Forms.Label deviceSNCaptionLabel;
        private System.Windows.Forms.LinkLabel zipFileOpenButton;
        private System.Windows.Forms.Label licenseStateCaptionLabel;
        private System.Windows.Forms.LinkLabel openCarProblemsLink;
        private System.Windows.Forms.Label licenseFileStatusLabel;
        private System.Windows.Forms.Label deviceSNLabel;
        private System.Windows.Forms.StatusStrip ML2miniStatusStrip;

        /// <summary>
        /// Set once in the constructor and read only by Load_StartProcess; when true, the device is
        /// never queried at load and the license panel stays disabled.
        /// </summary>
        private bool _openedDeviceMode = false;

        /// <summary>
        /// May be null; ExportLogFile then writes the log without the exchange storage section.
        /// </summary>
        CarAPILib.IConnectionControl _connectionControl;

        public Service(bool openedDeviceMode, CarAPILib.IConnectionControl connectionControl)
        {
            // Assigning the fields after building the controls is fine, because the Load handler
            // that reads them only runs when the form is shown.
            InitializeComponent();

            _connectionControl = connectionControl;

            _openedDeviceMode = openedDeviceMode;
        }


        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on explicit disposal; on the finalizer path
            // only the base class cleans up.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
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
            this.zipFileOpenDialog = new System.Windows.Forms.OpenFileDialog();
            this.logFileSaveDialog = new System.Windows.Forms.SaveFileDialog();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.checkLicensePageTab = new System.Windows.Forms.TabPage();
            this.openedDeviceInfoPanel = new System.Windows.Forms.Panel();
            this.deviceSNCaptionLabel = new System.Windows.Forms.Label();
            this.zipFileOpenButton = new System.Windows.Forms.LinkLabel();
            this.licenseStateCaptionLabel = new System.Windows.Forms.Label();
            this.openCarProblemsLink = new System.Windows.Forms.LinkLabel();
            this.licenseFileStatusLabel = new System.Windows.Forms.Label();
            this.deviceSNLabel = new System.Windows.Forms.Label();
            this.openCarPageTab = new System.Windows.Forms.TabPage();
            this.ML2miniStatusStrip = new System.Windows.Forms.StatusStrip();
            this.logFilesLink = new System.Windows.Forms.LinkLabel();
            this.tabControl1.SuspendLayout();
            this.checkLicensePageTab.SuspendLayout();
            this.openedDeviceInfoPanel.SuspendLayout();
            this.openCarPageTab.SuspendLayout();
            this.SuspendLayout();
            // 
            // zipFileOpenDialog
            // 
            this.zipFileOpenDialog.FileName = "openFileDialog1";
            this.zipFileOpenDialog.Filter = "License files (*.xml)|*.xml|All files (*.*)|*.*";
            // 
            // logFileSaveDialog
            // 
            this.logFileSaveDialog.DefaultExt = "txt";
            this.logFileSaveDialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.checkLicensePageTab);
            this.tabControl1.Controls.Add(this.openCarPageTab);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(486, 126);
            this.tabControl1.TabIndex = 7;
            // 
            // checkLicensePageTab
            // 
            this.checkLicensePageTab.Controls.Add(this.openedDeviceInfoPanel);
            this.checkLicensePageTab.Location = new System.Drawing.Point(4, 22);
            this.checkLicensePageTab.Name = "checkLicensePageTab";
            this.checkLicensePageTab.Padding = new System.Windows.Forms.Padding(3);
            this.checkLicensePageTab.Size = new System.Drawing.Size(478, 100);
            this.checkLicensePageTab.TabIndex = 0;
            this.checkLicensePageTab.Text = "Update license";
            this.checkLicensePageTab.UseVisualStyleBackColor = true;
            // 
            // openedDeviceInfoPanel
            // 
            this.openedDeviceInfoPanel.Controls.Add(this.deviceSNCaptionLabel);
            this.openedDeviceInfoPanel.Controls.Add(this.zipFileOpenButton);
            this.openedDeviceInfoPanel.Controls.Add(this.licenseStateCaptionLabel);
            this.openedDeviceInfoPanel.Controls.Add(this.openCarProblemsLink);
            this.openedDeviceInfoPanel.Controls.Add(this.licenseFileStatusLabel);
            this.openedDeviceInfoPanel.Controls.Add(this.deviceSNLabel);
            this.openedDeviceInfoPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.openedDeviceInfoPanel.Location = new System.Drawing.Point(3, 3);
            this.openedDeviceInfoPanel.Name = "openedDeviceInfoPanel";
            this.openedDeviceInfoPanel.Size = new System.Drawing.Size(472, 94);
            this.openedDeviceInfoPanel.TabIndex = 0;
            // 
            // deviceSNCaptionLabel
            // 
            this.deviceSNCaptionLabel.AutoSize = true;
            this.deviceSNCaptionLabel.Location = new System.Drawing.Point(5, 9);
            this.deviceSNCaptionLabel.Name = "deviceSNCaptionLabel";
            this.deviceSNCaptionLabel.Size = new System.Drawing.Size(150, 13);
            this.deviceSNCaptionLabel.TabIndex = 8;
            this.deviceSNCaptionLabel.Text = "Device serial number:";
            // 
            // zipFileOpenButton
            // 
            this.zipFileOpenButton.AutoSize = true;
            this.zipFileOpenButton.Location = new System.Drawing.Point(166, 55);
            this.zipFileOpenButton.Name = "zipFileOpenButton";
            this.zipFileOpenButton.Size = new System.Drawing.Size(147, 13);
            this.zipFileOpenButton.TabIndex = 11;
            this.zipFileOpenButton.TabStop = true;
            this.zipFileOpenButton.Text = "Choose another file...";
            this.zipFileOpenButton.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.zipFileOpenButton_LinkClicked);
            // 
            // licenseStateCaptionLabel
            // 
            this.licenseStateCaptionLabel.AutoSize = true;
            this.licenseStateCaptionLabel.Location = new System.Drawing.Point(5, 31);
            this.licenseStateCaptionLabel.Name = "licenseStateCaptionLabel";
            this.licenseStateCaptionLabel.Size = new System.Drawing.Size(150, 13);
            this.licenseStateCaptionLabel.TabIndex = 6;
            this.licenseStateCaptionLabel.Text = "License state:";
            // 
            // openCarProblemsLink
            // 
            this.openCarProblemsLink.AutoSize = true;
            this.openCarProblemsLink.Location = new System.Drawing.Point(5, 55);
            this.openCarProblemsLink.Name = "openCarProblemsLink";
            this.openCarProblemsLink.Size = new System.Drawing.Size(148, 13);
            this.openCarProblemsLink.TabIndex = 10;
            this.openCarProblemsLink.TabStop = true;
            this.openCarProblemsLink.Text = "Contact service department";
            this.openCarProblemsLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.openCarProblemsLink_LinkClicked);
            // 
            // licenseFileStatusLabel
            // 
            this.licenseFileStatusLabel.AutoSize = true;
            this.licenseFileStatusLabel.Location = new System.Drawing.Point(161, 31);
            this.licenseFileStatusLabel.Name = "licenseFileStatusLabel";
            this.licenseFileStatusLabel.Size = new System.Drawing.Size(10, 13);
            this.licenseFileStatusLabel.TabIndex = 7;
            this.licenseFileStatusLabel.Text = "-";
            // 
            // deviceSNLabel
            // 
            this.deviceSNLabel.AutoSize = true;
            this.deviceSNLabel.Location = new System.Drawing.Point(161, 9);
            this.deviceSNLabel.Name = "deviceSNLabel";
            this.deviceSNLabel.Size = new System.Drawing.Size(10, 13);
            this.deviceSNLabel.TabIndex = 9;
            this.deviceSNLabel.Text = "-";
            // 
            // openCarPageTab
            // 
            this.openCarPageTab.Controls.Add(this.ML2miniStatusStrip);
            this.openCarPageTab.Controls.Add(this.logFilesLink);
            this.openCarPageTab.Location = new System.Drawing.Point(4, 22);
            this.openCarPageTab.Name = "openCarPageTab";
            this.openCarPageTab.Padding = new System.Windows.Forms.Padding(3);
            this.openCarPageTab.Size = new System.Drawing.Size(478, 100);
            this.openCarPageTab.TabIndex = 1;
            this.openCarPageTab.Text = "Check data integrity";
            this.openCarPageTab.UseVisualStyleBackColor = true;
            // 
            // ML2miniStatusStrip
            // 
            this.ML2miniStatusStrip.Location = new System.Drawing.Point(3, 75);
            this.ML2miniStatusStrip.Name = "ML2miniStatusStrip";
            this.ML2miniStatusStrip.Size = new System.Drawing.Size(472, 22);
            this.ML2miniStatusStrip.TabIndex = 8;
            this.ML2miniStatusStrip.Text = "ML2miniStatusStrip";
            this.ML2miniStatusStrip.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.ML2miniStatusStrip_ItemClicked);
            // 
            // logFilesLink
            // 
            this.logFilesLink.AutoSize = true;
            this.logFilesLink.Location = new System.Drawing.Point(170, 35);
            this.logFilesLink.Name = "logFilesLink";
            this.logFilesLink.Size = new System.Drawing.Size(120, 13);
            this.logFilesLink.TabIndex = 7;
            this.logFilesLink.TabStop = true;
            this.logFilesLink.Text = "Save log file...";
            this.logFilesLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.logFilesLink_LinkClicked);
            // 
            // Service
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(486, 126);
            this.Controls.Add(this.tabControl1);
            this.Name = "Service";
            this.Text = "ML2mini";
            this.Load += new System.EventHandler(this.Load_StartProcess);
            this.tabControl1.ResumeLayout(false);
            this.checkLicensePageTab.ResumeLayout(false);
            this.openedDeviceInfoPanel.ResumeLayout(false);
            this.openedDeviceInfoPanel.PerformLayout();
            this.openCarPageTab.ResumeLayout(false);
            this.openCarPageTab.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Select the start tab and check the device.
        /// </summary>
        private void Load_StartProcess(object sender, EventArgs e)
        {
            if (_openedDeviceMode)
            {
                openedDeviceInfoPanel.Enabled = false;
                // The TabPages string indexer matches a page's Name, which InitializeComponent
                // sets to these exact strings, so renaming a page breaks the lookup.
                tabControl1.SelectedTab = tabControl1.TabPages["openCarPageTab"];
            }
            else
            {
                // CheckDevices may return early after showing a message; the panel is still
                // enabled and the license tab selected, so the user can still pick a license file.
                CheckDevices();
                openedDeviceInfoPanel.Enabled = true;
                tabControl1.SelectedTab = tabControl1.TabPages["checkLicensePageTab"];
            }
        }

        /// <summary>
        /// Check all devices.
        /// </summary>
        private void CheckDevices()
        {
            IDevice discoDevice;
            string errorCode;
            string deviceIndex;
            byte[] guid;
            CoSenselockUtilityClass ML2miniDevice;
            string licenseInfo;
            bool showSerial;

            // errorCode and deviceIndex are passed by ref so InitEx can write into them; errorCode
            // is what the failure message shows.
            discoDevice = new CoDiscoAPIClass();
            errorCode = "";
            deviceIndex = "0";

            if (!discoDevice.InitEx(ref errorCode, ref deviceIndex, DeviceOpenMode.DeviceOpenMode_Shared, default(DeviceUpdateMode)))
            {
                MessageBox.Show("Failed to initialize device interface: " + errorCode + "\r\nCheck cables connection.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            // The GUID is copied out before Uninit releases the interface, and that GUID is then
            // used to open the device through the second library.
            guid = (byte[])discoDevice.GUID;
            discoDevice.Uninit();

            ML2miniDevice = new CoSenselockUtilityClass();

            // Any exception from Open becomes a generic message; no Close is attempted on either
            // failure path, since the device was never opened.
            try
            {
                if (!ML2miniDevice.Open(guid))
                {
                    MessageBox.Show("Failed to open IHU ML2mini device. Check cables connection.");
                    return;
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Internal error");
                return;
            }

            licenseInfo = "";

            // Each listed state shows the serial, and only the valid state appends " ;" plus the
            // update index; the default case hides the serial.
            switch (ML2miniDevice.LicenseFileState)
            {
                case LicenseFileStateInfo.LicenseFileState_NoLicenseFile:
                    licenseFileStatusLabel.Text = "No License file was uploaded, open 'Update License' tab to upload";
                    showSerial = true;
                    break;
                case LicenseFileStateInfo.LicenseFileState_TimeOutSinceLastUpdateExpired:
                    licenseFileStatusLabel.Text = "License time frame is expired. Load new license for this device";
                    showSerial = true;
                    break;
                case LicenseFileStateInfo.LicenseFileState_InvalidHardwareKey:
                    licenseFileStatusLabel.Text = "Found license file is for another ML2mini device. Open with appropriate device or load license for this device";
                    showSerial = true;
                    break;
                case LicenseFileStateInfo.LicenseFileState_Ok:
                    licenseFileStatusLabel.Text = "License is valid";
                    licenseInfo = " ;" + ML2miniDevice.LicenseFileUpdateIndex;
                    showSerial = true;
                    break;
                default:
                    licenseFileStatusLabel.Text = "No License found!";
                    showSerial = false;
                    break;
            }

            if (showSerial)
            {
                // Each serial byte becomes two uppercase hex digits with no separator; for
                // example, bytes 0x0A and 0xFF with update index 3 give "0AFF ;3".
                deviceSNLabel.Text = String.Join("", Array.ConvertAll((byte[])ML2miniDevice.deviceSerial, delegate (byte b) { return b.ToString("X2"); })) + licenseInfo;
            }
            else
            {
                deviceSNLabel.Text = "-";
            }

            ML2miniDevice.Close();
        }

        /// <summary>
        /// Show support information and copy the device serial number to clipboard.
        /// </summary>
        private void openCarProblemsLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            string supportText;

            // "-" is the placeholder set by the designer and by CheckDevices when no serial is
            // shown, so generic instructions appear instead of copying anything.
            if (deviceSNLabel.Text == "-")
            {
                MessageBox.Show("Login at your distributor web page and navigate to Manage->Licenses section. Use license search or read instruction for further steps. ML2Mini license site address is here:\r\nhttp://www.license-portal.example\r\n\r\nService support: +1 (555) 010-0100");
                return;
            }

            supportText = "ML2mini S/N: " + deviceSNLabel.Text + "\r\n";
            // The copied text is the whole label, including the " ;index" suffix when the license
            // is valid.
            Clipboard.SetText(supportText);
            MessageBox.Show("Following data was copied to clipboard, send it to service department:\r\n" + supportText);
        }

        private void ML2miniStatusStrip_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
        }

        /// <summary>
        /// Lets the user pick a license file, checks it against the connected device, and uploads
        /// it if the check passes; the device is opened the same way as in CheckDevices.
        /// </summary>
        private void zipFileOpenButton_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            IDevice discoDevice;
            string errorCode;
            string deviceIndex;
            byte[] guid;
            CoSenselockUtilityClass ML2miniDevice;
            MSXML2.IXMLDOMDocument licenseDocument;

            // A cancelled dialog returns before the device interface is touched.
            if (DialogResult.OK != zipFileOpenDialog.ShowDialog())
            {
                return;
            }

            discoDevice = new CoDiscoAPIClass();
            errorCode = "";
            deviceIndex = "0";

            if (!discoDevice.InitEx(ref errorCode, ref deviceIndex, DeviceOpenMode.DeviceOpenMode_Shared, default(DeviceUpdateMode)))
            {
                MessageBox.Show("Failed to initialize device interface: " + errorCode + "\r\nCheck cables connection.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            guid = (byte[])discoDevice.GUID;
            discoDevice.Uninit();

            ML2miniDevice = new CoSenselockUtilityClass();

            try
            {
                if (!ML2miniDevice.Open(guid))
                {
                    MessageBox.Show("Failed to open IHU ML2mini device. Check cables connection.");
                    return;
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Internal error");
                return;
            }

            licenseDocument = new MSXML2.DOMDocumentClass();
            // With resolveExternals off, the parser does not load external DTDs or entities
            // referenced by the chosen file.
            licenseDocument.resolveExternals = false;

            try
            {
                // An exception while loading closes the already opened device before returning.
                licenseDocument.load(zipFileOpenDialog.FileName);
            }
            catch (Exception)
            {
            MessageBox.Show("Failed to parse license file.");
            ML2miniDevice.Close();
            return;
            }

            // The node handed to the device is the document's first child, so the check sees
            // whatever node comes first in the file.
            LicenseFileStateInfo licenseFileState = ML2miniDevice.CheckUpdateFile((ServiceAPILib.IXMLDOMNode)licenseDocument.firstChild);

            switch (licenseFileState)
            {
                case LicenseFileStateInfo.LicenseFileState_InvalidLicenseFileFormat:
                    MessageBox.Show("Invalid or damaged license file");
                    break;
                case LicenseFileStateInfo.LicenseFileState_InvalidHardwareKey:
                    MessageBox.Show("License file is for another ML2mini device. Please, contact service provider for correct license");
                    break;
                case LicenseFileStateInfo.LicenseFileState_NoLicenseFile:
                    MessageBox.Show("License file doesn't contain a license");
                    break;
                case LicenseFileStateInfo.LicenseFileState_Ok:
                    break;
                default:
                    MessageBox.Show("License file is not valid for current device! \r\nCheck the cables connection, restart the application. \r\nContact service provider and ask for new license if the device is correct.");
                    break;
            }

            // Only a passing check uploads; on every other result the switch above has already
            // shown a message, and the device is just closed.
            if (licenseFileState == LicenseFileStateInfo.LicenseFileState_Ok)
            {
                ML2miniDevice.UploadUpdate((ServiceAPILib.IXMLDOMNode)licenseDocument.firstChild);
                // The device is closed before Load_StartProcess because CheckDevices opens it
                // again to read the new state.
                ML2miniDevice.Close();

                // Both arguments may be null, because Load_StartProcess does not use its sender or
                // event arguments.
                Load_StartProcess(null, null);

                MessageBox.Show("License file successfully applied!");
            }
            else
            {
                ML2miniDevice.Close();
            }
        }

        private void logFilesLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            string fileName;

            // A right-click skips the save dialog, writes the log to a fixed temp file and opens
            // it.
            if (e.Button == MouseButtons.Right)
            {
                SaveAndOpenLogFile();
                return;
            }

            if (DialogResult.OK != logFileSaveDialog.ShowDialog())
            {
                return;
            }

            fileName = logFileSaveDialog.FileName;
            ExportLogFile(fileName);
            MessageBox.Show("Log file saved: " + fileName, "ML2mini");
        }

        public void SaveAndOpenLogFile()
        {
            // If TEMP is unset, concatenating null yields "\openCar.txt", a path at the root of
            // the current drive.
            string fileName = Environment.GetEnvironmentVariable("TEMP") + "\\openCar.txt";

            ExportLogFile(fileName);
            // Process.Start with a document path opens it in the program associated with .txt
            // files.
            Process.Start(fileName);
        }

        private void ExportLogFile(string fileName)
        {
            ILogHelper logHelper = new CoLogHelperClass();

            if (_connectionControl != null)
            {
                // The connection's exchange storage is cast through its interfaces and exported to
                // an XML node, whose xml text becomes the posted data.
                CarExchangeStorageLib.IXMLDOMNode storageNode = (CarExchangeStorageLib.IXMLDOMNode)((CarExchangeStorageLib.IExchangeStorage)((CarAPILib.IExchange)_connectionControl.Exchange).exchangeStorage).ExportToXML();
                // The true flag only affects GetPreamble; GetBytes does not add a byte-order mark
                // to the posted bytes.
                UTF8Encoding encoding = new UTF8Encoding(true);
                logHelper.PostData("ExchangeStorage", encoding.GetBytes("Exchange storage:\r\n" + storageNode.xml));
            }

            // The file is written whether or not exchange storage data was posted.
            logHelper.ExportToFile(fileName);
        }
    }
}
