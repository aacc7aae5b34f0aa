/*
 * Throttles calls to Execute with two semaphores, one capping how many actions run at once and one
 * capping how many may start within rateTime milliseconds. Each call blocks until both allow it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DriveExportLIB
{
    public class ParallelLimiter
    {
        private SemaphoreSlim _maxParallelSema;
        private SemaphoreSlim _rateControlSema;
        private int _rateTime;
        private int _runningItems;

        public ParallelLimiter(int rateLimit, int rateTime, int maxParallel)
        {
            _maxParallelSema = new SemaphoreSlim(maxParallel);
            _rateControlSema = new SemaphoreSlim(rateLimit);
            _rateTime = rateTime;
        }
        public int RunningCounter { get { return _runningItems; } }
        public void Execute(Action act)
        {
            _maxParallelSema.Wait();
            try
            {
                _rateControlSema.Wait();
                Interlocked.Increment(ref _runningItems);
                try
                {
                    // Parallel.Invoke waits for both branches, so each call lasts at least
                    // rateTime ms and holds its parallel slot that long; with rateLimit 5 and
                    // rateTime 1000, at most 5 actions start per second, and an exception from act
                    // surfaces as AggregateException.
                    Parallel.Invoke(() => { act(); }, () => { Task.Delay(_rateTime).Wait(); _rateControlSema.Release(); });
                }
                finally
                {
                    Interlocked.Decrement(ref _runningItems);
                }
            }
            finally
            {
                _maxParallelSema.Release();
            }
        }

        private void StartBackgroundMonitorThread()
        {
            var bckGrndThr = new Thread(() => {
                while (true)
                {
                    Console.WriteLine(this.RunningCounter);
                    System.Threading.Thread.Sleep(100);
                }
            });
            bckGrndThr.IsBackground = true;
            bckGrndThr.Start();
        }
    }
}
