/*
 * Implements the notifier interface with standard modal Windows Forms message boxes. The private
 * constructor means the only instance is the shared Instance field. Both question prompts default
 * to their non-committing button.
 */
using ValraRia.Model;
using System.Windows.Forms;

namespace ValraRia
{
    internal sealed class WinFormsNotifier : IUserNotifier
    {
        public static readonly WinFormsNotifier Instance = new WinFormsNotifier();

        private WinFormsNotifier() { }

        public DialogResult AskYesNo(string message, string title, MessageBoxIcon icon, bool isMetroUI = false)
        {
            // Button2 of a Yes/No box is No, so pressing Enter declines.
            return MessageBox.Show(message, title, MessageBoxButtons.YesNo, icon, MessageBoxDefaultButton.Button2);
        }

        public DialogResult AskYesNoCancel(string message, string title, MessageBoxIcon icon, bool isMetroUI = false)
        {
            // Button3 here is Cancel, so pressing Enter backs out.
            return MessageBox.Show(message, title, MessageBoxButtons.YesNoCancel, icon, MessageBoxDefaultButton.Button3);
        }

        public void ShowMessage(string message, string title, MessageBoxIcon icon, bool isMetroUI = false)
        {
            MessageBox.Show(message, title, MessageBoxButtons.OK, icon);
        }

        public void UpdateLogs(Log log, bool doClean = false)
        {
        }
    }
}
