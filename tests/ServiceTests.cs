/*
 * Opens the service dialog from the flasher window's help link and checks what it shows and does:
 * the dongle serial and licence state, the support text copied to the clipboard, the refusal of
 * bad licence files, and log saving. Open finds the dialog through a User callback and runs each
 * test's actions on the dialog's own message loop. File dialogs opened by the dialog are answered
 * with a given path.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ML2Mini;
using Xunit;
using Window = ML2Mini.ML2Mini;

namespace Tests
{
    /// <summary>
    /// The service dialog, opened as the window opens it from its help link.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// The serial the tests expect the dialog to show and to copy.
        /// </summary>
        private const string Serial = "4D4C320013579BDF02468ACE10325476";

        /// <summary>
        /// Opens the dialog with a click on the help link, runs the actions in it, then closes it;
        /// answers its message boxes, and its file dialog named by dialogField with the file.
        /// </summary>
        private static User Open(Window window, MouseButtons button, Action<Service> actions, string dialogField = null, string file = null)
        {
            Service opened = null;
            bool chosen = false;
            User user = new User(form =>
            {
                // Only the first Service form gets the actions; BeginInvoke defers them until the
                // dialog is running its loop, and closing it there ends the modal call.
                if (form is Service service && opened == null)
                {
                    opened = service;
                    service.BeginInvoke(new Action(() =>
                    {
                        actions(service);
                        service.Close();
                    }));
                }
                else if (opened != null && dialogField != null && !chosen)
                {
                    // Any later form is answered as the file dialog, once, with the file, through
                    // the dialog field named by dialogField.
                    chosen = Flasher.ChooseFile(opened.Field(dialogField), file)(form);
                }
                return false;
            });
            using (user)
            {
                LinkLabel link = window.Control<LinkLabel>("helpLinkLabel");
                // Calls the window's link handler directly with the given button, as a click
                // would.
                window.Call("OnStatusLinkClicked", link, new LinkLabelLinkClickedEventArgs(link.Links[0], button));
            }
            return user;
        }

        private static void ClickLink(Service service, string link)
        {
            LinkLabel label = (LinkLabel)service.Field(link);
            // OnLinkClicked is protected, so reflection is used to raise the link's click.
            label.Call("OnLinkClicked", new LinkLabelLinkClickedEventArgs(label.Links[0], MouseButtons.Left));
        }

        private static string Text(Service service, string label) => ((Control)service.Field(label)).Text;

        [Fact]
        public void TheDialogShowsTheDongleSerialAndItsLicenceState()
        {
            using (Window window = Flasher.Open())
            {
                string serial = null, state = null;
                Open(window, MouseButtons.Left, service =>
                {
                    serial = Text(service, "deviceSNLabel");
                    state = Text(service, "licenseFileStatusLabel");
                });
                Assert.Equal(Serial, serial);
                Assert.Equal("No License file was uploaded, open 'Update License' tab to upload", state);
            }
        }

        [Fact]
        public void ContactingSupportCopiesTheSerialLine()
        {
            using (Window window = Flasher.Open())
            {
                string copied = null;
                User user = Open(window, MouseButtons.Left, service =>
                {
                    ClickLink(service, "openCarProblemsLink");
                    // The clipboard is read inside the action, while the dialog is still open.
                    copied = Clipboard.GetText();
                });
                // The copied text is the serial line ending in CRLF, and the message repeats it
                // after its lead-in.
                Assert.Equal("ML2mini S/N: " + Serial + "\r\n", copied);
                Assert.Equal(new[] { "Following data was copied to clipboard, send it to service department:\r\n" + copied }, user.Messages);
            }
        }

        [Fact]
        public void ALicenceFileIsRefusedAsDamagedOrAsOneForAnotherDongle()
        {
            string file = Path.GetTempFileName();
            using (Window window = Flasher.Open())
            {
                // Unclosed XML is refused as damaged.
                File.WriteAllText(file, "<License><Key>");
                User damaged = Open(window, MouseButtons.Left, service => ClickLink(service, "zipFileOpenButton"), "zipFileOpenDialog", file);
                // Well-formed XML with key 00 is read, but refused as belonging to another device.
                File.WriteAllText(file, "<?xml version=\"1.0\"?><License><Key>00</Key></License>");
                User other = Open(window, MouseButtons.Left, service => ClickLink(service, "zipFileOpenButton"), "zipFileOpenDialog", file);
                Assert.Equal(new[] { "Invalid or damaged license file" }, damaged.Messages);
                Assert.Equal(new[] { "License file is for another ML2mini device. Please, contact service provider for correct license" }, other.Messages);
            }
            File.Delete(file);
        }

        [Fact]
        public void TheLogFileHoldsWhatTheProgramPostedAndWithAConnectionTheExchangeStorage()
        {
            string log = Path.Combine(Path.GetTempPath(), "log-" + Guid.NewGuid() + ".txt");
            string image = Path.GetTempFileName();
            // 851968 bytes, the size M7_9_8 accepts.
            File.WriteAllBytes(image, Enumerable.Repeat((byte)0xFF, 851968).ToArray());
            using (Window window = Flasher.Open())
            {
                try
                {
                    User user = Open(window, MouseButtons.Left, service => ClickLink(service, "logFilesLink"), "logFileSaveDialog", log);
                    Assert.Equal(new[] { "Log file saved: " + log }, user.Messages);
                    // Before any connection, the log holds no exchange storage.
                    Assert.DoesNotContain("Exchange storage:", File.ReadAllText(log));

                    window.Choose(ECUHelper.ECUType.M7_9_8);
                    window.ConnectBehindTheScan(ECUHelper.ECUType.M7_9_8);
                    using (User writer = new User(Flasher.ChooseFile(window.Field("openFileDialog"), image)))
                    {
                        window.Control<Button>("browseButton").PerformClick();
                        // Pumps messages until the write reports its result.
                        Flasher.Pump(() => writer.Messages.Count > 0);
                        Assert.Equal(new[] { LocalizationStrings.Sequence_Completed }, writer.Messages);
                    }
                    File.Delete(log);
                    Open(window, MouseButtons.Right, service => ClickLink(service, "logFilesLink"), "logFileSaveDialog", log);
                    // Each log line starts with a time given to the millisecond.
                    Assert.Matches(@"\d\d:\d\d:\d\d\.\d{3} gGUI_STR_LOG_INFO: Done\.\r\n", File.ReadAllText(log));
                    // After a write, the log includes the exchange storage as XML, starting with
                    // the first request (SID 31, data 01 00) and its 71 01 answer.
                    Assert.Contains("Exchange storage:\r\n<ExchangeStorage><Item><Request SID=\"31\" Data=\"01 00\" /><Response SID=\"71\" Data=\"01\" />", File.ReadAllText(log));
                }
                finally
                {
                    // Disconnect and file removal run even when an assertion fails.
                    window.Call("Disconnect");
                    File.Delete(log);
                    File.Delete(image);
                }
            }
        }
    }
}
