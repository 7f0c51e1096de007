/*
 * Receives progress from a long operation: a state, a percentage and a cancel request.
 */
namespace Rendario.Applications.NanoMineral.BasicTypes
{
    public interface IProgressDisplay
    {
        void SetProgressState(IProgressState newState);

        IProgressState GetProgressState();

        /// <param name="percentComplete">From 0 to 100.</param>
        void UpdateProgress(double percentComplete);

        void RequestCancel();
    }
}
