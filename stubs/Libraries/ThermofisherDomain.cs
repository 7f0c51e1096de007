// Stand-in for the maker's corporate-domain check (Nano.Utils.Common.QSUtils): outside the maker's network it is
// always false, and nothing opens it.
namespace Nano.Utils.Common.QSUtils
{
    public static class ThermofisherDomain
    {
        /// <summary>
        /// Whether this machine is in the maker's corporate domain, where every EDS detector may be imported.
        /// </summary>
        public static bool IsThermofisherDomain => false;
    }
}
