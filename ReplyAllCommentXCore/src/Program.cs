/*
 * Opens MainForm through its parameterless constructor, so every save writes a null allowed-group
 * sheet link.
 */
using System;
using System.Windows.Forms;

namespace ReplyAllCommentXCore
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
