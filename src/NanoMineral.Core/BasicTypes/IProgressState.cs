namespace Rendario.Applications.NanoMineral.BasicTypes
{
    /// <summary>
    /// A stage of a long operation, shown by an <see cref="IProgressDisplay"/>; its text is its ToString().
    /// </summary>
    public interface IProgressState
    {
    }
}
