using System;
using System.Windows.Forms;

namespace XMLMerge
{
    static class Program
    {
        /// <summary>
        /// Takes the current set list's path and the newly delivered one's.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();

            MainForm form = new MainForm();
            LogicPerformance logic = new LogicPerformance(args[0], args[1]);
            new Connector(form, logic);
            form.Shown += (s, e) =>
            {
                // A load error, or a save error when nothing differs, reaches the user here; the
                // merge button's errors are shown by the form.
                try
                {
                    logic.Run();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            };
            Application.Run(form);
        }
    }
}
