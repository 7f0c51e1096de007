namespace ClassifiedResult.Interface.Particles
{
    /// <summary>
    /// Whether and how particulation looks for pores inside particles.
    /// </summary>
    public class PorositySettings
    {
        public static readonly PorositySettings Disabled = new PorositySettings();

        private PorositySettings()
        {
        }
    }
}
