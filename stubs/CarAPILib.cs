// Stand-in for the diagnostic adapter and its protocol stack, a device that is not here: adapters
// attach and open, the protocol manager keeps the protocol it is given, the connection connects at
// once, and a sequence reports each of its items as a step before it completes. Nothing is sent
// to a unit. Only the members the flasher calls.

namespace CarAPILib
{
    public enum DeviceType
    {
        DEVICE_ML2,
        SMDevice,
        COMDevice,
        COMDeviceELM327,
        DiSco2CAN,
        ScanMasterCAN
    }

    public enum DeviceFunctionality
    {
        DiagnosticsDevice,
        DiagnosticsDeviceELM327,
        DiagnosticsDeviceDiSco2CAN,
        PowerManagment
    }

    public enum ConnectionState
    {
        CONN_STATE_NOT_INITIALIZED,
        CONN_STATE_OPENED_DEVICE,
        CONN_STATE_CONNECTING,
        CONN_STATE_CONNECTED,
        CONN_STATE_DISCONNECTED,
        CONN_STATE_ERROR,
        CONN_STATE_CONNECT_FAULT
    }

    public enum ProtocolType
    {
        PROTOCOL_TYPE_KWP2000,
        PROTOCOL_TYPE_ISO15765,
        PROTOCOL_TYPE_SCRIPT
    }

    public delegate void _IConnectionControlEvents_OnChangeConnectionStateEventHandler(ConnectionState state, double percents);
    public delegate void _ISequenceExecutorEvents_OnSequenceStepEventHandler(uint currentStepIndex, uint sequenceSize);
    public delegate void _ISequenceExecutorEvents_OnSequenceCompleteEventHandler(bool succeeded);

    public interface IExchangeStorage
    {
    }

    public interface IPowerManagment
    {
        object GetADCValue(string name);
    }

    public interface IDiagnosticsDevice
    {
        bool AttachDevice(DeviceType type, string deviceName, string otherInfo);
        void DetachDevice();
        bool IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality functionality);
        void OpenDeviceFunctionality(DeviceFunctionality functionality);
        object CatchInternalDevicePointer(DeviceFunctionality functionality);
    }

    public class CoDiagnosticsDevice_SMClass : IDiagnosticsDevice, IPowerManagment
    {
        public bool AttachDevice(DeviceType type, string deviceName, string otherInfo)
        {
            return true;
        }

        public void DetachDevice()
        {
        }

        public bool IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality functionality)
        {
            return true;
        }

        public void OpenDeviceFunctionality(DeviceFunctionality functionality)
        {
        }

        public object CatchInternalDevicePointer(DeviceFunctionality functionality)
        {
            return functionality == DeviceFunctionality.PowerManagment ? this : null;
        }

        /// <summary>
        /// The supply voltage in volts.
        /// </summary>
        public object GetADCValue(string name)
        {
            return 12.0;
        }
    }

    public class CoDiagnosticsDevice_COMClass : CoDiagnosticsDevice_SMClass
    {
    }

    public class CoDiagnosticsDevice_ELM327Class : CoDiagnosticsDevice_SMClass
    {
    }

    public class CoDiagnosticsDevice_DiSco2CANClass : CoDiagnosticsDevice_SMClass
    {
    }

    public class CoDiagnosticsDevice_ScanMasterCANClass : CoDiagnosticsDevice_SMClass
    {
    }

    public interface IProtocolManager
    {
        object PrioritySender { get; }
        object Protocol { get; }
        bool LoadProtocol(string protocol);
    }

    public interface CoProtocolManager : IProtocolManager
    {
    }

    /// <summary>
    /// Hands out one sender, and through it one connection, exchange and sequence executor.
    /// </summary>
    public class CoProtocolManagerClass : CoProtocolManager
    {
        private readonly PrioritySender sender = new PrioritySender();

        public object PrioritySender => sender;

        public object Protocol { get; private set; }

        /// <summary>
        /// An empty protocol is refused.
        /// </summary>
        public bool LoadProtocol(string protocol)
        {
            if (string.IsNullOrEmpty(protocol))
                return false;
            Protocol = new ECUConfiguratorLib.Protocol(protocol);
            return true;
        }
    }

    public interface IPrioritySender
    {
        IConnectionControl ConnectionControl { get; }
    }

    public class PrioritySender : IPrioritySender
    {
        public IConnectionControl ConnectionControl { get; } = new ConnectionControl();
    }

    public interface _IConnectionControlEvents_Event
    {
        event _IConnectionControlEvents_OnChangeConnectionStateEventHandler OnChangeConnectionState;
    }

    public interface IConnectionControl
    {
        object Exchange { get; }
        ConnectionState ConnectionState { get; }
        ProtocolType ProtocolType { get; }
        bool Connect();
        bool Disconnect();
    }

    public class ConnectionControl : IConnectionControl, _IConnectionControlEvents_Event
    {
        public event _IConnectionControlEvents_OnChangeConnectionStateEventHandler OnChangeConnectionState;

        public object Exchange { get; } = new Exchange();

        public ConnectionState ConnectionState { get; private set; }

        public ProtocolType ProtocolType => ProtocolType.PROTOCOL_TYPE_KWP2000;

        public bool Connect()
        {
            Change(ConnectionState.CONN_STATE_CONNECTING, 0);
            Change(ConnectionState.CONN_STATE_CONNECTED, 100);
            return true;
        }

        public bool Disconnect()
        {
            Change(ConnectionState.CONN_STATE_DISCONNECTED, 0);
            return true;
        }

        private void Change(ConnectionState state, double percents)
        {
            ConnectionState = state;
            OnChangeConnectionState?.Invoke(state, percents);
        }
    }

    public interface IExchange
    {
        object SequenceExecutor { get; }
        object exchangeStorage { get; }
    }

    public interface IKWP2000Exchange
    {
        bool ProcessSequence(IExchangeStorage storage, object context, bool stopOnError, byte ecuId, byte testerId);
    }

    public interface IISOTP
    {
        bool ProcessSequence(IExchangeStorage storage, object context, bool stopOnError, ushort ecuId, ushort testerId);
    }

    public interface IScriptExchange
    {
        bool ProcessSequence(IExchangeStorage storage, object context, bool stopOnError);
    }

    /// <summary>
    /// Runs every sequence through its executor; the storage run last stays readable.
    /// </summary>
    public class Exchange : IExchange, IKWP2000Exchange, IISOTP, IScriptExchange
    {
        private readonly CoSequenceExecutorClass executor = new CoSequenceExecutorClass();

        public object SequenceExecutor => executor;

        public object exchangeStorage { get; private set; } = new CarExchangeStorageLib.CoExchangeStorageClass();

        public bool ProcessSequence(IExchangeStorage storage, object context, bool stopOnError, byte ecuId, byte testerId)
        {
            return ProcessSequence(storage, context, stopOnError);
        }

        public bool ProcessSequence(IExchangeStorage storage, object context, bool stopOnError, ushort ecuId, ushort testerId)
        {
            return ProcessSequence(storage, context, stopOnError);
        }

        public bool ProcessSequence(IExchangeStorage storage, object context, bool stopOnError)
        {
            exchangeStorage = storage;
            executor.Run((CarExchangeStorageLib.IExchangeStorage)storage);
            return true;
        }
    }

    public interface _ISequenceExecutorEvents_Event
    {
        event _ISequenceExecutorEvents_OnSequenceStepEventHandler OnSequenceStep;
        event _ISequenceExecutorEvents_OnSequenceCompleteEventHandler OnSequenceComplete;
    }

    public interface CoSequenceExecutor : _ISequenceExecutorEvents_Event
    {
    }

    public class CoSequenceExecutorClass : CoSequenceExecutor
    {
        public event _ISequenceExecutorEvents_OnSequenceStepEventHandler OnSequenceStep;
        public event _ISequenceExecutorEvents_OnSequenceCompleteEventHandler OnSequenceComplete;

        /// <summary>
        /// Steps count from 1: the last step of a 5-item storage is (5, 5).
        /// </summary>
        internal void Run(CarExchangeStorageLib.IExchangeStorage storage)
        {
            for (uint i = 1; i <= storage.count; i++)
                OnSequenceStep?.Invoke(i, storage.count);
            OnSequenceComplete?.Invoke(true);
        }
    }
}
