using Rendario.Applications.NanoMineral.BasicTypes;

namespace Rendario.Applications.NanoMineral.ProcessingTypes
{
    /// <summary>
    /// The progress states that stages of the processing share.
    /// </summary>
    public sealed class ProgressStates : IProgressState
    {
        public static readonly IProgressState LoadingDataProgressState = new ProgressStates("Loading data");

        private readonly string _text;

        private ProgressStates(string text)
        {
            _text = text;
        }

        public override string ToString() => _text;
    }
}
