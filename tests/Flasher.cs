using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ML2Mini;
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
    }
}
