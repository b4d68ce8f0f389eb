/*
 * Declares yes/no and yes/no/cancel prompts returning DialogResult, plain messages, and log
 * updates. Each dialog takes an isMetroUI flag that defaults to false.
 */
using System.Windows.Forms;

namespace ValraRia.Model
{
    public interface IUserNotifier
    {
        DialogResult AskYesNo(string message, string title, MessageBoxIcon icon, bool isMetroUI = false);
        DialogResult AskYesNoCancel(string message, string title, MessageBoxIcon icon, bool isMetroUI = false);
        void ShowMessage(string message, string title, MessageBoxIcon icon, bool isMetroUI = false);
        void UpdateLogs(Log log, bool doClean = false);
    }
}
