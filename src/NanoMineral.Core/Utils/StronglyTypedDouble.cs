namespace Rendario.Applications.NanoMineral.Utils
{
    /// <summary>
    /// A double that carries its unit <typeparamref name="T"/> in its type.
    /// </summary>
    public class StronglyTypedDouble<T>
    {
        public static StronglyTypedDouble<T> Create(double value)
        {
            return new StronglyTypedDouble<T> { Value = value };
        }

        public double Value { get; set; }
    }
}
