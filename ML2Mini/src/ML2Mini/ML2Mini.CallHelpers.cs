using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Linq.Expressions;
using CarAPILib;
using CarAPIUtilities;
using CarExchangeStorageLib;
using ECUConfiguratorLib;
using DiscoAPILib;
using ServiceAPILib;

namespace ML2Mini
{
    /// <summary>
    /// Main window class.
    /// </summary>
    public partial class ML2Mini : Form
    {
        /// <summary>
        /// Each helper here takes plain object arguments and casts them to the expected type, so a
        /// wrong type throws InvalidCastException at the cast rather than at compile time.
        /// NoInlining keeps each one a separate method frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object SelectNode(object e, object o)
        {
            // SelectSingleNode returns null when the XPath matches nothing, so the result must be
            // checked before it goes to GetNodeValue.
            return ((System.Xml.XmlNode)e).SelectSingleNode((string)o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetNodeValue(object e)
        {
            // Value is null for element nodes; the text of an element sits in its child text node.
            return ((System.Xml.XmlNode)e).Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetControlText(object e, object o)
        {
            ((System.Windows.Forms.Control)e).Text = (string)o;
        }

        /// <summary>
        /// Returns a constant; the attribute keeps it a real call rather than a folded literal.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool GetTrue()
        {
            return(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool GetFalse()
        {
            return(false);
        }

        /// <summary>
        /// Returns the ObjectCollection that ClearComboItems, AddComboItem, GetComboItem and
        /// GetComboItemCount cast back to.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetComboItems(object e)
        {
            return ((System.Windows.Forms.ComboBox)e).Items;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ClearComboItems(object e)
        {
            ((System.Windows.Forms.ComboBox.ObjectCollection)e).Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetGroupItem(object e, bool value)
        {
            ((ML2Mini.ComboBoxItem)e).GroupItem = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int AddComboItem(object e, object o)
        {
            // Returns the index the item landed at, which for a sorted combo box is its sorted
            // position, not the count before adding.
            return ((System.Windows.Forms.ComboBox.ObjectCollection)e).Add(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetComboItem(object e, int o)
        {
            // An index outside 0..Count-1 throws ArgumentOutOfRangeException.
            return ((System.Windows.Forms.ComboBox.ObjectCollection)e)[o];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetItemAvailable(object e, bool value)
        {
            ((ML2Mini.ComboBoxItem)e).Available = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetComboItemCount(object e)
        {
            return ((System.Windows.Forms.ComboBox.ObjectCollection)e).Count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetDeviceGuid(object e)
        {
            return ((DiscoAPILib.IDevice)e).GUID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void UninitDevice(object e)
        {
            ((DiscoAPILib.IDevice)e).Uninit();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool OpenLicense(object e, object o)
        {
            return ((ServiceAPILib.CoSenselockUtilityClass)e).Open(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static System.Windows.Forms.DialogResult ShowMessage(object e)
        {
            return MessageBox.Show((string)e);
        }

        /// <summary>
        /// A null item, such as an empty selection from GetSelectedComboItem, passes the cast and
        /// then throws NullReferenceException on the property read; the same holds for the other
        /// ComboBoxItem accessors.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsPermanentlyAvailable(object e)
        {
            return ((ML2Mini.ComboBoxItem)e).PermanentlyAvailable;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsGroupItem(object e)
        {
            return ((ML2Mini.ComboBoxItem)e).GroupItem;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ushort GetLicenseIndex(object e)
        {
            return ((ML2Mini.ComboBoxItem)e).LicenseIndex;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ValidateLicense(object e, object o)
        {
            return ((ServiceAPILib.CoSenselockUtilityClass)e).CheckLicense(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CloseLicenseService(object e)
        {
            ((ServiceAPILib.CoSenselockUtilityClass)e).Close();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetSelectedComboItem(object e)
        {
            // Null when nothing is selected.
            return ((System.Windows.Forms.ComboBox)e).SelectedItem;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsDeviceOpened(object e)
        {
            return ((CarAPIUtilities.CarAPIUtilities)e).DeviceOpened();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetItemValue(object e)
        {
            return ((ML2Mini.ComboBoxItem)e).Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool OpenDeviceConnection(object e, CarAPILib.DeviceType deviceType, object o, object @as)
        {
            return ((CarAPIUtilities.CarAPIUtilities)e).OpenDevice(deviceType, (string)o, (string)@as);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool LoadEcuProtocol(object e, object o)
        {
            return ((ECUHelper)e).LoadProtocol((CarAPIUtilities.CarAPIUtilities)o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CloseDeviceConnection(object e)
        {
            ((CarAPIUtilities.CarAPIUtilities)e).CloseDevice();
        }

        /// <summary>
        /// These getters form a chain: IProtocolManager gives PrioritySender, that gives
        /// ConnectionControl, that gives Exchange, and that gives SequenceExecutor. Each one
        /// expects the type the previous one returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetPrioritySender(object e)
        {
            return ((CarAPILib.IProtocolManager)e).PrioritySender;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetConnectionControl(object e)
        {
            return ((CarAPILib.IPrioritySender)e).ConnectionControl;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetExchange(object e)
        {
            return ((CarAPILib.IConnectionControl)e).Exchange;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetSequenceExecutor(object e)
        {
            return ((CarAPILib.IExchange)e).SequenceExecutor;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ConnectDevice(object e)
        {
            return ((CarAPILib.IConnectionControl)e).Connect();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool DisconnectDevice(object e)
        {
            return ((CarAPILib.IConnectionControl)e).Disconnect();
        }

        /// <summary>
        /// Blocks the calling thread; on the UI thread the window stops repainting for the whole
        /// delay. Negative values other than -1 throw ArgumentOutOfRangeException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SleepMilliseconds(int e)
        {
            Thread.Sleep(e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static CarAPILib.ConnectionState GetConnectionState(object e)
        {
            return ((CarAPILib.IConnectionControl)e).ConnectionState;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetProtocol(object e)
        {
            return ((CarAPILib.IProtocolManager)e).Protocol;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetProtocolParameters(object e)
        {
            return ((ECUConfiguratorLib.IProtocol)e).Parameters;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetParameterGroups(object e)
        {
            return ((ECUConfiguratorLib.IParameters)e).GroupsList;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetExchangeGroupByName(object e, object o)
        {
            return ((ECUConfiguratorLib.IExchangeGroupsList)e).GetGroupByName((string)o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetGroupUnits(object e)
        {
            return ((ECUConfiguratorLib.IExchangeGroup)e).UnitsList;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetUnitsListItem(object e, uint o)
        {
            return ((ECUConfiguratorLib.IExchangeUnitsList)e).get_Items(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetUnitItem(object e, uint o)
        {
            return ((ECUConfiguratorLib.IExchangeUnit)e).get_Items(o);
        }

        /// <summary>
        /// The cast is to Dictionary&lt;int, DataEntry&gt; exactly; any other key or value type
        /// throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetDictionaryCount(object e)
        {
            return ((Dictionary<int, DataEntry>)e).Count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetResponseTag(object e, int o)
        {
            ((ECUConfiguratorLib.IResponseParameter)e).tag = o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetResponseTag(object e)
        {
            return ((ECUConfiguratorLib.IResponseParameter)e).tag;
        }

        /// <summary>
        /// A handler is detached only by passing an equal delegate to the matching Remove helper. A
        /// different instance leaves the first attached and firing. Removing one that was never
        /// added does nothing. The same pairing applies to the connection-state, sequence-step and
        /// sequence-complete handlers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddChangeValueHandler(object e, object o)
        {
            ((ECUConfiguratorLib._IResponseParameterEvents_Event)e).OnChangeValue += (ECUConfiguratorLib._IResponseParameterEvents_OnChangeValueEventHandler)o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static uint GetUnitCount(object e)
        {
            return ((ECUConfiguratorLib.IExchangeUnit)e).count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static uint GetUnitsListCount(object e)
        {
            return ((ECUConfiguratorLib.IExchangeUnitsList)e).count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveChangeValueHandler(object e, object o)
        {
            ((ECUConfiguratorLib._IResponseParameterEvents_Event)e).OnChangeValue -= (ECUConfiguratorLib._IResponseParameterEvents_OnChangeValueEventHandler)o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveResponseListener(object e, object o)
        {
            ((ECUConfiguratorLib.IResponseParameter)e).RemoveListener(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddResponseListener(object e, object o)
        {
            ((ECUConfiguratorLib.IResponseParameter)e).AddListener(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsResponseListened(object e)
        {
            return ((ECUConfiguratorLib.IResponseParameter)e).Listened;
        }

        /// <summary>
        /// Returns -1 when o is absent and 0 when o is empty. The comparison is culture-sensitive,
        /// and a null argument throws ArgumentNullException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int FindSubstringIndex(object e, object o)
        {
            return ((string)e).IndexOf((string)o);
        }

        /// <summary>
        /// A start of -1, as returned by a failed IndexOf, throws ArgumentOutOfRangeException. A
        /// start equal to the length returns an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object SubstringFrom(object e, int o)
        {
            return ((string)e).Substring(o);
        }

        /// <summary>
        /// The base must be 2, 8, 10 or 16, otherwise ArgumentException. For example ("1A", 16)
        /// gives 26. A null string gives 0. Outside base 10 the bits are read as two's complement,
        /// so ("FFFFFFFF", 16) gives -1 rather than overflowing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ParseIntWithBase(object e, int o)
        {
            return Convert.ToInt32((string)e, o);
        }

        /// <summary>
        /// Null elements are treated as empty strings.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatObjects(object e)
        {
            return String.Concat((object[])e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetAbbreviation(object e)
        {
            return ((ECUConfiguratorLib.IResponseParameter)e).Abbreviation;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatStrings(object e)
        {
            return String.Concat((string[])e);
        }

        /// <summary>
        /// Queues the delegate on the control's UI thread and returns at once. It throws
        /// InvalidOperationException if the control's handle has not been created yet.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object BeginInvokeDelegate(object e, object o)
        {
            return ((System.Windows.Forms.Control)e).BeginInvoke((System.Delegate)o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static CarAPILib.ProtocolType GetProtocolType(object e)
        {
            return ((CarAPILib.IConnectionControl)e).ProtocolType;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddConnectionStateHandler(object e, object o)
        {
            ((CarAPILib._IConnectionControlEvents_Event)e).OnChangeConnectionState += ( CarAPILib._IConnectionControlEvents_OnChangeConnectionStateEventHandler)o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddSequenceStepHandler(object e, object o)
        {
            ((CarAPILib._ISequenceExecutorEvents_Event)e).OnSequenceStep += ( CarAPILib._ISequenceExecutorEvents_OnSequenceStepEventHandler)o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddSequenceCompleteHandler(object e, object o)
        {
            ((CarAPILib._ISequenceExecutorEvents_Event)e).OnSequenceComplete += (CarAPILib._ISequenceExecutorEvents_OnSequenceCompleteEventHandler)o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveConnectionStateHandler(object e, object o)
        {
            ((CarAPILib._IConnectionControlEvents_Event)e).OnChangeConnectionState -= (CarAPILib._IConnectionControlEvents_OnChangeConnectionStateEventHandler)o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveSequenceStepHandler(object e, object o)
        {
            ((CarAPILib._ISequenceExecutorEvents_Event)e).OnSequenceStep -= ( CarAPILib._ISequenceExecutorEvents_OnSequenceStepEventHandler)o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveSequenceCompleteHandler(object e, object o)
        {
            ((CarAPILib._ISequenceExecutorEvents_Event)e).OnSequenceComplete -= (CarAPILib._ISequenceExecutorEvents_OnSequenceCompleteEventHandler)o;
        }

        /// <summary>
        /// Like SetControlText and SetProgressValue, this must run on the thread that created the
        /// control. From other threads, go through BeginInvokeDelegate.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetControlEnabled(object e, bool o)
        {
            ((System.Windows.Forms.Control)e).Enabled = o;
        }

        /// <summary>
        /// True for null or an empty string; whitespace alone counts as non-empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsStringEmpty(object e)
        {
            return String.IsNullOrEmpty((string)e);
        }

        /// <summary>
        /// A value outside the bar's Minimum..Maximum throws ArgumentOutOfRangeException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetProgressValue(object e, int o)
        {
            ((System.Windows.Forms.ProgressBar)e).Value = o;
        }

        /// <summary>
        /// The items are CarExchangeStorageLib.IExchangeStorage, while the Process*Sequence helpers
        /// cast their storage to CarAPILib.IExchangeStorage. An object passed to those must
        /// implement the latter.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetStorageListCount(object e)
        {
            return ((List<CarExchangeStorageLib.IExchangeStorage>)e).Count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static uint GetStorageCount(object e)
        {
            return ((CarExchangeStorageLib.IExchangeStorage)e).count;
        }

        /// <summary>
        /// Reset stops the stopwatch and zeroes it. Calling Start after it times from zero, while
        /// Stop alone keeps the elapsed time for the next Start.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ResetStopwatch(object e)
        {
            ((System.Diagnostics.Stopwatch)e).Reset();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void StartStopwatch(object e)
        {
            ((System.Diagnostics.Stopwatch)e).Start();
        }

        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so its handlers can touch controls
        /// directly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetTimerEnabled(object e, bool o)
        {
            ((System.Windows.Forms.Timer)e).Enabled = o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetStorageItem(object e, uint o)
        {
            return ((CarExchangeStorageLib.IExchangeStorage)e).get_Items(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Packet_PacketType GetPacketType(object e)
        {
            return ((IExchangeData)e).Type;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetExchangeData(object e)
        {
            return ((IScriptableExchangeData)e).exchangeData;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object CheckPowerSupplyStatus(object e)
        {
            return ((CarAPIUtilities.CarAPIUtilities)e).CheckPowerSupply();
        }

        /// <summary>
        /// Ordinal comparison; two nulls are equal, and a null never equals an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool AreStringsEqual(object e, object o)
        {
            return (string)e == (string)o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatThreeObjects(object e, object o, object @as)
        {
            return String.Concat(e, o, @as);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static byte GetEcuId(object e)
        {
            return ((IKWP2000)e).ecuID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static byte GetTesterId(object e)
        {
            return ((IKWP2000)e).TesterID;
        }

        /// <summary>
        /// KWP2000 takes byte ecu and tester ids, matching GetEcuId and GetTesterId. ISO-TP takes
        /// ushort ids from GetIsoEcuId and GetIsoTesterId.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ProcessKwpSequence(object e, object o, object @as, bool aw, byte ax, byte ay)
        {
            return ((IKWP2000Exchange)e).ProcessSequence((CarAPILib.IExchangeStorage)o, @as, aw, ax, ay);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ushort GetIsoEcuId(object e)
        {
            return ((IISO15765)e).ecuID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ushort GetIsoTesterId(object e)
        {
            return ((IISO15765)e).TesterID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ProcessIsotpSequence(object e, object o, object @as, bool aw, ushort ax, ushort ay)
        {
            return ((IISOTP)e).ProcessSequence((CarAPILib.IExchangeStorage)o, @as, aw, ax, ay);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ProcessScriptSequence(object e, object o, object @as, bool aw)
        {
            return ((IScriptExchange)e).ProcessSequence((CarAPILib.IExchangeStorage)o, @as, aw);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool AreStringsDifferent(object e, object o)
        {
            return (string)e != (string)o;
        }

        /// <summary>
        /// Like the other message and dialog helpers, this is modal and blocks until the user
        /// closes it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DialogResult ShowMessageWithButtons(object e, object o, MessageBoxButtons @as)
        {
            return MessageBox.Show((string)e, (string)o, @as);
        }

        /// <summary>
        /// A form shown with ShowDialog is not disposed when it closes; the caller disposes it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DialogResult ShowFormDialog(object e)
        {
            return ((System.Windows.Forms.Form)e).ShowDialog();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void StopStopwatch(object e)
        {
            ((System.Diagnostics.Stopwatch)e).Stop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DialogResult ShowMessageWithTitle(object e, object o)
        {
            return MessageBox.Show((string)e, (string)o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetControlText(object e)
        {
            return ((System.Windows.Forms.Control)e).Text;
        }

        /// <summary>
        /// Local wall-clock time, which can jump with clock or daylight-saving changes. The
        /// Stopwatch helpers measure durations.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DateTime GetCurrentTime()
        {
            return DateTime.Now;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatThreeStrings(object e, object o, object @as)
        {
            return String.Concat((string)e, (string)o, (string)@as);
        }

        /// <summary>
        /// Set before ShowCommonDialog to prefill the name. Read GetDialogFileName only after the
        /// dialog returns OK.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetDialogFileName(object e, object o)
        {
            ((System.Windows.Forms.FileDialog)e).FileName = (string)o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DialogResult ShowCommonDialog(object e)
        {
            return ((System.Windows.Forms.CommonDialog)e).ShowDialog();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetDialogFileName(object e)
        {
            return ((System.Windows.Forms.FileDialog)e).FileName;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object OpenFileForRead(object e)
        {
            // The returned FileStream holds the file open until the caller disposes it. A missing
            // path throws FileNotFoundException.
            return System.IO.File.OpenRead((string)e);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetDefaultEncoding()
        {
            // On .NET Framework this is the system ANSI code page, so the same bytes can decode
            // differently on another machine.
            return Encoding.Default;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetReaderStream(object e)
        {
            return ((System.IO.BinaryReader)e).BaseStream;
        }

        /// <summary>
        /// Returns a long, while ReadBytesFromReader takes an int, so a length above int.MaxValue
        /// cannot be passed without narrowing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static long GetStreamLength(object e)
        {
            return ((System.IO.Stream)e).Length;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ReadBytesFromReader(object e, int o)
        {
            // Returns fewer bytes than asked when the stream ends first, and an empty array at its
            // end.
            return ((System.IO.BinaryReader)e).ReadBytes(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetExceptionMessage(object e)
        {
            return ((System.Exception)e).Message;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void PostLogString(object e, LogStringType o, object @as)
        {
            ((ILogHelper)e).PostString(o, (string)@as);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void PostLogData(object e, object o, object @as)
        {
            ((ILogHelper)e).PostData((string)o, @as);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool LoadXmlDocument(object e, object o)
        {
            ((MSXML2.IXMLDOMDocument)e).resolveExternals = false;
            // resolveExternals is set before loading so the parse does not fetch external entities
            // or DTDs. loadXML reports a parse failure by returning false rather than throwing.
            return ((MSXML2.IXMLDOMDocument)e).loadXML((string)o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetFirstChild(object e)
        {
            // In an MSXML document the first child can be the XML declaration node rather than the
            // root element.
            return ((MSXML2.IXMLDOMDocument)e).firstChild;
        }
    }
}
