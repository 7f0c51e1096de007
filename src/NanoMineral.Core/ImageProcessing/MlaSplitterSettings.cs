namespace ImageProcessing.ParticleProcessing.MLA
{
    /// <summary>
    /// How the MLA-style splitter separates touching particles.
    /// </summary>
    public class MlaSplitterSettings
    {
        /// <summary>
        /// An imported measurement stores this as 0, as ImportDataStoresTheMeasurement checks.
        /// </summary>
        public int LoopIterations { get; set; }

        public SplitType[] SplitSequence { get; set; }

        public int EStepSize { get; set; }

        public int EDeaggAmount { get; set; }
    }
}
