/*
 * Switches the current thread's culture for the life of a using block and restores the earlier
 * culture on Dispose. Dispose sets the culture of whichever thread calls it, so it must run on the
 * thread that created the scope.
 */
using global::System;
using global::System.Globalization;
using global::System.Threading;

namespace Nano.Utils.Common.System
{
    /// <summary>
    /// Sets the thread's culture until it is disposed.
    /// </summary>
    public sealed class CultureScope : IDisposable
    {
        private readonly CultureInfo _previousCulture;

        private CultureScope(CultureInfo culture)
        {
            // Captured before the change so that Dispose can put it back.
            _previousCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = culture;
        }

        public static IDisposable SetInvariantCulture()
        {
            return new CultureScope(CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = _previousCulture;
        }
    }
}
