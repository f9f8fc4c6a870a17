/*
 * Shows a WinForms window that lists engine control unit types in a combo box, marks which ones
 * the licence on a USB dongle allows, and connects or disconnects a car API session for the chosen
 * type. The constructor builds the window title from an XML settings file, then fills the list,
 * reads the dongle, lays out the browser and selects an item, in that order. Dongle availability
 * is applied to items that already exist, so the list must be filled first. The list is flat: each
 * group header item is added just before its members, and each member holds a reference to that
 * header. carApi, connectionControl, sequenceExecutor and isReady are static, so every instance of
 * this form shares them. The start button toggles on carApi.IsConnected: it disconnects when a
 * session is open and otherwise connects with the selected type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml;

using CarAPIUtilities;
using CarAPILib;
using ECUConfiguratorLib;

namespace ML2Mini
{
    public partial class ML2Mini : Form
    {
        #region Private Members

        static bool isReady = false;
        /// <summary>
        /// Starts as the default title and is overwritten in the constructor once the settings file
        /// has been tried.
        /// </summary>
        private string windowTitle = MessageStrings.StringTable.GetString(9970);
        private ServiceAPILib.CoLogHelper logHelper = new ServiceAPILib.CoLogHelperClass();
        private Stopwatch stopwatch = new Stopwatch();
        private ECUHelper ecuHelper;
        /// <summary>
        /// Static, so the connection state it reports through IsConnected outlives any one form and
        /// decides what OnStartClick does.
        /// </summary>
        static CarAPIUtilities.CarAPIUtilities carApi = new CarAPIUtilities.CarAPIUtilities();
        static IConnectionControl connectionControl;
        static CoSequenceExecutor sequenceExecutor;
        private Dictionary<int, DataEntry> responseEntries = new Dictionary<int, DataEntry>();
        private List<CarExchangeStorageLib.IExchangeStorage> exchangeStorages;
        private int currentIndex;
        private bool isBusy;

        private System.ComponentModel.IContainer components;
        private Button connectButton;
        private Label statusLabel;
        private ProgressBar progressBar;
        private Button browseButton;
        private OpenFileDialog openFileDialog;
        private ComboBox itemComboBox;
        private Label ecuTypeLabel;
        private Label messageLabel;
        private CheckBox autoDetectCheckBox;
        private LinkLabel helpLinkLabel;
        private WebBrowser previewBrowser;
        private LinkLabel websiteLinkLabel;
        private Button exportButton;
        private SaveFileDialog saveFileDialog;
        private Label elapsedLabel;
        private Timer refreshTimer;

        #endregion


        #region Public Methods

        public ML2Mini()
        {
            this.InitializeComponent();

            // string.Concat inserts no path separator, so the path is joined exactly as the table
            // entry gives it after the application data folder.
            string settingsPath = string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), MessageStrings.StringTable.GetString(10048));
            XmlDocument document = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities that the settings
            // file refers to.
            document.XmlResolver = null;
            // A missing file, an XML parse error, or a SelectSingleNode that finds nothing (then
            // InnerText throws on null) all end in the catch. Each of these leaves the default
            // title.
            try
            {
                document.Load(settingsPath);
                this.windowTitle = string.Concat(MessageStrings.StringTable.GetString(10112),
                    document.SelectSingleNode(MessageStrings.StringTable.GetString(10150)).InnerText);
            }
            catch (Exception)
            {
                this.windowTitle = MessageStrings.StringTable.GetString(9970);
            }
            this.Text = this.windowTitle;

            // PopulateEcuList must run before InitializeDevice, which walks the combo box items to
            // set their availability.
            this.PopulateEcuList();
            this.InitializeDevice();
            this.UpdateBrowserLayout(false);
            this.SelectMatchingItem();
        }

        #endregion

        #region Private Methods

        #region ECU Type Combobox Handling

        private void PopulateEcuList()
        {
            // Clearing first keeps a repeated call from adding every entry twice.
            this.itemComboBox.Items.Clear();

            #region ME17.9.7

            // This single variable is reused for every header up to M86. Each member captures
            // whichever header it holds when that member is added, so members must stay right
            // after their own header's assignment.
            ComboBoxItem group = null;
            // The value 65535 marks a header rather than a licensable module, and GroupItem on the
            // next line flags it as such.
            group = new ComboBoxItem(MessageStrings.StringTable.GetString(10268), ECUHelper.ECUType.GROUP_M_opE_17_9_7_op1, 65535, false, MessageStrings.StringTable.GetString(10298), null);
            group.GroupItem = true;
            this.itemComboBox.Items.Add(group);
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(10346), ECUHelper.ECUType.ME17_9_7_VAZ, 0, false, MessageStrings.StringTable.GetString(10374), group));
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(10456), ECUHelper.ECUType.ME17_9_7_UAZ_M_E3, 0, false, MessageStrings.StringTable.GetString(10374), group));
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(10488), ECUHelper.ECUType.ME17_9_7_UAZ_ME_E3, 0, false, MessageStrings.StringTable.GetString(10374), group));
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(10522), ECUHelper.ECUType.ME17_9_7_UAZ_M_ME_E4, 0, false, MessageStrings.StringTable.GetString(10374), group));
            // This entry's third argument is 4, while the other members of this group use 0.
            // Entries in later groups also share numbers: all M74 items use 5, and the M75, Mikas
            // 12 and M86 items all use 6.
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(10560), ECUHelper.ECUType.ME17_9_71, 4, false, MessageStrings.StringTable.GetString(10582), group));

            #endregion
            #region M7.9.7 / EMS3132 / M7.9.8

            // These three entries pass null as the parent and no header is added for them, so they
            // stand on their own in the list.
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(10640), ECUHelper.ECUType.M7_9_7, 1, false, MessageStrings.StringTable.GetString(10658), null));
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(10738), ECUHelper.ECUType.EMS3132, 2, false, MessageStrings.StringTable.GetString(10756), null));
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(10816), ECUHelper.ECUType.M7_9_8, 3, false, MessageStrings.StringTable.GetString(10838), null));

            #endregion
            #region M74

            group = new ComboBoxItem(MessageStrings.StringTable.GetString(10898), ECUHelper.ECUType.GROUP_M74_op5_opCAN, 65535, false, MessageStrings.StringTable.GetString(10298), null);
            group.GroupItem = true;
            this.itemComboBox.Items.Add(group);
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(10942), ECUHelper.ECUType.M74_orCAN, 5, false, MessageStrings.StringTable.GetString(10962), group));
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(11018), ECUHelper.ECUType.M74_5, 5, false, MessageStrings.StringTable.GetString(11032), group));
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(11096), ECUHelper.ECUType.M74_5_CAN, 5, false, MessageStrings.StringTable.GetString(11032), group));
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(11118), ECUHelper.ECUType.M74_5_Repair, 5, false, MessageStrings.StringTable.GetString(11166), group));

            #endregion
            #region M75

            group = new ComboBoxItem(MessageStrings.StringTable.GetString(9254), ECUHelper.ECUType.GROUP_M75, 65535, false, MessageStrings.StringTable.GetString(10298), null);
            group.GroupItem = true;
            this.itemComboBox.Items.Add(group);
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(9254), ECUHelper.ECUType.M75, 6, false, MessageStrings.StringTable.GetString(11244), group));
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(11294), ECUHelper.ECUType.M75_Repair, 6, false, MessageStrings.StringTable.GetString(11338), group));

            #endregion
            #region Mikas 12

            group = new ComboBoxItem(MessageStrings.StringTable.GetString(11396), ECUHelper.ECUType.GROUP_Mikas12, 65535, false, MessageStrings.StringTable.GetString(10298), null);
            group.GroupItem = true;
            this.itemComboBox.Items.Add(group);
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(11396), ECUHelper.ECUType.Mikas12, 6, false, MessageStrings.StringTable.GetString(11416), group));
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(11468), ECUHelper.ECUType.Mikas12_Repair, 6, false, MessageStrings.StringTable.GetString(11522), group));

            #endregion
            #region M86

            group = new ComboBoxItem(MessageStrings.StringTable.GetString(9282), ECUHelper.ECUType.GROUP_M86, 65535, false, MessageStrings.StringTable.GetString(10298), null);
            group.GroupItem = true;
            this.itemComboBox.Items.Add(group);
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(11588), ECUHelper.ECUType.M86_NoProtect, 6, false, MessageStrings.StringTable.GetString(11620), group));
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(11664), ECUHelper.ECUType.M86_Protect, 6, false, MessageStrings.StringTable.GetString(11620), group));
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(11696), ECUHelper.ECUType.M86_Protect_Repair, 6, false, MessageStrings.StringTable.GetString(11740), group));

            #endregion
            #region Delphi MR140 and Delphi HV240

            // The Delphi header uses its own variable rather than reusing group. Its four members,
            // MR140 and HV240 and their repair variants, all pass 7.
            ComboBoxItem ecudelphi = new ComboBoxItem(MessageStrings.StringTable.GetString(11798), ECUHelper.ECUType.GROUP_Delphi, 65535, false, MessageStrings.StringTable.GetString(10298), null);
            ecudelphi.GroupItem = true;
            this.itemComboBox.Items.Add(ecudelphi);
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(11814), ECUHelper.ECUType.Delphi_MR140, 7, false, MessageStrings.StringTable.GetString(11828), ecudelphi));
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(11876), ECUHelper.ECUType.Delphi_HV240, 7, false, MessageStrings.StringTable.GetString(11890), ecudelphi));
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(11938), ECUHelper.ECUType.Delphi_MR140_Repair, 7, false, MessageStrings.StringTable.GetString(11986), ecudelphi));
            this.itemComboBox.Items.Add(new ComboBoxItem(MessageStrings.StringTable.GetString(12048), ECUHelper.ECUType.Delphi_HV240_Repair, 7, false, MessageStrings.StringTable.GetString(12096), ecudelphi));

            #endregion
        }
        #endregion

        #region USB Device
        /// <summary>
        /// Availability is reset to false for every item, headers included. An early return then
        /// leaves the whole list unavailable.
        /// </summary>
        private void InitializeDevice()
        {
            for (int i = 0; i < this.itemComboBox.Items.Count; i++)
            {
                ComboBoxItem p = (ComboBoxItem)(this.itemComboBox.Items[i]);
                p.Available = false;
            }

            DiscoAPILib.IDevice dongle = new DiscoAPILib.CoDiscoAPIClass();
            string vendor = MessageStrings.StringTable.GetString(12158);
            string msg = MessageStrings.StringTable.GetString(12172);

            // If the dongle cannot be opened, the method returns without a message, so every item,
            // headers included, stays unavailable.
            if (!dongle.InitEx(ref vendor, ref msg,
                DiscoAPILib.DeviceOpenMode.DEVICE_OPEN_MODE_VENDOR,
                DiscoAPILib.DeviceUpdateMode.DEVICE_UPDATE_MODE_VENDOR))
            {
                return;
            }

            // The dongle is closed right after its data is read, before that data is parsed.
            // Parsing therefore no longer depends on the device being open.
            byte[] data = (byte[])dongle.ReadData();
            dongle.Close();

            ServiceAPILib.CoSenselockUtilityClass sslUtil = new ServiceAPILib.CoSenselockUtilityClass();
            try
            {
                // A false result and a thrown exception show different string table messages. Both
                // return with every item still unavailable.
                if (!sslUtil.Load(data))
                {
                    MessageBox.Show(MessageStrings.StringTable.GetString(12178));
                    return;
                }
            }
            catch (Exception)
            {
                MessageBox.Show(MessageStrings.StringTable.GetString(12400));
                return;
            }

            // Group headers stay selectable; other entries follow the licence on the dongle
            for (int j = 0; j < this.itemComboBox.Items.Count; j++)
            {
                ComboBoxItem p2 = (ComboBoxItem)(this.itemComboBox.Items[j]);
                // Group headers are built with module id 65535 and GroupItem set. They are enabled
                // without a licence lookup, so a header is never checked against the dongle.
                if (p2.GroupItem)
                {
                    p2.Available = true;
                    continue;
                }
                // Hidden entries skip the lookup and keep the Available = false set in the first
                // loop.
                if (p2.IsHidden)
                {
                    continue;
                }
                // LicenseIndex is passed boxed as an object, and the returned flag becomes the
                // item's availability.
                p2.Available = sslUtil.IsModuleEnabled((object)p2.LicenseIndex);
            }

            sslUtil.Release();
        }

        #endregion

        #region Auto Form-Action Handlers
        /// <summary>
        /// Clicking start toggles the connection: it disconnects if carApi reports a session and
        /// connects otherwise. Any exception from either path is shown in a message box instead of
        /// escaping the event handler.
        /// </summary>
        private void OnStartClick(object sender, EventArgs e)
        {
            try
            {
                // The previous elapsed time is cleared at the start of every click, even when the
                // click goes no further than the selection check.
                this.elapsedLabel.Text = "";

                if (this.itemComboBox.SelectedItem == null)
                {
                    // With no item selected, neither connect nor disconnect runs, even when a
                    // session is open.
                    MessageBox.Show(MessageStrings.StringTable.GetString(12598));
                    return;
                }

                if (carApi.IsConnected)
                {
                    this.Disconnect();
                }
                else
                {
                    // The selected item's Value is cast to ECUHelper.ECUType, so every entry in
                    // the combo box must carry an ECUType for this cast to succeed.
                    this.ConnectDevice((ECUHelper.ECUType)((ComboBoxItem)this.itemComboBox.SelectedItem).Value);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        #endregion

        #endregion
    }
}
