using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ML2Mini;
using Xunit;
using Window = ML2Mini.ML2Mini;
using Item = ML2Mini.ML2Mini.ComboBoxItem;

namespace Tests
{
    /// <summary>
    /// The flasher's window as Startup builds it, and the window's own private steps, reached as
    /// the window reaches them.
    /// </summary>
    static class Flasher
    {
        public static Window Open()
        {
            Window window = new Window();
            window.Show();
            return window;
        }

        public static T Control<T>(this Window window, string name) where T : Control => (T)window.Controls[name];

        public static Item[] Items(this Window window) => window.Control<ComboBox>("itemComboBox").Items.Cast<Item>().ToArray();

        public static void Select(this Window window, ECUHelper.ECUType type) =>
            window.Control<ComboBox>("itemComboBox").SelectedItem = window.Items().First(i => (ECUHelper.ECUType)i.Value == type);

        public static object Call(this object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);

        public static object Field(this object target, string field) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).GetValue(target);

        public static void SetField(this object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).SetValue(target, value);

        /// <summary>
        /// Licenses the entry, as the dongle would, and chooses it.
        /// </summary>
        public static void Choose(this Window window, ECUHelper.ECUType type)
        {
            window.Items().First(i => (ECUHelper.ECUType)i.Value == type).Available = true;
            window.Select(type);
        }

        public static ECUHelper Helper(this Window window, ECUHelper.ECUType type) => (ECUHelper)window.Call("CreateEcuHelper", type);

        /// <summary>
        /// Connects as ConnectDevice does once the protection scan has passed, and waits for the
        /// connected state.
        /// </summary>
        public static void ConnectBehindTheScan(this Window window, ECUHelper.ECUType type)
        {
            object carApi = window.Field("carApi");
            window.SetField("ecuHelper", window.Helper(type));
            Assert.True((bool)window.Call("IsCarModuleConnected", window.Field("ecuHelper"), carApi));
            object connectionControl = Window.GetConnectionControl(Window.GetPrioritySender(((CarAPIUtilities.CarAPIUtilities)carApi).protocolManager));
            window.SetField("connectionControl", connectionControl);
            window.SetField("sequenceExecutor", Window.GetSequenceExecutor(Window.GetExchange(connectionControl)));
            window.Call("InitAPIConnection");
            window.Call("StartAPIConnection");
            Assert.True((bool)window.Call("IsApiConnectionCorrect", connectionControl));
            Pump(() => window.Control<Label>("statusLabel").Text == LocalizationStrings.ConnectionState_Connected);
        }

        /// <summary>
        /// Runs the window's message loop until the condition holds.
        /// </summary>
        public static void Pump(Func<bool> until)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!until())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            }
        }

        /// <summary>
        /// A step for User: types the path into the file dialog and presses its button once the
        /// tick is over.
        /// </summary>
        public static Func<Form, bool> ChooseFile(object dialog, string path) => form =>
        {
            if (form != typeof(CommonDialog).GetField("form", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog))
                return false;
            ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog)).Text = path;
            form.BeginInvoke(new Action(((Button)typeof(FileDialog).GetField("openSaveButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog)).PerformClick));
            return true;
        };
    }
}
