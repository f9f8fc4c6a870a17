/*
 * Starts the Windows Forms application on an STA thread with visual styles, showing the ML2Mini
 * form.
 */
using System;
using System.Windows.Forms;

namespace Launcher
{
    internal static class Startup
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ML2Mini.ML2Mini());
        }
    }
}
