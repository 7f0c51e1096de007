/*
 * One sub-display handed out by CompoundProgressDisplayFactory. It keeps its own percentage, and
 * on each update has the factory recompute and forward the average. State reads, state writes and
 * cancel requests go through the factory to the shared destination, so all sub-displays share one
 * state and one cancel path.
 */
using Rendario.Applications.NanoMineral.BasicTypes;
using System;
using System.Drawing;
using System.Threading;

namespace Nano.Data.Import
{
    internal class SimpleProgressDisplay : IProgressDisplay
    {
        private readonly CompoundProgressDisplayFactory _progressDisplayFactory;
        internal SimpleProgressDisplay(CompoundProgressDisplayFactory progressFactory)
        {
            _progressDisplayFactory = progressFactory;
            PercentComplete = 0;
        }

        public void SetProgressState(IProgressState newState) => _progressDisplayFactory.SetProgressState(newState);

        public IProgressState GetProgressState() => _progressDisplayFactory.GetProgressState();
    
        public void CheckIfCancelIsPending()
        {
            // do nothing
        }

        public void UpdatePreviewImage(Bitmap previewImage)
        {
            throw new NotImplementedException();
        }

        public CancellationToken CancellationToken { get; }

        public void UpdateProgress(double percentComplete)
        {
            // The value is stored before the factory call because the factory reads
            // PercentComplete from every sub-display to form the average.
            PercentComplete = percentComplete;
            _progressDisplayFactory.UpdateProgress();
        }

        public void UpdateStateText(int value)
        {
            throw new NotImplementedException();
        }

        public string CurrentStateText { get; set; }

        /// <summary>
        /// State text stays local to this sub-display and is not forwarded.
        /// </summary>
        public void UpdateStateText(string value)
        {
            CurrentStateText = value;
        }

        public void RequestCancel()
        {
            _progressDisplayFactory.RequestCancel();
        }
        public double PercentComplete { get; private set; }
    }
}
