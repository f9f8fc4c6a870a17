/*
 * Drives the ML2Mini window end to end against the stub adapter. Each test picks an ECU type,
 * presses a button, and then checks the messages the user saw, the window's private fields and its
 * controls. User is given the file the dialog should return and, for the read, the answer to its
 * prompt; its Messages list holds what was shown. Disconnect runs in finally, so a failed
 * assertion does not leave the stub connection open for the next test.
 */
using System.IO;
using System.Windows.Forms;
using CarAPILib;
using ML2Mini;
using Xunit;
using Window = ML2Mini.ML2Mini;

namespace Tests
{
    public class ExchangeLoopTests
    {
        [Fact]
        public void AWriteStartedBehindTheScanRunsEveryStorageToTheFinalMessage()
        {
            string file = Path.GetTempFileName();
            // The write reads its image from this 1,048,576-byte (1 MiB) temporary file, which
            // finally deletes.
            File.WriteAllBytes(file, new byte[1048576]);
            using (Window window = Flasher.Open())
            {
                try
                {
                    window.Choose(ECUHelper.ECUType.ME17_9_7_UAZ_M_ME_E4);
                    window.ConnectBehindTheScan(ECUHelper.ECUType.ME17_9_7_UAZ_M_ME_E4);
                    // The SM adapter has no power manager: no reading, and no exception.
                    Assert.Equal("", ((CarAPIUtilities.CarAPIUtilities)window.Field("carApi")).CheckPowerSupply());
                    int completed = 0;
                    CoSequenceExecutorClass executor = (CoSequenceExecutorClass)window.Field("sequenceExecutor");
                    // The stub executor fires OnSequenceComplete once for each storage processed.
                    // Subscribing before the click counts every storage of the write, and 4 below
                    // means four storages ran.
                    executor.OnSequenceComplete += succeeded => completed++;
                    using (User user = new User(Flasher.ChooseFile(window.Field("openFileDialog"), file)))
                    {
                        window.Control<Button>("browseButton").PerformClick();
                        // Pumps window messages until the user has seen at least one message.
                        Flasher.Pump(() => user.Messages.Count > 0);
                        // Exactly one message, the completion text, means no error was shown on
                        // the way.
                        Assert.Equal(new[] { LocalizationStrings.Sequence_Completed }, user.Messages);
                    }
                    Assert.Equal(4, completed);
                    Assert.Equal(100, window.Control<ProgressBar>("progressBar").Value);
                    Assert.NotEmpty(window.Control<Label>("elapsedLabel").Text);
                    // The pending storages are cleared to null once the run ends.
                    Assert.Null(window.Field("exchangeStorages"));
                }
                finally
                {
                    window.Call("Disconnect");
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void AReadExportedBehindTheScanRunsAfterItsPromptIsAnswered()
        {
            // A new Guid gives a path that does not exist yet, for the save dialog to return.
            string file = Path.Combine(Path.GetTempPath(), "read-" + System.Guid.NewGuid() + ".bin");
            using (Window window = Flasher.Open())
            {
                try
                {
                    window.Choose(ECUHelper.ECUType.EMS3132);
                    window.ConnectBehindTheScan(ECUHelper.ECUType.EMS3132);
                    // DialogResult.Yes answers the prompt shown before the read starts.
                    using (User user = new User(Flasher.ChooseFile(window.Field("saveFileDialog"), file), DialogResult.Yes))
                    {
                        window.Control<Button>("exportButton").PerformClick();
                        Flasher.Pump(() => user.Messages.Count > 1);
                        // The prompt's text comes first, then the completion message.
                        Assert.Equal(new[] { "#18022", LocalizationStrings.Sequence_Completed }, user.Messages);
                    }
                    // The stub Exchange keeps the last storage it processed, so its 685 items show
                    // that the read for this unit ran.
                    CarExchangeStorageLib.IExchangeStorage run = (CarExchangeStorageLib.IExchangeStorage)((IExchange)Window.GetExchange(window.Field("connectionControl"))).exchangeStorage;
                    Assert.Equal(685u, run.count);
                }
                finally
                {
                    window.Call("Disconnect");
                }
            }
        }

        [Fact]
        public void AHelperThatThrowsShowsTheErrorAndLeavesNothingPending()
        {
            string file = Path.GetTempFileName();
            using (Window window = Flasher.Open())
            using (User user = new User(Flasher.ChooseFile(window.Field("openFileDialog"), file)))
            {
                // Browse is pressed with no connection made first.
                window.Choose(ECUHelper.ECUType.M75);
                window.Control<Button>("browseButton").PerformClick();
                // The expected text is the default message of a parameterless Exception. It is
                // taken from new Exception().Message, so the test holds under any UI language.
                Assert.Equal(new[] { new System.Exception().Message }, user.Messages);
                Assert.Null(window.Field("exchangeStorages"));
                Assert.Equal(LocalizationStrings.ConnectionState_Disconnected, window.Control<Label>("statusLabel").Text);
            }
            // Deleted only after the window is disposed, once nothing holds the file.
            File.Delete(file);
        }
    }
}
