using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Rendario.Applications.NanoMineral.BasicTypes;

namespace Nano.Data.Import.Tests
{
    /// <summary>
    /// The test's progress display: keeps what it was told, and sets the cancel event, when it is given one, once
    /// the progress passes a percentage.
    /// </summary>
    internal sealed class RecordingProgressDisplay : IProgressDisplay
    {
        private readonly ManualResetEvent _cancel;
        private readonly double _cancelAbovePercent;
        private IProgressState _state;

        public RecordingProgressDisplay(ManualResetEvent cancel = null, double cancelAbovePercent = 0)
        {
            _cancel = cancel;
            _cancelAbovePercent = cancelAbovePercent;
        }

        public List<double> Progress { get; } = new List<double>();

        public void SetProgressState(IProgressState newState) => _state = newState;

        public IProgressState GetProgressState() => _state;

        public void UpdateProgress(double percentComplete)
        {
            // The lock keeps the list whole if updates arrive from more than one thread at a time.
            lock (Progress)
            {
                Progress.Add(percentComplete);
            }

            // With the default threshold of 0 and no event, nothing is cancelled. Otherwise the
            // event is set at every update above the threshold, and setting a ManualResetEvent
            // that is already set changes nothing.
            if (percentComplete > _cancelAbovePercent)
            {
                _cancel?.Set();
            }
        }

        /// <summary>
        /// Cancelling comes only from the event, not from this call.
        /// </summary>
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

        /// <summary>
        /// Gives the same answer whatever the buttons are; the default answer is DialogResult.None.
        /// </summary>
        public DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, IWin32Window owner)
        {
            MessagesShown++;
            return _answer;
        }
    }
}
