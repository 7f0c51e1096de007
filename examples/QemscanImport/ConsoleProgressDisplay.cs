/*
 * Prints progress to the console. Each new state is stored and printed, and a percentage is
 * printed only when its whole part changes. Both writers take the same lock, so a state line and a
 * percent line are never written together.
 */
using System;
using Rendario.Applications.NanoMineral.BasicTypes;

namespace QemscanImport
{
    /// <summary>
    /// Prints each progress state, and the progress in whole percents.
    /// </summary>
    internal class ConsoleProgressDisplay : IProgressDisplay
    {
        private readonly object _lock = new object();
        private IProgressState _state;
        /// <summary>
        /// Starts at -1, which no update can equal, so the first update prints even when it is 0.
        /// </summary>
        private int _percent = -1;

        public void SetProgressState(IProgressState newState)
        {
            lock (_lock)
            {
                _state = newState;
                Console.WriteLine(newState);
            }
        }

        public IProgressState GetProgressState() => _state;

        public void UpdateProgress(double percentComplete)
        {
            lock (_lock)
            {
                // The cast truncates: 41.2 and then 41.9 both give 41, so only the first prints.
                // 42.0 then prints 42.
                if ((int)percentComplete != _percent)
                {
                    _percent = (int)percentComplete;
                    Console.WriteLine("{0}%", _percent);
                }
            }
        }

        public void RequestCancel()
        {
            Console.WriteLine("Cancel requested");
        }
    }
}
