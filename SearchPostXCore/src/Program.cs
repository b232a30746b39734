/*
 * Runs the settings window, built with its default constructor options, until the window closes.
 */
using System;
using System.Windows.Forms;

namespace SearchPostXCore
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
