namespace ImageProcessing.ParticleProcessing.MLA
{
    /// <summary>
    /// EDeag is the only value, so every entry of SplitSequence is one.
    /// </summary>
    public enum SplitType
    {
        /// <summary>
        /// Erosion deagglomeration.
        /// </summary>
        EDeag
    }
}
