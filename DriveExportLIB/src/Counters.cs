/*
 * Holds run totals that parallel workers update concurrently. Each long counter changes only
 * through Interlocked increment or add, and is read through Interlocked.Read, which keeps 64-bit
 * reads atomic even in 32-bit processes. The double download time cannot be added with
 * Interlocked, so a private lock guards it. ToLogLines reads each counter separately, so while
 * workers are still running the listed totals can come from slightly different moments.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DriveExportLIB
{
    /// <summary>
    /// Totals of a run, shared by the parallel consumers
    /// </summary>
    public class Counters
    {
        private long _userProcessed;
        private long _userFatalError;
        private long _teamdriveProcessed;
        private long _teamdriveFatalError;
        private long _docProcessed;
        private long _gapiCalls;
        private long _mediaDownloadOK;
        private long _mediaDownloadERR;
        private long _mediaSkipped;
        private long _mediaNotManaged;
        private long _wa1OK;
        private long _wa1ERR;
        private long _mediaDownloadByte;
        private long _deletedExtraFiles;
        private double _mediaDownloadTime;
        /// <summary>
        /// Guards only _mediaDownloadTime. All the long fields rely on Interlocked instead.
        /// </summary>
        private object _lockTime = new object();

        public long UserProcessed { get { return Interlocked.Read(ref _userProcessed); } }
        public long UserFatalError { get { return Interlocked.Read(ref _userFatalError); } }
        public long TeamdriveProcessed { get { return Interlocked.Read(ref _teamdriveProcessed); } }
        public long TeamdriveFatalError { get { return Interlocked.Read(ref _teamdriveFatalError); } }
        public long DocProcessed { get { return Interlocked.Read(ref _docProcessed); } }
        public long GAPICalls { get { return Interlocked.Read(ref _gapiCalls); } }
        public long MediaDownloadOK { get { return Interlocked.Read(ref _mediaDownloadOK); } }
        public long MediaDownloadERR { get { return Interlocked.Read(ref _mediaDownloadERR); } }
        public long MediaSkipped { get { return Interlocked.Read(ref _mediaSkipped); } }
        public long MediaNotManaged { get { return Interlocked.Read(ref _mediaNotManaged); } }
        public long WA1OK { get { return Interlocked.Read(ref _wa1OK); } }
        public long WA1ERR { get { return Interlocked.Read(ref _wa1ERR); } }
        public long MediaDownloadByte { get { return Interlocked.Read(ref _mediaDownloadByte); } }
        public long DeletedExtraFiles { get { return Interlocked.Read(ref _deletedExtraFiles); } }
        /// <summary>
        /// The read is locked as well, so a 64-bit double is never seen half-written during an add.
        /// </summary>
        public double MediaDownloadTime { get { lock (_lockTime) return _mediaDownloadTime; } }

        public void IncrementUserProcessed() { Interlocked.Increment(ref _userProcessed); }
        public void IncrementUserFatalError() { Interlocked.Increment(ref _userFatalError); }
        public void IncrementTeamdriveProcessed() { Interlocked.Increment(ref _teamdriveProcessed); }
        public void IncrementTeamdriveFatalError() { Interlocked.Increment(ref _teamdriveFatalError); }
        public void IncrementDocProcessed() { Interlocked.Increment(ref _docProcessed); }
        /// <summary>
        /// GoogleServices.Execute increments this once per request, before the call runs, so calls
        /// that throw are counted too.
        /// </summary>
        public void IncrementGAPICalls() { Interlocked.Increment(ref _gapiCalls); }
        public void IncrementMediaDownloadOK() { Interlocked.Increment(ref _mediaDownloadOK); }
        public void IncrementMediaDownloadERR() { Interlocked.Increment(ref _mediaDownloadERR); }
        public void IncrementMediaSkipped() { Interlocked.Increment(ref _mediaSkipped); }
        public void IncrementMediaNotManaged() { Interlocked.Increment(ref _mediaNotManaged); }
        public void IncrementWA1OK() { Interlocked.Increment(ref _wa1OK); }
        public void IncrementWA1ERR() { Interlocked.Increment(ref _wa1ERR); }
        /// <summary>
        /// Takes any value, so callers can add a whole download's size at once.
        /// </summary>
        public void AddToMediaDownloadByte(long bytes) { Interlocked.Add(ref _mediaDownloadByte, bytes); }
        public void AddToDeletedExtraFiles(long files) { Interlocked.Add(ref _deletedExtraFiles, files); }
        /// <summary>
        /// Seconds accumulate across all workers, so the total can exceed the run's elapsed time.
        /// </summary>
        public void AddToMediaDownloadTime(double seconds) { lock (_lockTime) _mediaDownloadTime += seconds; }

        /// <summary>
        /// Labels are padded to one width so the values line up in the log. Time has two decimals,
        /// for example 3.5 is written as "3.50".
        /// </summary>
        public List<string> ToLogLines()
        {
            return new List<string>()
            {
                "UserProcessed       : " + UserProcessed,
                "UserFatalError      : " + UserFatalError,
                "TeamdriveProcessed  : " + TeamdriveProcessed,
                "TeamdriveFatalError : " + TeamdriveFatalError,
                "DocProcessed        : " + DocProcessed,
                "GAPICalls           : " + GAPICalls,
                "MediaDownloadOK     : " + MediaDownloadOK,
                "MediaDownloadERR    : " + MediaDownloadERR,
                "MediaSkipped        : " + MediaSkipped,
                "MediaNotManaged     : " + MediaNotManaged,
                "WA1OK               : " + WA1OK,
                "WA1ERR              : " + WA1ERR,
                "MediaDownloadByte   : " + MediaDownloadByte,
                "MediaDownloadTime   : " + MediaDownloadTime.ToString("0.00"),
                "DeletedExtraFiles   : " + DeletedExtraFiles
            };
        }

        public override string ToString()
        {
            // One counter per line, in the same order as ToLogLines.
            return string.Join(Environment.NewLine, ToLogLines());
        }
    }
}
