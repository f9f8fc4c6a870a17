/*
 * Drives the flasher window through its start-up behaviour: the unit list as the licence leaves
 * it, the choice kept across openings, the buttons each unit enables, and the check box that keeps
 * the window on top. Each test opens its own window with Flasher.Open and disposes it. A User
 * wrapped around the calls collects the messages the window shows.
 */
using System.Linq;
using System.Windows.Forms;
using ML2Mini;
using Xunit;
using Window = ML2Mini.ML2Mini;

namespace Tests
{
    public class FlasherStartTests
    {
        [Fact]
        public void TheListIsGroupedAndLockedByTheLicenceTheChoiceIsKeptAndConnectStopsAtTheProtectionScan()
        {
            using (User user = new User())
            {
                using (Window window = Flasher.Open())
                {
                    var items = window.Items();
                    // 29 entries, 6 of them group headings; only the headings are available and
                    // none can be selected, as the list stands without a licence.
                    Assert.Equal(29, items.Length);
                    Assert.Equal(6, items.Count(i => i.GroupItem));
                    Assert.All(items, i => Assert.Equal(i.GroupItem, i.Available));
                    Assert.All(items, i => Assert.False(i.IsSelectable));

                    window.Select(ECUHelper.ECUType.EMS3132);
                    // Enter in the combo box starts a connection; with no device attached it ends
                    // at the protection scan, which shows the one recorded message.
                    window.Call("OnComboKeyPress", window.Control<ComboBox>("itemComboBox"), new KeyPressEventArgs('\r'));
                    Assert.Equal(new[] { "No protection device found." }, user.Messages);
                }

                // Reloading the saved settings makes the second window read the choice the first
                // one stored, not a value still held in memory.
                typeof(Window).Assembly.GetType("ML2Mini.Properties.Settings").GetProperty("Default").GetValue(null).Call("Reload");
                using (Window window = Flasher.Open())
                    Assert.Equal(ECUHelper.ECUType.EMS3132, ((Window.ComboBoxItem)window.Control<ComboBox>("itemComboBox").SelectedItem).Value);
            }
        }

        [Fact]
        public void BrowseAndExportFollowWhatTheChosenUnitOffers()
        {
            using (Window window = Flasher.Open())
            {
                string Buttons(ECUHelper.ECUType type)
                {
                    window.Choose(type);
                    // Encodes connect, browse and export, in that order, as 1 for enabled and 0
                    // for disabled, so "110" means connect and browse are on and export is off.
                    return string.Concat(new[] { "connectButton", "browseButton", "exportButton" }.Select(b => window.Control<Button>(b).Enabled ? "1" : "0"));
                }
                Assert.Equal("110", Buttons(ECUHelper.ECUType.ME17_9_7_VAZ));
                Assert.Equal("111", Buttons(ECUHelper.ECUType.EMS3132));
                Assert.Equal("111", Buttons(ECUHelper.ECUType.M74_orCAN));
                Assert.Equal("100", Buttons(ECUHelper.ECUType.Delphi_HV240));
                Assert.Equal("000", Buttons(ECUHelper.ECUType.GROUP_M75));

                // A cleared selection turns the buttons off.
                window.Choose(ECUHelper.ECUType.EMS3132);
                window.Control<ComboBox>("itemComboBox").SelectedIndex = -1;
                Assert.False(window.Control<Button>("connectButton").Enabled);
            }
        }

        [Fact]
        public void TheCheckBoxKeepsTheWindowOnTop()
        {
            using (Window window = Flasher.Open())
            {
                window.Control<CheckBox>("autoDetectCheckBox").Checked = true;
                Assert.True(window.TopMost);
                window.Control<CheckBox>("autoDetectCheckBox").Checked = false;
                Assert.False(window.TopMost);
            }
        }
    }
}
