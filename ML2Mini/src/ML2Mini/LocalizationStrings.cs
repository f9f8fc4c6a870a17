/*
 * Holds the fixed English texts the ML2Mini window shows: button captions, one caption per adapter
 * connection state, error and completion messages, and the separators and brackets used when
 * listing entries. All are const, so every use is replaced by its value at compile time.
 */
namespace ML2Mini
{
    internal static class LocalizationStrings
    {
        public const string DeviceCheckId = "ML2mini";
        public const string HexPrefix = "0x";

        public const string Button_Connect = "Connect";
        public const string Button_Disconnect = "Disconnect";

        /// <summary>
        /// Seven captions, one for each of the seven CarAPILib ConnectionState values, in the same
        /// order. The designer shows ConnectionState_Disconnected before any connection, and the
        /// tests check that text.
        /// </summary>
        public const string ConnectionState_NotInitialized = "Not initialized";
        public const string ConnectionState_Opened = "Device opened";
        public const string ConnectionState_Connecting = "Connecting...";
        public const string ConnectionState_Connected = "Connected";
        public const string ConnectionState_Disconnected = "Disconnected";
        public const string ConnectionState_Error = "Connection error";
        public const string ConnectionState_Fault = "Connection fault";

        public const string Error_NoProtectionDevice = "No protection device found.";
        public const string Error_ProtectionDeviceAccess = "The protection device could not be read.";
        public const string Error_UnsupportedECU = "This ECU is not supported.";
        public const string Error_NoConfigurationDevice = "No configuration device found.";
        public const string Error_CarModuleConnection = "The adapter could not be opened for this ECU.";
        public const string Error_APIConnection = "The connection to the ECU failed.";

        /// <summary>
        /// The tests expect Sequence_Completed after a successful read or write. They compare
        /// against this constant rather than a literal, so changing the wording does not break
        /// them.
        /// </summary>
        public const string Sequence_Completed = "Done.";
        public const string Sequence_Failed = "The exchange with the ECU failed.";

        public const string ResponseValueName = "Value";
        public const string Error_Start = "";
        public const string EntryStart = "";
        /// <summary>
        /// These pieces carry their own spacing; EntryEnd is a Windows line break, carriage return
        /// then line feed.
        /// </summary>
        public const string EntrySeparator = ": ";
        public const string ValueOpen = " (";
        public const string ValueClose = ")";
        public const string EntryEnd = "\r\n";
        public const string Error_End1 = "";
    }
}
