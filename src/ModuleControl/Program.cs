/*
 * Starts the Windows Forms app with visual styles and shows the SingleModule window until the user
 * closes it.
 */
using System;
using System.Windows.Forms;

namespace ModuleControl
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // All log lines go to the console.
            log4net.Config.BasicConfigurator.Configure();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks on the message loop until the form closes, which ends the program.
            Application.Run(new SingleModule());
        }
    }
}
