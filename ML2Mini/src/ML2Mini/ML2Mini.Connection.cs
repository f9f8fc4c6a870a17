/*
 * Connects the form to a car diagnostic device for a chosen ECU type, tears that connection down,
 * and mirrors connection state and collected response values in the UI. ConnectDevice optionally
 * checks a protection device using the GUID of the shared device, then builds an ECU helper, finds
 * the ML2 device, checks the car module and starts the API connection. The ecuHelper,
 * connectionControl and sequenceExecutor fields set there are read again by Disconnect and
 * OnConnectionStateChanged. ReportProgress and UpdateEntry route their work through Invoke so
 * controls are changed on the form's thread, and a CONNECTED report at 100 percent starts the
 * exchange loop.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using CarAPILib;
using CarExchangeStorageLib;
using DiscoAPILib;
using ECUConfiguratorLib;
using ScriptAPILib;
using ServiceAPILib;

namespace ML2Mini
{
	public partial class ML2Mini : Form
	{
		/// <summary>
		/// Returns true only when every step succeeds; each failure shows one localized message,
		/// and failures after the device is found also close it.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		bool ConnectDevice(ECUHelper.ECUType type)
		{
			string configurationName;
			string deviceCheckId;
			byte[] serviceData;
			CoSenselockUtilityClass senseLockUtility;
			
			DiscoAPILib.IDevice device = new CoDiscoAPIClass();

			configurationName = "ConfigurationName";
			deviceCheckId = LocalizationStrings.DeviceCheckId;

			if (device.InitEx(ref configurationName, ref deviceCheckId, DiscoAPILib.DeviceOpenMode.DEVICE_OPEN_SHARED, DiscoAPILib.DeviceUpdateMode.DEVICE_UPDATE_NONE))
			{
				serviceData = (byte[])GetDeviceGuid(device);

				// The device is uninitialised right after reading its GUID, so only those bytes
				// reach the protection scan.
				UninitDevice(device);

				senseLockUtility = new CoSenselockUtilityClass();

				try
				{
					if (!senseLockUtility.ScanDevice(serviceData))
					{
						MessageBox.Show(LocalizationStrings.Error_NoProtectionDevice);
						return false;
					}
				}
				catch (Exception)
				{
					MessageBox.Show(LocalizationStrings.Error_ProtectionDeviceAccess);

					return false;
				}

				// The license service is closed only after a successful scan, because both failure
				// paths return first.
				CloseLicenseService(senseLockUtility);
			}

			// Assigns the shared ecuHelper field, so an unsupported type leaves it null.
			if ((ecuHelper = CreateEcuHelper(type)) == null)
			{
				MessageBox.Show(LocalizationStrings.Error_UnsupportedECU);
				return false;
			}

			// Uses the same configuration name and check id that were passed to InitEx above.
			if (!carApi.FindDeviceID(CarAPILib.DeviceType.DEVICE_ML2, "ConfigurationName", LocalizationStrings.DeviceCheckId))
			{
				MessageBox.Show(LocalizationStrings.Error_NoConfigurationDevice);
				return false;
			}

			try
			{
				if (!IsCarModuleConnected(ecuHelper, carApi))
				{
					MessageBox.Show(LocalizationStrings.Error_CarModuleConnection);
					CloseDeviceConnection(carApi);
					return false;
				}

				// The connection control is reached through the protocol manager's priority
				// sender, and the sequence executor through that control's exchange. Both must be
				// set before InitAPIConnection and StartAPIConnection run.
				connectionControl = (CarAPILib.IConnectionControl)GetConnectionControl(GetPrioritySender(carApi.protocolManager));
				sequenceExecutor = (CarAPILib.CoSequenceExecutor)GetSequenceExecutor(GetExchange(connectionControl));

				InitAPIConnection();
				StartAPIConnection();

				if (IsApiConnectionCorrect(connectionControl))
				{
					return true;
				}

				// Teardown runs in reverse order of setup: stop, release, then close the device.
				StopAPIConnection();
				ReleaseAPIConnection();
				CloseDeviceConnection(carApi);
				return false;
			}
			catch (Exception)
			{
				MessageBox.Show(LocalizationStrings.Error_APIConnection);
				CloseDeviceConnection(carApi);

				return false;
			}
		}

		/// <summary>
		/// Maps each ECU type to its helper class, and several types share one. For example,
		/// M74_5_CAN and M86_Protect both get EcuSequenceProtocol, while M86_NoProtect gets
		/// EcuExchangeProtocol. Any type not listed returns null.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		ECUHelper CreateEcuHelper(ECUHelper.ECUType type)
		{
			switch (type)
			{
				case ECUHelper.ECUType.ME17_9_7_VAZ:
				case ECUHelper.ECUType.ME17_9_7_UAZ_M_E3:
				case ECUHelper.ECUType.ME17_9_7_UAZ_ME_E3:
				case ECUHelper.ECUType.ME17_9_7_UAZ_M_ME_E4:
					return new Ecu.WriteSequences.EcuWriteHelper(type);
				case ECUHelper.ECUType.M7_9_7:
					return new EcuProtocol.VINCheckECUHelper(type);
				case ECUHelper.ECUType.EMS3132:
					return new Ecu.Protocol.EcuSequenceBuilder(type);
				case ECUHelper.ECUType.M7_9_8:
					return new EcuProgramming.EcuWriteHandler(type);
				case ECUHelper.ECUType.ME17_9_71:
					return new gStR1esfccpp3WUtmi.EcuDataHandler(type);
				case ECUHelper.ECUType.M74_orCAN:
					return new EcuProtocolScripts.ExchangeStorageProtocol(type);
				case ECUHelper.ECUType.M74_5:
				case ECUHelper.ECUType.M74_5_CAN:
				case ECUHelper.ECUType.M74_5_Repair:
				case ECUHelper.ECUType.M75:
				case ECUHelper.ECUType.M75_Repair:
				case ECUHelper.ECUType.Mikas12:
				case ECUHelper.ECUType.Mikas12_Repair:
					return new EcuProtocolSequences.EcuSequenceProtocol(type);
				case ECUHelper.ECUType.M86_NoProtect:
					return new CarExchange.Protocols.EcuExchangeProtocol(type);
				case ECUHelper.ECUType.M86_Protect:
				case ECUHelper.ECUType.M86_Protect_Repair:
					return new EcuProtocolSequences.EcuSequenceProtocol(type);
				case ECUHelper.ECUType.Delphi_MR140:
				case ECUHelper.ECUType.Delphi_HV240:
				case ECUHelper.ECUType.Delphi_MR140_Repair:
				case ECUHelper.ECUType.Delphi_HV240_Repair:
					return new DelphiEcus.DelphiEcu(type);
			}

			return null;
		}

		/// <summary>
		/// Always returns true once the polling loop ends.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		bool Disconnect()
		{
			DisconnectDevice(GetConnectionControl(GetPrioritySender(carApi.protocolManager)));

			// Polls the stored connectionControl every 10 ms with no timeout, so the caller is
			// blocked until the state reaches DISCONNECTED.
			while (GetConnectionState(connectionControl) != CarAPILib.ConnectionState.CONN_STATE_DISCONNECTED)
				Thread.Sleep(10);

			StopAPIConnection();
			ReleaseAPIConnection();

			connectionControl = null;
			ecuHelper = null;
			CloseDeviceConnection(carApi);

			return true;
		}

		/// <summary>
		/// Detaches every response listener and clears each entry's Tag, which makes ExportEntries
		/// skip those entries afterwards.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void ReleaseEntries()
		{
			// The keys are copied first because the loop writes back into responseEntries while
			// iterating.
			var indexArray = responseEntries.Keys.ToArray();

			DataEntry entry;
			foreach (var index in indexArray)
			{
				entry = responseEntries[index];
				RemoveResponseListener(entry.Response, LocalizationStrings.ResponseValueName);
				entry.Tag = null;

				// Writing the entry back keeps the cleared Tag in the dictionary even when entry
				// is a copy.
				responseEntries[index] = entry;
			}

			SetElementValue("");
		}

		/// <summary>
		/// Builds one text from the Error_Start and Error_End1 strings plus one EntryStart…EntryEnd
		/// block for each entry that has a Tag, then shows it with SetElementValue.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void ExportEntries()
		{
			string error = default(string);
			string value;
			DataEntry item ;
			var values = responseEntries.Values.ToArray();

			error += LocalizationStrings.Error_Start;
			for (int i = 0; i < values.Length; i++)
			{
				item =  values[i];
				if (item.Tag == null)
					continue;

				// An entry that already has a value stops listening, so later responses do not
				// change it.
				if (IsResponseListened(item.Response))
					RemoveResponseListener(item.Response, LocalizationStrings.ResponseValueName);

				value = item.Tag.ToString();
				// The two characters after the start are skipped and the rest is parsed as hex.
				// For example, a tag "0x1A" matching a two-character prefix becomes 26, followed
				// by "0x1A" wrapped in ValueOpen and ValueClose.
				if (value.IndexOf(LocalizationStrings.HexPrefix) == 0)
					value = Convert.ToInt32(value.Substring(2), 16) + LocalizationStrings.ValueOpen + value + LocalizationStrings.ValueClose;

				error += LocalizationStrings.EntryStart + GetAbbreviation(item.Response) + LocalizationStrings.EntrySeparator + value + LocalizationStrings.EntryEnd;
			}
			error += LocalizationStrings.Error_End1;

			SetElementValue(error);
		}

		/// <summary>
		/// Stores a new Tag for an entry and re-exports the whole list.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		void UpdateEntry(int index, object tag, double percents)
		{
			DataEntry value;

			// Object == compares references, so passing the same instance returns early, while an
			// equal value in a different object still updates.
			if (responseEntries[index].Tag == tag)
				return;

			value = responseEntries[index];
			value.Tag = tag;
			responseEntries[index] = value;

			// Invoke blocks until ExportEntries has finished on the form's thread.
			Invoke(new MethodInvoker(ExportEntries));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void ReportProgress(CarAPILib.ConnectionState state, double percents)
		{
			// The state and percents are captured in the lambda and handled synchronously on the
			// form's thread.
			Invoke(new MethodInvoker(() => OnConnectionStateChanged(state, percents)));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnConnectionStateChanged(CarAPILib.ConnectionState state, double percents)
		{
			string strError;

			switch (state)
			{
				case CarAPILib.ConnectionState.CONN_STATE_NOT_INITIALIZED:
					statusLabel.Text = LocalizationStrings.ConnectionState_NotInitialized;
					ReleaseEntries();
					break;

				case CarAPILib.ConnectionState.CONN_STATE_CONNECTED:
					statusLabel.Text = LocalizationStrings.ConnectionState_Connected;
					connectButton.Text = LocalizationStrings.Button_Disconnect;
					itemComboBox.Enabled = false;

					// If the helper rejects the connection, the method disconnects and returns
					// before the progress bar is updated.
					if (ecuHelper != null && !ecuHelper.OnECUConnected(out strError))
					{
						Disconnect();

						if (!string.IsNullOrEmpty(strError))
							MessageBox.Show(strError);

						return;
					}

					// The exchange loop starts only when percents is exactly 100.
					if (percents == 100)
						RunExchangeLoop();
					break;

				case CarAPILib.ConnectionState.CONN_STATE_CONNECTING:
					statusLabel.Text = LocalizationStrings.ConnectionState_Connecting;
					break;

				case CarAPILib.ConnectionState.CONN_STATE_OPENED_DEVICE:
					statusLabel.Text = LocalizationStrings.ConnectionState_Opened;
					break;

				case CarAPILib.ConnectionState.CONN_STATE_ERROR:
					statusLabel.Text = LocalizationStrings.ConnectionState_Error;
					break;

				case CarAPILib.ConnectionState.CONN_STATE_CONNECT_FAULT:
					statusLabel.Text = LocalizationStrings.ConnectionState_Fault;
					break; 

				case CarAPILib.ConnectionState.CONN_STATE_DISCONNECTED:
					statusLabel.Text = LocalizationStrings.ConnectionState_Disconnected;
					connectButton.Text = LocalizationStrings.Button_Connect;
					itemComboBox.Enabled = true;
					break;
			}

			// The cast truncates, so 99.9 shows as 99; a value outside the bar's Minimum–Maximum
			// range throws.
			progressBar.Value = (int)percents;
		}
	}
}
