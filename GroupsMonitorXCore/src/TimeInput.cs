/*
 * Time-of-day input whose base uses the "HH:mm" format.
 */
using HttpBotFramework.GUI.Inputs;

namespace GroupsMonitorXCore
{
    public class TimeInput : DateTimeInput
    {
        public TimeInput(string name, string title) : base(name, title, "HH:mm")
        {

        }
    }
}
