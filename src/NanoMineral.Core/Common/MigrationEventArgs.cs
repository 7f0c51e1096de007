/*
 * Carries the schema versions a database migrates from and to. Program prints both before
 * migrating.
 */
using System;

namespace Nano.Utils.Common.Databases
{
    public class MigrationEventArgs : EventArgs
    {
        public MigrationEventArgs(int fromVersion, int toVersion)
        {
            FromVersion = fromVersion;
            ToVersion = toVersion;
        }

        public int FromVersion { get; }

        public int ToVersion { get; }
    }
}
