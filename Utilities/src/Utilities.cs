/*
 * Declares callback delegate types that each take one string for error, progress or status
 * messages.
 */
using OpenQA.Selenium;
using System.Windows.Forms;

namespace Utilities
{
    public delegate void OnErrorDelegate(string error);
    public delegate void OnProgresDelegate(string progressMsg);
    public delegate void OnStatusDelegate(string msg);
    public delegate void ShowStatusDelegate(string msg);
}
