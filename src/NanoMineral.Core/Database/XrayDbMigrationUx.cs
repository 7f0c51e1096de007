using System;
using System.Threading;
using System.Threading.Tasks;

namespace Rendario.Applications.NanoMineral.Database
{
    /// <summary>
    /// Migrates a measurement's database on a thread of its own, so that the caller stays responsive.
    /// </summary>
    public class XrayDbMigrationUx : IDisposable
    {
        private readonly IXRayDbContextFactory _dbContextFactory;
        private Thread _thread;

        public XrayDbMigrationUx(IXRayDbContextFactory dbContextFactory)
        {
            _dbContextFactory = dbContextFactory;
        }

        /// <returns>A task that fails when the migration fails.</returns>
        public Task TryMigrate(ThreadPriority priority)
        {
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _thread = new Thread(() =>
            {
                try
                {
                    _dbContextFactory.Migrate();
                    completion.SetResult(true);
                }
                catch (Exception e)
                {
                    completion.SetException(e);
                }
            })
            {
                Priority = priority,
                IsBackground = true
            };
            _thread.Start();
            return completion.Task;
        }

        public void Dispose()
        {
            _thread?.Join();
        }
    }
}
