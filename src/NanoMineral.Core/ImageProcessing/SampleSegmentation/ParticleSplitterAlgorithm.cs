/*
 * Lists the particle splitting methods; MlaStyle is the only member.
 */
namespace ImageProcessing.SampleSegmentation
{
    public enum ParticleSplitterAlgorithm
    {
        MlaStyle
    }
}
