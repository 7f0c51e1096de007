using System;
using Nano.Utils.Common.Databases;

namespace Rendario.Applications.NanoMineral.Database
{
    /// <summary>
    /// Connects to one measurement's database.
    /// </summary>
    public interface IXRayDbContextFactory
    {
        /// <summary>
        /// Raised by <see cref="Migrate"/> just before it changes the schema.
        /// </summary>
        event EventHandler<MigrationEventArgs> MigrationIsAboutToHappen;

        XRayDbContext Connect(DbConnectMode mode);

        /// <summary>
        /// Brings the database to the latest schema.
        /// </summary>
        void Migrate();
    }
}
