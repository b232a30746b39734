/*
 * Runs the settings form on an STA thread, with no allowed-groups sheet.
 */
using System;
using System.Windows.Forms;

namespace TalnoVelCore {
    static class Program {
        [STAThread]
        static void Main() {
            Application.Run(new MainForm());
        }
    }
}
