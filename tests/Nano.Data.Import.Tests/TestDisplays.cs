using System.Collections.Generic;
using System.Windows.Forms;
using Rendario.Applications.NanoMineral.BasicTypes;

namespace Nano.Data.Import.Tests
{
    /// <summary>
    /// The test's progress display: keeps what it was told.
    /// </summary>
    internal sealed class RecordingProgressDisplay : IProgressDisplay
    {
        private IProgressState _state;

        public List<double> Progress { get; } = new List<double>();

        public void SetProgressState(IProgressState newState) => _state = newState;

        public IProgressState GetProgressState() => _state;

        public void UpdateProgress(double percentComplete)
        {
            lock (Progress)
            {
                Progress.Add(percentComplete);
            }
        }

        public void RequestCancel()
        {
        }
    }

    /// <summary>
    /// The test's message displayer: gives one answer and counts the messages.
    /// </summary>
    internal sealed class AnsweringMessageDisplayer : IMessageDisplayer
    {
        private readonly DialogResult _answer;

        public AnsweringMessageDisplayer(DialogResult answer = DialogResult.None)
        {
            _answer = answer;
        }

        public int MessagesShown { get; private set; }

        public DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, IWin32Window owner)
        {
            MessagesShown++;
            return _answer;
        }
    }
}
