/*
 * Opens a vehicle diagnostics adapter of one of several kinds, closes it, and reports its supply
 * voltage. Each private setup method creates its own adapter object in diagDevice, attaches it
 * and, in most cases, opens its diagnostics functionality. securityDiagDevice either shares that
 * object or is a separate SM device attached first. CloseFlash detaches and clears both references
 * and is the cleanup used on most failures. CheckPowerSupply gives a reading only after the
 * ScanMaster setup has set powerManager.
 */
using CarAPILib;
using ServiceAPILib;
using System;
using System.Windows.Forms;

namespace CarAPIUtilities
{
	public partial class CarAPIUtilities
	{
		/// <summary>
		/// DeviceOpened treats any non-null value here as an open device.
		/// </summary>
		public IDiagnosticsDevice diagDevice;
		/// <summary>
		/// Holds the same object as diagDevice after the SM, DiSco2 and ScanMaster setups, or a
		/// separate SM device after the COM and ELM327 setups.
		/// </summary>
		public IDiagnosticsDevice securityDiagDevice;
		public CoProtocolManager protocolManager = new CoProtocolManagerClass();
		public IPowerManagment powerManager;
		private CoLogHelper myLogHelper = new CoLogHelperClass();
		/// <summary>
		/// Starts at -1, so a first reading of 12.0 differs by 13.0 and is logged as a change.
		/// </summary>
		private double startPowerVoltage = -1d;

		public bool DeviceOpened()
		{
			if (diagDevice == null)
			{
				return false;
			}
			return true;
		}
		public void CloseDevice()
		{
			CloseSecurity();
			CloseFlash();
		}
		private void CloseFlash()
		{
			if (diagDevice != null)
			{
				// Each reference is detached and cleared on its own, so the order of these two
				// blocks decides which is released first.
				diagDevice.DetachDevice();
				diagDevice = null;
			}
			if (securityDiagDevice != null)
			{
				securityDiagDevice.DetachDevice();
				securityDiagDevice = null;
			}
		}
		private bool SetSMFlashDevice(string deviceName, string otherInfo)
		{
			try
			{
				diagDevice = new CoDiagnosticsDevice_SMClass();
				if (securityDiagDevice == null)
				{
					// A security device set by an earlier call is kept; only when none exists does
					// it take this adapter.
					securityDiagDevice = diagDevice;
				}
				if (diagDevice.AttachDevice(DeviceType.SMDevice, deviceName, otherInfo))
				{
					if (diagDevice.IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality.DiagnosticsDevice))
					{
						diagDevice.OpenDeviceFunctionality(DeviceFunctionality.DiagnosticsDevice);
						return true;
					}
					else
					{
						CloseFlash();
						return false;
					}
				}
				else
				{
					// When attaching fails, both references are cleared without calling
					// DetachDevice on either.
					diagDevice = null;
					securityDiagDevice = null;
					return false;
				}
			}
			catch (Exception f)
			{
				CloseFlash();
				return false;
			}
		}
		private bool SetCOMFlashDevice(string deviceName, string otherInfo)
		{
			try
			{
				if (securityDiagDevice == null)
				{
					// The security device is a second SM adapter, attached with an empty name and
					// info before the COM adapter is created.
					securityDiagDevice = new CoDiagnosticsDevice_SMClass();
					if (!securityDiagDevice.AttachDevice(DeviceType.SMDevice, "", ""))
					{
						securityDiagDevice = null;
						MessageBox.Show("Security device could not be opened.");
						return false;
					}
				}
				diagDevice = new CoDiagnosticsDevice_COMClass();
				// otherInfo is not passed here; the COM adapter is attached with empty info.
				if (diagDevice.AttachDevice(DeviceType.COMDevice, deviceName, ""))
				{
					if (diagDevice.IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality.DiagnosticsDevice))
					{
						diagDevice.OpenDeviceFunctionality(DeviceFunctionality.DiagnosticsDevice);
						return true;
					}
					else
					{
						CloseFlash();
						return false;
					}
				}
				else
				{
					CloseFlash();
					return false;
				}
			}
			catch (Exception f)
			{
				CloseFlash();
				return false;
			}
		}
		private bool SetELM327FlashDevice(string deviceName, string otherInfo)
		{
			try
			{
				if (securityDiagDevice == null)
				{
					securityDiagDevice = new CoDiagnosticsDevice_SMClass();
					if (!securityDiagDevice.AttachDevice(DeviceType.SMDevice, "", ""))
					{
						securityDiagDevice = null;
						MessageBox.Show("Security device could not be opened.");
						return false;
					}
				}
				diagDevice = new CoDiagnosticsDevice_ELM327Class();
				if (diagDevice.AttachDevice(DeviceType.COMDeviceELM327, deviceName, ""))
				{
					if (diagDevice.IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality.DiagnosticsDeviceELM327))
					{
						diagDevice.OpenDeviceFunctionality(DeviceFunctionality.DiagnosticsDeviceELM327);
						return true;
					}
					else
					{
						CloseFlash();
						return false;
					}
				}
				else
				{
					CloseFlash();
					return false;
				}
			}
			catch (Exception f)
			{
				CloseFlash();
				return false;
			}
		}
		private bool SetDiSco2Device(string deviceName, string otherInfo)
		{
			try
			{
				// Only the name "COMaCAN" is handled; any other name returns false and leaves both
				// fields untouched.
				if ("COMaCAN" == deviceName)
				{
					diagDevice = new CoDiagnosticsDevice_DiSco2CANClass();
					if (securityDiagDevice == null)
					{
						securityDiagDevice = diagDevice;
					}
					if (diagDevice.AttachDevice(DeviceType.DiSco2CAN, deviceName, otherInfo))
					{
						if (diagDevice.IsDeviceFunctionalityAvailableForOpening(DeviceFunctionality.DiagnosticsDeviceDiSco2CAN))
						{
							diagDevice.OpenDeviceFunctionality(DeviceFunctionality.DiagnosticsDeviceDiSco2CAN);
							return true;
						}
						else
						{
							CloseFlash();
							return false;
						}
					}
					else
					{
						diagDevice = null;
						securityDiagDevice = null;
						return false;
					}
				}
				else
				{
					return false;
				}
			}
			catch (Exception f)
			{
				CloseFlash();
				return false;
			}
		}
		private bool SetScanMasterFlashDevice(string deviceName, string otherInfo)
		{
			try
			{
				// Any name other than "ScanMasterCAN" returns false before either field is
				// changed.
				if ("ScanMasterCAN" != deviceName)
				{
					return false;
				}
				diagDevice = new CoDiagnosticsDevice_ScanMasterCANClass();
				if (securityDiagDevice == null)
				{
					securityDiagDevice = diagDevice;
				}
				if (diagDevice.AttachDevice(DeviceType.ScanMasterCAN, deviceName, otherInfo))
				{
					// Success here does not check or open a diagnostics functionality as the other
					// setups do; it only fetches the adapter's power-management interface.
					powerManager = (IPowerManagment)diagDevice.CatchInternalDevicePointer(DeviceFunctionality.PowerManagment);
				}
				else
				{
					diagDevice = null;
					securityDiagDevice = null;
					return false;
				}
			}
			catch (Exception f)
			{
				CloseFlash();
				return false;
			}
			return true;
		}
		public string CheckPowerSupply()
		{
			// Only SetScanMasterFlashDevice assigns powerManager; the other adapters give no reading.
			if (!DeviceOpened() || powerManager == null)
			{
				return "";
			}
			// The ADC value is cast straight to Double below, and a null result gives an empty
			// string.
			object voltValue = powerManager.GetADCValue("ADC_MUX_VALUE_VOLT");
			if (voltValue == null)
			{
				return "";
			}
			double voltage = (Double)voltValue;
			// Two decimals plus a carriage return, so 12.5 becomes "12.50\r".
			string reqMsg = voltage.ToString("0.00") + "\r";
			// The comparison is against the last logged voltage, not the last reading: with 12.50
			// logged, 12.65 is not logged, while 12.75 is logged and becomes the new baseline.
			if (Math.Abs(voltage - startPowerVoltage) > 0.2)
			{
				myLogHelper.PostString(LogStringType.gGUI_STR_LOG_WARNING, "Power changed: " + reqMsg);
				startPowerVoltage = voltage;
			}
			return reqMsg;
		}
	}
};
