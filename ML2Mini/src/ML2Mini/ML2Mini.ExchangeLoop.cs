/*
 * Runs a list of exchange storages against the connected unit one at a time. Browse and export
 * pick a file and hand RunSequence a builder, which fills the storages; RunExchangeLoop then
 * starts the storage at currentIndex. The adapter's step and completion events reach
 * UpdateProgressDisplay and HandleSequenceRun on the window's thread, and HandleSequenceRun either
 * starts the next storage or ends the run. exchangeStorages, currentIndex, isBusy and the
 * stopwatch carry the run's state between these calls. InitAPIConnection must run before
 * StartAPIConnection so that the handler fields are set when they are attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using CarAPILib;

namespace ML2Mini
{
	public partial class ML2Mini : Form
	{
		/// <summary>
		/// The builder fills the list by ref and returns false to refuse; RunSequence treats false
		/// or an empty list as nothing to run.
		/// </summary>
		private delegate bool SequenceBuilder(ECUHelper helper, ref List<CarExchangeStorageLib.IExchangeStorage> storages);

		/// <summary>
		/// The handler instances are kept in fields so that StopAPIConnection removes the same
		/// delegates that StartAPIConnection added.
		/// </summary>
		private _IConnectionControlEvents_OnChangeConnectionStateEventHandler connectionStateHandler;
		private _ISequenceExecutorEvents_OnSequenceStepEventHandler sequenceStepHandler;
		private _ISequenceExecutorEvents_OnSequenceCompleteEventHandler sequenceCompleteHandler;

		/// <summary>
		/// Opens the adapter, unless it is open already, and hands it the unit's protocol.
		/// </summary>
		bool IsCarModuleConnected(ECUHelper helper, CarAPIUtilities.CarAPIUtilities api)
		{
			if (!IsDeviceOpened(api) && !OpenDeviceConnection(api, DeviceType.SMDevice, "ConfigurationName", LocalizationStrings.DeviceCheckId))
			{
				return false;
			}
			return LoadEcuProtocol(helper, api);
		}

		/// <summary>
		/// The adapter raises its events on its own thread; each one is handed to the window's
		/// thread in the order it came.
		/// </summary>
		void InitAPIConnection()
		{
			// Each event copies its arguments into a new callback object, so every queued call
			// reports the values of its own event.
			connectionStateHandler = (state, percents) => BeginInvokeDelegate(this, new MethodInvoker(new ConnectionProgress { owner = this, connectionState = state, progress = percents }.Report));
			sequenceStepHandler = (step, size) => BeginInvokeDelegate(this, new MethodInvoker(new StepProgressCallback { owner = this, currentStepIndex = step, sequenceSize = size }.ReportStep));
			sequenceCompleteHandler = succeeded => BeginInvokeDelegate(this, new MethodInvoker(new CompletionCallback { owner = this, succeeded = succeeded }.NotifyCompleted));
		}

		void StartAPIConnection()
		{
			AddConnectionStateHandler(connectionControl, connectionStateHandler);
			AddSequenceStepHandler(sequenceExecutor, sequenceStepHandler);
			AddSequenceCompleteHandler(sequenceExecutor, sequenceCompleteHandler);
			// The handlers are attached before ConnectDevice, so state changes raised while
			// connecting are already handled.
			ConnectDevice(connectionControl);
		}

		void StopAPIConnection()
		{
			RemoveConnectionStateHandler(connectionControl, connectionStateHandler);
			RemoveSequenceStepHandler(sequenceExecutor, sequenceStepHandler);
			RemoveSequenceCompleteHandler(sequenceExecutor, sequenceCompleteHandler);
		}

		void ReleaseAPIConnection()
		{
			connectionStateHandler = null;
			sequenceStepHandler = null;
			sequenceCompleteHandler = null;
			sequenceExecutor = null;
		}

		bool IsApiConnectionCorrect(object control)
		{
			ConnectionState state = GetConnectionState(control);
			// Only error and connect-fault count as wrong; every other state, including a not yet
			// connected one, passes.
			return state != ConnectionState.CONN_STATE_ERROR && state != ConnectionState.CONN_STATE_CONNECT_FAULT;
		}

		/// <summary>
		/// Starts the pending storage at currentIndex; HandleSequenceRun starts the next one when
		/// it completes. The elapsed time runs from the first storage to the last.
		/// </summary>
		void RunExchangeLoop()
		{
			// isBusy stops a second storage from starting while one is running, and an index past
			// the end means nothing is left to run.
			if (exchangeStorages == null || isBusy || currentIndex >= GetStorageListCount(exchangeStorages))
			{
				return;
			}
			// The stopwatch and timer are only started for the first storage, so the elapsed time
			// spans the whole list.
			if (currentIndex == 0)
			{
				ResetStopwatch(stopwatch);
				StartStopwatch(stopwatch);
				SetTimerEnabled(refreshTimer, true);
			}
			isBusy = true;
			object storage = exchangeStorages[currentIndex];
			object exchange = GetExchange(connectionControl);
			object protocol = GetProtocol(carApi.protocolManager);
			bool started;
			// The protocol type picks the call: KWP2000 and ISO15765 pass the protocol's ECU and
			// tester ids, and any other type runs as a script.
			switch (GetProtocolType(connectionControl))
			{
				case ProtocolType.PROTOCOL_TYPE_KWP2000:
					started = ProcessKwpSequence(exchange, storage, null, true, GetEcuId(protocol), GetTesterId(protocol));
					break;
				case ProtocolType.PROTOCOL_TYPE_ISO15765:
					started = ProcessIsotpSequence(exchange, storage, null, true, GetIsoEcuId(protocol), GetIsoTesterId(protocol));
					break;
				default:
					started = ProcessScriptSequence(exchange, storage, null, true);
					break;
			}
			// A sequence that fails to start is handled like a failed run, which stops the loop
			// and reports the failure.
			if (!started)
			{
				HandleSequenceRun(false);
			}
		}

		/// <summary>
		/// The bar covers all storages: with two storages, the last step of the first one shows 50.
		/// </summary>
		void UpdateProgressDisplay(uint currentStepIndex, uint sequenceSize)
		{
			if (exchangeStorages == null)
			{
				return;
			}
			// With storage 1 of 2 at step 5 of 10, this gives (100 + 50) / 2 = 75.
			SetProgressValue(progressBar, (int)((currentIndex * 100.0 + currentStepIndex * 100.0 / sequenceSize) / GetStorageListCount(exchangeStorages)));
		}

		void HandleSequenceRun(bool succeeded)
		{
			isBusy = false;
			// The index advances even on failure, but the next storage only runs after a success
			// with more storages left.
			currentIndex++;
			if (succeeded && currentIndex < GetStorageListCount(exchangeStorages))
			{
				RunExchangeLoop();
				return;
			}
			StopStopwatch(stopwatch);
			SetTimerEnabled(refreshTimer, false);
			// Called once directly so that the label shows the final time after the timer stops.
			OnElapsedTick(this, EventArgs.Empty);
			// Clearing the list ends the run; later step events then return early, and
			// RunExchangeLoop does nothing.
			exchangeStorages = null;
			string message = succeeded ? LocalizationStrings.Sequence_Completed : LocalizationStrings.Sequence_Failed;
			PostLogString(logHelper, succeeded ? ServiceAPILib.LogStringType.gGUI_STR_LOG_INFO : ServiceAPILib.LogStringType.gGUI_STR_LOG_ERROR, message);
			ShowMessage(message);
		}

		private void OnBrowseClick(object sender, EventArgs e)
		{
			if (ShowCommonDialog(openFileDialog) != DialogResult.OK)
			{
				return;
			}
			string fileName = (string)GetDialogFileName(openFileDialog);
			byte[] data;
			try
			{
				// The whole file is read into memory, with the stream's length as the byte count;
				// any read error is shown and no sequence is built.
				using (BinaryReader reader = new BinaryReader((Stream)OpenFileForRead(fileName), (Encoding)GetDefaultEncoding()))
				{
					data = (byte[])ReadBytesFromReader(reader, (int)GetStreamLength(GetReaderStream(reader)));
				}
			}
			catch (Exception ex)
			{
				ShowMessage(GetExceptionMessage(ex));
				return;
			}
			RunSequence((ECUHelper helper, ref List<CarExchangeStorageLib.IExchangeStorage> storages) => helper.GenerateWriteSequence(ref storages, data, fileName));
		}

		private void OnExportClick(object sender, EventArgs e)
		{
			if (ShowCommonDialog(saveFileDialog) != DialogResult.OK)
			{
				return;
			}
			string fileName = (string)GetDialogFileName(saveFileDialog);
			RunSequence((ECUHelper helper, ref List<CarExchangeStorageLib.IExchangeStorage> storages) => helper.GenerateReadSequence(ref storages, fileName));
		}

		/// <summary>
		/// The selected unit's helper builds the storages; they run once the unit is connected. A
		/// helper that refuses has shown its own message, and one that throws shows the error;
		/// either way nothing is left pending.
		/// </summary>
		private void RunSequence(SequenceBuilder build)
		{
			ECUHelper.ECUType type = (ECUHelper.ECUType)GetItemValue(GetSelectedComboItem(itemComboBox));
			List<CarExchangeStorageLib.IExchangeStorage> storages = new List<CarExchangeStorageLib.IExchangeStorage>();
			try
			{
				if (!build(CreateEcuHelper(type), ref storages) || storages.Count == 0)
				{
					return;
				}
			}
			catch (Exception ex)
			{
				ShowMessage(GetExceptionMessage(ex));
				return;
			}
			// The index is reset before connecting; if the unit is not connected and ConnectDevice
			// fails, the storages are dropped so none stay pending.
			exchangeStorages = storages;
			currentIndex = 0;
			if (carApi.IsConnected)
			{
				RunExchangeLoop();
			}
			else if (!ConnectDevice(type))
			{
				exchangeStorages = null;
			}
		}
	}
}
