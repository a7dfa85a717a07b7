/*
 * Runs the utility's main window on a single-threaded apartment thread, after turning on visual
 * styles and the newer text rendering.
 */
using System;
using System.Windows.Forms;

namespace Pololu.SimpleMotorController.SmcConfigurationUtility
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainWindow());
        }
    }
}
