namespace Rendario.Applications.NanoMineral.Database
{
    public enum DbConnectMode
    {
        ReadOnly,
        ReadWrite,

        /// <summary>
        /// No other connection can write while this one is open.
        /// </summary>
        ExclusiveReadOnly,

        /// <summary>
        /// No other connection can read or write once this one has written.
        /// </summary>
        ExclusiveReadWrite
    }
}
