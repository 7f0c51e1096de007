using System;
using System.IO;
using Mono.Data.Sqlite;
using Nano.Utils.Common.Databases;

namespace Rendario.Applications.NanoMineral.Database
{
    /// <summary>
    /// Connects to a measurement's SQLite database.
    /// </summary>
    public class XRayDbContextFactory : IXRayDbContextFactory
    {
        /// <summary>
        /// This is stored in SQLite's user_version, and Migrate leaves alone any file whose version
        /// is at least this value.
        /// </summary>
        public const int LatestSchemaVersion = 1;

        // How long a connection waits for a lock that another one holds
        private const int BusyTimeoutMilliseconds = 60000;

        private readonly string _path;

        public XRayDbContextFactory(string path)
        {
            _path = path;
        }

        public event EventHandler<MigrationEventArgs> MigrationIsAboutToHappen;

        public XRayDbContext Connect(DbConnectMode mode)
        {
            var connection = new SqliteConnection("Data Source=" + _path);
            connection.Open();
            var pragmas = "PRAGMA busy_timeout = " + BusyTimeoutMilliseconds + ";";
            // ExclusiveReadOnly also matches the next check, so it gets both query_only and the
            // exclusive lock.
            if (mode == DbConnectMode.ReadOnly || mode == DbConnectMode.ExclusiveReadOnly)
            {
                pragmas += "PRAGMA query_only = 1;";
            }

            if (mode == DbConnectMode.ExclusiveReadOnly || mode == DbConnectMode.ExclusiveReadWrite)
            {
                pragmas += "PRAGMA locking_mode = EXCLUSIVE;";
            }

            var context = new XRayDbContext(connection);
            context.ExecuteSql(pragmas);
            return context;
        }

        public void Migrate()
        {
            using (var context = Connect(DbConnectMode.ReadWrite))
            using (var command = context.DbConnection.CreateCommand())
            {
                command.CommandText = "PRAGMA user_version";
                var version = Convert.ToInt32(command.ExecuteScalar());
                // SQLite reports user_version 0 for a file that never set it, so a new file gets
                // the schema.
                if (version >= LatestSchemaVersion)
                {
                    return;
                }

                MigrationIsAboutToHappen?.Invoke(this, new MigrationEventArgs(version, LatestSchemaVersion));
                using (var transaction = context.DbConnection.BeginTransaction())
                {
                    // The schema script and the version number are written in the same
                    // transaction, so a failure before Commit leaves the old version in place.
                    context.ExecuteSql(ReadSchema());
                    context.ExecuteSql("PRAGMA user_version = " + LatestSchemaVersion);
                    transaction.Commit();
                }
            }
        }

        private static string ReadSchema()
        {
            using (var stream = typeof(XRayDbContextFactory).Assembly.GetManifestResourceStream("Schema.sql"))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
