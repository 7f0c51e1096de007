/*
 * Shows a message box with an optional owner window and returns the button chosen.
 */
using System.Windows.Forms;

namespace Rendario.Applications.NanoMineral.BasicTypes
{
    public interface IMessageDisplayer
    {
        DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, IWin32Window owner);
    }
}
