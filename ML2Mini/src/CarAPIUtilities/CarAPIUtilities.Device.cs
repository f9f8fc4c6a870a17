using CarAPILib;

namespace CarAPIUtilities
{
	public partial class CarAPIUtilities
	{
		/// <summary>
		/// Opens the adapter of the given type; a type with no adapter method gives false.
		/// </summary>
		public bool OpenDevice(DeviceType type, string deviceName, string otherInfo)
		{
			switch (type)
			{
				case DeviceType.SMDevice:
					return SetSMFlashDevice(deviceName, otherInfo);
				case DeviceType.COMDevice:
					return SetCOMFlashDevice(deviceName, otherInfo);
				case DeviceType.COMDeviceELM327:
					return SetELM327FlashDevice(deviceName, otherInfo);
				case DeviceType.DiSco2CAN:
					return SetDiSco2Device(deviceName, otherInfo);
				case DeviceType.ScanMasterCAN:
					return SetScanMasterFlashDevice(deviceName, otherInfo);
				default:
					return false;
			}
		}

		/// <summary>
		/// Looks for the device by attaching it and letting it go again.
		/// </summary>
		public bool FindDeviceID(DeviceType type, string deviceName, string deviceId)
		{
			IDiagnosticsDevice device = new CoDiagnosticsDevice_SMClass();
			if (!device.AttachDevice(type, deviceName, deviceId))
			{
				return false;
			}
			device.DetachDevice();
			return true;
		}

		public bool IsConnected
		{
			get { return ((IPrioritySender)protocolManager.PrioritySender).ConnectionControl.ConnectionState == ConnectionState.CONN_STATE_CONNECTED; }
		}

		/// <summary>
		/// The SM adapter doubles as the security device; a separate one is detached here.
		/// </summary>
		public void CloseSecurity()
		{
			if (securityDiagDevice != null && securityDiagDevice != diagDevice)
			{
				securityDiagDevice.DetachDevice();
				securityDiagDevice = null;
			}
		}
	}
}
