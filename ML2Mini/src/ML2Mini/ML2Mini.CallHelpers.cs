/*
 * Gathers static helpers that each cast their object arguments to one concrete type and forward to
 * a single member of it. The targets are WinForms controls and dialogs, ComboBoxItem entries, a
 * COM licence object, vehicle device and protocol interfaces, two XML APIs, and strings, files and
 * timing. The class holds no fields, so all state lives in the objects the caller passes. Protocol
 * access runs as a chain: IProtocolManager gives a priority sender, then a connection control,
 * then an exchange, then a sequence executor, and each getter takes the previous getter's result.
 * A wrong argument type throws InvalidCastException, and a null target throws
 * NullReferenceException when its member is used.
 */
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
        /// NoInlining, which every helper here carries, makes the JIT emit a real call to each
        /// method instead of copying its body into the caller. XPath results: the first matching
        /// node in document order, or null when nothing matches. A malformed expression throws
        /// XPathException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object SelectNode(object node, object xpath)
        {
            // Only System.Xml nodes are accepted. Nodes from the MSXML2 document used by
            // LoadXmlDocument are a different COM type and fail this cast.
            return ((System.Xml.XmlNode)node).SelectSingleNode((string)xpath);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetNodeValue(object node)
        {
            // XmlNode.Value is null for element and document nodes. Text, attribute, comment and
            // similar nodes return their content, so select a text() or @attribute node first when
            // the string itself is wanted.
            return ((System.Xml.XmlNode)node).Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetControlText(object control, object text)
        {
            ((System.Windows.Forms.Control)control).Text = (string)text;
        }

        /// <summary>
        /// Because inlining is disabled, callers receive true from a call instead of a constant the
        /// JIT could fold into their code.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool GetTrue()
        {
            return(true);
        }

        /// <summary>
        /// Same as GetTrue, but the call returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool GetFalse()
        {
            return(false);
        }

        /// <summary>
        /// The returned ObjectCollection is the live list owned by the combo box, so the Clear, Add
        /// and index helpers below change what the control shows immediately.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetComboItems(object comboBox)
        {
            return ((System.Windows.Forms.ComboBox)comboBox).Items;
        }

        /// <summary>
        /// Expects the collection from GetComboItems, not the combo box itself; passing the control
        /// throws InvalidCastException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ClearComboItems(object items)
        {
            ((System.Windows.Forms.ComboBox.ObjectCollection)items).Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetGroupItem(object item, bool value)
        {
            ((ML2Mini.ComboBoxItem)item).GroupItem = value;
        }

        /// <summary>
        /// Returns the index the item received, which is its position in the list and is also
        /// correct when the combo box is sorted. A null item throws ArgumentNullException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int AddComboItem(object items, object item)
        {
            return ((System.Windows.Forms.ComboBox.ObjectCollection)items).Add(item);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetComboItem(object items, int index)
        {
            // An index below zero or at or past GetComboItemCount throws
            // ArgumentOutOfRangeException. Example: with 3 items, valid indexes are 0, 1 and 2.
            return ((System.Windows.Forms.ComboBox.ObjectCollection)items)[index];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetItemAvailable(object item, bool value)
        {
            ((ML2Mini.ComboBoxItem)item).Available = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetComboItemCount(object items)
        {
            return ((System.Windows.Forms.ComboBox.ObjectCollection)items).Count;
        }

        /// <summary>
        /// GUID is read from the DiscoAPILib device interface as-is and returned boxed as object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetDeviceGuid(object device)
        {
            return ((DiscoAPILib.IDevice)device).GUID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void UninitDevice(object device)
        {
            ((DiscoAPILib.IDevice)device).Uninit();
        }

        /// <summary>
        /// The first argument must be the CoSenselockUtilityClass COM object, which ValidateLicense
        /// and CloseLicenseService also receive. Open's bool result is passed through unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool OpenLicense(object e, object o)
        {
            return ((ServiceAPILib.CoSenselockUtilityClass)e).Open(o);
        }

        /// <summary>
        /// Blocks the calling thread until the user closes the box; the result is always OK because
        /// only an OK button is shown.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static System.Windows.Forms.DialogResult ShowMessage(object text)
        {
            return MessageBox.Show((string)text);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsPermanentlyAvailable(object item)
        {
            return ((ML2Mini.ComboBoxItem)item).PermanentlyAvailable;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsGroupItem(object item)
        {
            return ((ML2Mini.ComboBoxItem)item).GroupItem;
        }

        /// <summary>
        /// Returns the ushort stored on the ComboBoxItem; a non-ComboBoxItem element from the combo
        /// list throws InvalidCastException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ushort GetLicenseIndex(object e)
        {
            return ((ML2Mini.ComboBoxItem)e).LicenseIndex;
        }

        /// <summary>
        /// Forwards the second argument untouched to CheckLicense on the same COM object passed to
        /// OpenLicense.
        /// </summary>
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

        /// <summary>
        /// SelectedItem is null when nothing is selected, so results passed on to GetItemValue or
        /// IsGroupItem must be checked for null first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetSelectedComboItem(object comboBox)
        {
            return ((System.Windows.Forms.ComboBox)comboBox).SelectedItem;
        }

        /// <summary>
        /// Asks the CarAPIUtilities instance that OpenDeviceConnection and CloseDeviceConnection
        /// act on whether its device is open.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsDeviceOpened(object carApi)
        {
            return ((CarAPIUtilities.CarAPIUtilities)carApi).DeviceOpened();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetItemValue(object item)
        {
            return ((ML2Mini.ComboBoxItem)item).Value;
        }

        /// <summary>
        /// Name and info are cast to string, so null is allowed through the cast and reaches
        /// OpenDevice as null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool OpenDeviceConnection(object carApi, CarAPILib.DeviceType deviceType, object name, object info)
        {
            return ((CarAPIUtilities.CarAPIUtilities)carApi).OpenDevice(deviceType, (string)name, (string)info);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool LoadEcuProtocol(object helper, object carApi)
        {
            // The ECUHelper loads its protocol through the same CarAPIUtilities instance, so the
            // device it uses is the one opened on that instance.
            return ((ECUHelper)helper).LoadProtocol((CarAPIUtilities.CarAPIUtilities)carApi);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CloseDeviceConnection(object carApi)
        {
            ((CarAPIUtilities.CarAPIUtilities)carApi).CloseDevice();
        }

        /// <summary>
        /// Start of the navigation chain: pass this result to GetConnectionControl, then that
        /// result to GetExchange, then to GetSequenceExecutor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetPrioritySender(object protocolManager)
        {
            return ((CarAPILib.IProtocolManager)protocolManager).PrioritySender;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetConnectionControl(object prioritySender)
        {
            // The connection control returned here is the object ConnectDevice, DisconnectDevice,
            // GetConnectionState, GetProtocolType and the connection-state handler helpers expect.
            return ((CarAPILib.IPrioritySender)prioritySender).ConnectionControl;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetExchange(object connectionControl)
        {
            // The exchange is later cast to IKWP2000Exchange, IISOTP or IScriptExchange by the
            // Process*Sequence helpers, so which of those fits depends on the live protocol.
            return ((CarAPILib.IConnectionControl)connectionControl).Exchange;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetSequenceExecutor(object exchange)
        {
            // The sequence executor is the source of the step and completion events attached and
            // detached further down.
            return ((CarAPILib.IExchange)exchange).SequenceExecutor;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ConnectDevice(object connectionControl)
        {
            // Returns the bool from Connect; GetConnectionState can be polled afterwards to see
            // the state the connection reached.
            return ((CarAPILib.IConnectionControl)connectionControl).Connect();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool DisconnectDevice(object connectionControl)
        {
            return ((CarAPILib.IConnectionControl)connectionControl).Disconnect();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SleepMilliseconds(int milliseconds)
        {
            // Blocks the calling thread, so on the UI thread the window stops repainting for the
            // whole interval. 0 yields the rest of the time slice, -1 waits forever, and other
            // negatives throw ArgumentOutOfRangeException.
            Thread.Sleep(milliseconds);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static CarAPILib.ConnectionState GetConnectionState(object connectionControl)
        {
            return ((CarAPILib.IConnectionControl)connectionControl).ConnectionState;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetProtocol(object protocolManager)
        {
            // The protocol object is used in two ways: as ECUConfiguratorLib.IProtocol for
            // parameters, and as IKWP2000 or IISO15765 for ECU and tester IDs.
            return ((CarAPILib.IProtocolManager)protocolManager).Protocol;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetProtocolParameters(object protocol)
        {
            return ((ECUConfiguratorLib.IProtocol)protocol).Parameters;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetParameterGroups(object parameters)
        {
            // Parameters lead to a groups list, a group looked up by name, its units list, one
            // unit, and finally one item of that unit.
            return ((ECUConfiguratorLib.IParameters)parameters).GroupsList;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetExchangeGroupByName(object groups, object name)
        {
            // The name is passed as string, and what comes back for an unknown name is decided by
            // GetGroupByName itself.
            return ((ECUConfiguratorLib.IExchangeGroupsList)groups).GetGroupByName((string)name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetGroupUnits(object group)
        {
            return ((ECUConfiguratorLib.IExchangeGroup)group).UnitsList;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetUnitsListItem(object units, uint index)
        {
            // get_Items is the COM accessor for the indexed Items property. The index is a uint
            // and should stay below GetUnitsListCount.
            return ((ECUConfiguratorLib.IExchangeUnitsList)units).get_Items(index);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetUnitItem(object unit, uint index)
        {
            // Item indexes for a unit should stay below GetUnitCount of that same unit.
            return ((ECUConfiguratorLib.IExchangeUnit)unit).get_Items(index);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetDictionaryCount(object dictionary)
        {
            // Only a Dictionary<int, DataEntry> passes the cast; any other dictionary type throws
            // InvalidCastException.
            return ((Dictionary<int, DataEntry>)dictionary).Count;
        }

        /// <summary>
        /// Stores an int on the COM response parameter that GetResponseTag reads back later from
        /// the same object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetResponseTag(object response, int tag)
        {
            ((ECUConfiguratorLib.IResponseParameter)response).tag = tag;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetResponseTag(object response)
        {
            return ((ECUConfiguratorLib.IResponseParameter)response).tag;
        }

        /// <summary>
        /// Attaching the same handler twice makes it run twice per change. Detach with
        /// RemoveChangeValueHandler, passing the same delegate.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddChangeValueHandler(object response, object handler)
        {
            ((ECUConfiguratorLib._IResponseParameterEvents_Event)response).OnChangeValue += (ECUConfiguratorLib._IResponseParameterEvents_OnChangeValueEventHandler)handler;
        }

        /// <summary>
        /// Count of items in one unit, typed uint to match the uint index of GetUnitItem.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static uint GetUnitCount(object unit)
        {
            return ((ECUConfiguratorLib.IExchangeUnit)unit).count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static uint GetUnitsListCount(object units)
        {
            return ((ECUConfiguratorLib.IExchangeUnitsList)units).count;
        }

        /// <summary>
        /// Detaching works only with a delegate equal to one attached before; any other delegate
        /// leaves the handlers unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveChangeValueHandler(object response, object handler)
        {
            ((ECUConfiguratorLib._IResponseParameterEvents_Event)response).OnChangeValue -= (ECUConfiguratorLib._IResponseParameterEvents_OnChangeValueEventHandler)handler;
        }

        /// <summary>
        /// The listener object passed here should be the one given to AddResponseListener for the
        /// same response.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveResponseListener(object response, object listener)
        {
            ((ECUConfiguratorLib.IResponseParameter)response).RemoveListener(listener);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddResponseListener(object response, object listener)
        {
            ((ECUConfiguratorLib.IResponseParameter)response).AddListener(listener);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsResponseListened(object response)
        {
            // Reads the Listened flag from the response object without changing the listener list.
            return ((ECUConfiguratorLib.IResponseParameter)response).Listened;
        }

        /// <summary>
        /// Returns -1 when value is absent and 0 when value is empty. The comparison is
        /// culture-sensitive, and a null argument throws ArgumentNullException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int FindSubstringIndex(object text, object value)
        {
            // Example: "ABC" and "BC" give 1, and "ABC" and "X" give -1.
            return ((string)text).IndexOf((string)value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object SubstringFrom(object text, int startIndex)
        {
            // Returns the tail from startIndex to the end. Example: "ABC" with 1 gives "BC", and
            // with 3 gives "". A startIndex below 0 or above the length throws
            // ArgumentOutOfRangeException.
            return ((string)text).Substring(startIndex);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ParseIntWithBase(object text, int numberBase)
        {
            // numberBase must be 2, 8, 10 or 16, else ArgumentException. Example: "1F" in base 16
            // gives 31. "FFFFFFFF" in base 16 gives -1 because the bits are read as two's
            // complement, while "100000000" in base 16 overflows and throws OverflowException. A
            // null string returns 0.
            return Convert.ToInt32((string)text, numberBase);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatObjects(object values)
        {
            // Each element's ToString is joined and null elements add nothing. Example: { "A", 1,
            // null } gives "A1".
            return String.Concat((object[])values);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetAbbreviation(object response)
        {
            // Abbreviation is read from the response parameter and returned as object, so callers
            // cast it when building strings.
            return ((ECUConfiguratorLib.IResponseParameter)response).Abbreviation;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatStrings(object values)
        {
            // Needs a string[]; an object[] holding strings fails this cast, and ConcatObjects is
            // the helper for that case.
            return String.Concat((string[])values);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object BeginInvokeDelegate(object control, object method)
        {
            // Queues the delegate on the control's UI thread and returns an IAsyncResult at once
            // without waiting. The control's handle must exist, else InvalidOperationException.
            return ((System.Windows.Forms.Control)control).BeginInvoke((System.Delegate)method);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static CarAPILib.ProtocolType GetProtocolType(object connectionControl)
        {
            // The ProtocolType reported here tells which of the KWP2000, ISO-TP or script sequence
            // helpers fits the exchange.
            return ((CarAPILib.IConnectionControl)connectionControl).ProtocolType;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddConnectionStateHandler(object connectionControl, object handler)
        {
            ((CarAPILib._IConnectionControlEvents_Event)connectionControl).OnChangeConnectionState += ( CarAPILib._IConnectionControlEvents_OnChangeConnectionStateEventHandler)handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddSequenceStepHandler(object sequenceExecutor, object handler)
        {
            ((CarAPILib._ISequenceExecutorEvents_Event)sequenceExecutor).OnSequenceStep += ( CarAPILib._ISequenceExecutorEvents_OnSequenceStepEventHandler)handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddSequenceCompleteHandler(object sequenceExecutor, object handler)
        {
            ((CarAPILib._ISequenceExecutorEvents_Event)sequenceExecutor).OnSequenceComplete += (CarAPILib._ISequenceExecutorEvents_OnSequenceCompleteEventHandler)handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveConnectionStateHandler(object connectionControl, object handler)
        {
            ((CarAPILib._IConnectionControlEvents_Event)connectionControl).OnChangeConnectionState -= (CarAPILib._IConnectionControlEvents_OnChangeConnectionStateEventHandler)handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveSequenceStepHandler(object sequenceExecutor, object handler)
        {
            ((CarAPILib._ISequenceExecutorEvents_Event)sequenceExecutor).OnSequenceStep -= ( CarAPILib._ISequenceExecutorEvents_OnSequenceStepEventHandler)handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveSequenceCompleteHandler(object sequenceExecutor, object handler)
        {
            ((CarAPILib._ISequenceExecutorEvents_Event)sequenceExecutor).OnSequenceComplete -= (CarAPILib._ISequenceExecutorEvents_OnSequenceCompleteEventHandler)handler;
        }

        /// <summary>
        /// Disabling a container control also disables the controls inside it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetControlEnabled(object control, bool enabled)
        {
            ((System.Windows.Forms.Control)control).Enabled = enabled;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsStringEmpty(object text)
        {
            // True for null or "", false for whitespace such as " ".
            return String.IsNullOrEmpty((string)text);
        }

        /// <summary>
        /// A value outside the bar's Minimum to Maximum range throws ArgumentOutOfRangeException.
        /// Example: with the default 0 to 100, 101 throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetProgressValue(object progressBar, int value)
        {
            ((System.Windows.Forms.ProgressBar)progressBar).Value = value;
        }

        /// <summary>
        /// Counts storages in a List&lt;IExchangeStorage&gt; from CarExchangeStorageLib;
        /// GetStorageCount instead counts items inside one storage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetStorageListCount(object storages)
        {
            return ((List<CarExchangeStorageLib.IExchangeStorage>)storages).Count;
        }

        /// <summary>
        /// The storage count is a uint, matching the uint index GetStorageItem accepts.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static uint GetStorageCount(object storage)
        {
            return ((CarExchangeStorageLib.IExchangeStorage)storage).count;
        }

        /// <summary>
        /// Reset stops the stopwatch and sets elapsed time to zero. Calling StartStopwatch right
        /// after measures from zero, while Start alone adds to time already measured.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ResetStopwatch(object stopwatch)
        {
            ((System.Diagnostics.Stopwatch)stopwatch).Reset();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void StartStopwatch(object stopwatch)
        {
            ((System.Diagnostics.Stopwatch)stopwatch).Start();
        }

        /// <summary>
        /// This is the WinForms timer, so Tick runs on the UI thread. Setting Enabled to false
        /// stops further ticks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetTimerEnabled(object timer, bool enabled)
        {
            ((System.Windows.Forms.Timer)timer).Enabled = enabled;
        }

        /// <summary>
        /// Indexes for a storage should stay below GetStorageCount of that storage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetStorageItem(object storage, uint index)
        {
            return ((CarExchangeStorageLib.IExchangeStorage)storage).get_Items(index);
        }

        /// <summary>
        /// Reads the packet type from the IExchangeData interface; GetExchangeData gives such an
        /// object from a scriptable wrapper.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Packet_PacketType GetPacketType(object data)
        {
            return ((IExchangeData)data).Type;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetExchangeData(object scriptableData)
        {
            return ((IScriptableExchangeData)scriptableData).exchangeData;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object CheckPowerSupplyStatus(object carApi)
        {
            // The power-supply result is returned boxed as object, in whatever form
            // CheckPowerSupply returns.
            return ((CarAPIUtilities.CarAPIUtilities)carApi).CheckPowerSupply();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool AreStringsEqual(object first, object second)
        {
            // Ordinal, case-sensitive comparison: two nulls are equal, while null and "" differ.
            return (string)first == (string)second;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatThreeObjects(object first, object second, object third)
        {
            // Each argument's ToString is joined and nulls add nothing. Example: ("ID", null, 5)
            // gives "ID5".
            return String.Concat(first, second, third);
        }

        /// <summary>
        /// ecuID and TesterID come back as bytes for KWP2000, matching the byte parameters of
        /// ProcessKwpSequence.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static byte GetEcuId(object protocol)
        {
            return ((IKWP2000)protocol).ecuID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static byte GetTesterId(object protocol)
        {
            return ((IKWP2000)protocol).TesterID;
        }

        /// <summary>
        /// The storage is cast to CarAPILib.IExchangeStorage, which differs from the
        /// CarExchangeStorageLib type counted by GetStorageCount. The ECU ID comes before the
        /// tester ID, so swapping them addresses the wrong node.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ProcessKwpSequence(object exchange, object storage, object context, bool stopOnError, byte ecuId, byte testerId)
        {
            return ((IKWP2000Exchange)exchange).ProcessSequence((CarAPILib.IExchangeStorage)storage, context, stopOnError, ecuId, testerId);
        }

        /// <summary>
        /// The ISO 15765 IDs are ushort, matching the ushort parameters of ProcessIsotpSequence.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ushort GetIsoEcuId(object protocol)
        {
            return ((IISO15765)protocol).ecuID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ushort GetIsoTesterId(object protocol)
        {
            return ((IISO15765)protocol).TesterID;
        }

        /// <summary>
        /// The exchange must implement IISOTP; ECU ID and tester ID are passed in that order.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ProcessIsotpSequence(object exchange, object storage, object context, bool stopOnError, ushort ecuId, ushort testerId)
        {
            return ((IISOTP)exchange).ProcessSequence((CarAPILib.IExchangeStorage)storage, context, stopOnError, ecuId, testerId);
        }

        /// <summary>
        /// The script variant takes no ECU or tester ID, only storage, context and the stopOnError
        /// flag.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ProcessScriptSequence(object exchange, object storage, object context, bool stopOnError)
        {
            return ((IScriptExchange)exchange).ProcessSequence((CarAPILib.IExchangeStorage)storage, context, stopOnError);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool AreStringsDifferent(object first, object second)
        {
            // Exact negation of AreStringsEqual, so null and "" count as different.
            return (string)first != (string)second;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DialogResult ShowMessageWithButtons(object text, object caption, MessageBoxButtons buttons)
        {
            // Blocks until closed; the DialogResult names the button pressed among those in
            // buttons.
            return MessageBox.Show((string)text, (string)caption, buttons);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DialogResult ShowFormDialog(object form)
        {
            // Modal: returns only after the form closes. A form shown this way is not disposed on
            // close, so the caller must dispose it.
            return ((System.Windows.Forms.Form)form).ShowDialog();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void StopStopwatch(object stopwatch)
        {
            ((System.Diagnostics.Stopwatch)stopwatch).Stop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DialogResult ShowMessageWithTitle(object text, object caption)
        {
            return MessageBox.Show((string)text, (string)caption);
        }

        /// <summary>
        /// Returns the Text property of the given control, boxed as object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetControlText(object control)
        {
            return ((System.Windows.Forms.Control)control).Text;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DateTime GetCurrentTime()
        {
            // Local wall-clock time, which can jump when the system clock or daylight saving
            // changes; the Stopwatch helpers measure intervals without that effect.
            return DateTime.Now;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatThreeStrings(object first, object second, object third)
        {
            // Null arguments add nothing. Example: ("a", null, "c") gives "ac".
            return String.Concat((string)first, (string)second, (string)third);
        }

        /// <summary>
        /// Sets the name shown when the dialog opens. After ShowCommonDialog, compare the result to
        /// OK before reading GetDialogFileName.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetDialogFileName(object dialog, object fileName)
        {
            ((System.Windows.Forms.FileDialog)dialog).FileName = (string)fileName;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DialogResult ShowCommonDialog(object dialog)
        {
            return ((System.Windows.Forms.CommonDialog)dialog).ShowDialog();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetDialogFileName(object dialog)
        {
            return ((System.Windows.Forms.FileDialog)dialog).FileName;
        }

        /// <summary>
        /// Returns a FileStream opened for reading that others may also read. The caller owns and
        /// must dispose it. A missing file throws FileNotFoundException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object OpenFileForRead(object path)
        {
            return System.IO.File.OpenRead((string)path);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetDefaultEncoding()
        {
            // On .NET Framework this is the system ANSI code page, so the bytes produced depend on
            // the machine's settings.
            return Encoding.Default;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetReaderStream(object reader)
        {
            // The stream under the reader; its Length together with ReadBytesFromReader allows
            // reading the whole content.
            return ((System.IO.BinaryReader)reader).BaseStream;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static long GetStreamLength(object stream)
        {
            // Throws NotSupportedException for streams that cannot seek.
            return ((System.IO.Stream)stream).Length;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ReadBytesFromReader(object reader, int count)
        {
            // Returns fewer than count bytes, or an empty array, when the stream ends first; a
            // negative count throws ArgumentOutOfRangeException. Example: a 10-byte stream read
            // with 16 gives 10 bytes.
            return ((System.IO.BinaryReader)reader).ReadBytes(count);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetExceptionMessage(object exception)
        {
            return ((System.Exception)exception).Message;
        }

        /// <summary>
        /// Forwards the type and text unchanged to the ILogHelper's PostString.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void PostLogString(object logHelper, LogStringType type, object text)
        {
            ((ILogHelper)logHelper).PostString(type, (string)text);
        }

        /// <summary>
        /// The data is passed on as object without conversion; only the name is cast to string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void PostLogData(object logHelper, object name, object data)
        {
            ((ILogHelper)logHelper).PostData((string)name, data);
        }

        /// <summary>
        /// resolveExternals is turned off before parsing, so external entities and DTDs named in
        /// the text are not resolved during this load. A parse error makes loadXML return false
        /// instead of throwing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool LoadXmlDocument(object document, object xml)
        {
            ((MSXML2.IXMLDOMDocument)document).resolveExternals = false;
            return ((MSXML2.IXMLDOMDocument)document).loadXML((string)xml);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetFirstChild(object document)
        {
            // The first child may be the XML declaration or a comment instead of the root element,
            // and is null for an empty document.
            return ((MSXML2.IXMLDOMDocument)document).firstChild;
        }
    }
}
