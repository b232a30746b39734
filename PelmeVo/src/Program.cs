/*
 * Starts the Windows Forms message loop with a new MainForm as the main window.
 */
using System;
using System.Windows.Forms;

namespace PelmeVo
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
