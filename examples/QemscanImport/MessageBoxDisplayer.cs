/*
 * Shows each message as a modal Windows Forms message box, passing every argument to
 * MessageBox.Show with the owner first.
 */
using System.Windows.Forms;
using Rendario.Applications.NanoMineral.BasicTypes;

namespace QemscanImport
{
    internal class MessageBoxDisplayer : IMessageDisplayer
    {
        public DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, IWin32Window owner)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }
    }
}
