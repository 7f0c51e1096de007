/*
 * Splits one progress display into a fixed number of sub-displays, one per concurrent operation,
 * and reports their average to the shared destination. Each SimpleProgressDisplay keeps its own
 * percentage and calls back here on every update. State queries, state changes and cancel requests
 * pass straight through to the destination.
 */
using Rendario.Applications.NanoMineral.BasicTypes;
using System;
using System.Linq;

namespace Nano.Data.Import
{
    internal class CompoundProgressDisplayFactory
    {
        private readonly IProgressDisplay _destination;
        private readonly SimpleProgressDisplay[] _progressDisplay;

        public CompoundProgressDisplayFactory(int numSharedOperations, IProgressDisplay destination)
        {
            _destination = destination;
            if (numSharedOperations <= 0)
            {
                throw new ArgumentOutOfRangeException("The number of operations must be 1 or higher");
            }
            // There is one sub-display per operation, and each holds this factory as its callback.
            // GetProgressDisplay indexes this array, so valid steps run from 0 to
            // numSharedOperations - 1.
            _progressDisplay = Enumerable.Range(0, numSharedOperations).Select(n => new SimpleProgressDisplay(this)).ToArray();
        }

        public void RequestCancel()
        {
            _destination.RequestCancel();
        }

        internal void UpdateProgress()
        {
            // This is a plain mean of the sub-displays. With five operations, two at 100 and three
            // at 0, the destination receives 200 / 5 = 40.
            var totalProgress = _progressDisplay.Sum(p => p.PercentComplete) / _progressDisplay.Length;
            _destination.UpdateProgress(totalProgress);
        }

        public IProgressDisplay GetProgressDisplay(int step)
        {
            return _progressDisplay[step];
        }

        internal void SetProgressState(IProgressState newState)
        {
            _destination.SetProgressState(newState);
        }

        internal IProgressState GetProgressState()
        {
            return _destination.GetProgressState();
        }
    }
}
