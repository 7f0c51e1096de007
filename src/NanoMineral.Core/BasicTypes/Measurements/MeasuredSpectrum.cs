namespace Rendario.Applications.NanoMineral.BasicTypes.ProcessedResults.Measurements
{
    /// <summary>
    /// The spectrum of a measured point; a QEMSCAN export keeps its spectra in the x-ray file instead.
    /// </summary>
    public class MeasuredSpectrum
    {
    }
}
