/*
 * Starts the monitor by running its settings window until it closes.
 */
using System;
using System.Windows.Forms;

namespace GroupsMonitorXCore
{
    static class Program
    {
        /// <summary>
        /// Windows Forms requires the UI thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
