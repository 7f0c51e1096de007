using Xunit;

// QemScanDataSource.MigrationIsAboutToHappen is static: one open at a time, so that a test sees only its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
