/*
 * Static logging hub for the process. Init stores the configuration and output modes,
 * SetupLogFiles creates the log folder, the error log and the TSV file, and WriteLog and WriteTSV
 * then append lines under separate locks. The general log is opened lazily and rolled over into
 * numbered files once one passes 10 MiB, and lines at ERROR or above are copied to the error log.
 * Console output goes through WriteToConsole, which in silent mode writes to an optional writer
 * instead. Init must run before any write, because WriteLog reads the stored configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DriveExportLIB
{
    public class Loggers
    {
        private static DriveExportConfig _cfg;
        private static bool _consoleMode;
        private static bool _silentMode;
        private static StreamWriter _silentModeLogFile;

        private static object _lockLog = new object();
        private static object _lockTsv = new object();

        private static string _logFileBaseNameFP;
        private static int _logFileCounter;

        private static StreamWriter _logWriter;
        private static StreamWriter _errWriter;
        private static StreamWriter _tsvWriter;

        /// <summary>
        /// Round-tripping a string through this encoding replaces anything UTF-8 cannot encode,
        /// such as an unpaired surrogate, with [bad_char]. The log and the TSV each use their own
        /// instance.
        /// </summary>
        private static Encoding _customUtf8EncoderForLogger = Encoding.GetEncoding("UTF-8", new EncoderReplacementFallback("[bad_char]"), new DecoderReplacementFallback("[bad_char]"));
        private static Encoding _customUtf8EncoderForTSV = Encoding.GetEncoding("UTF-8", new EncoderReplacementFallback("[bad_char]"), new DecoderReplacementFallback("[bad_char]"));

        public static void Init(DriveExportConfig cfg, bool consoleMode, bool silentMode, StreamWriter silentModeLogFile)
        {
            _cfg = cfg;
            _consoleMode = consoleMode;
            _silentMode = silentMode;
            _silentModeLogFile = silentModeLogFile;
            _logWriter = null;
            _errWriter = null;
            _tsvWriter = null;
        }

        public static void SetupLogFiles()
        {
            //Create log folder
            Directory.CreateDirectory(_cfg.LogFolder);

            // With OverwriteLogs the base name is fixed, so each run reuses the same files;
            // otherwise a yyyyMMdd_HHmmss suffix gives each run distinct names.
            string logName = "DriveExport" + (_cfg.OverwriteLogs ? "" : $"_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}");

            // WriteLog_Internal appends _N.log to this base, producing ..._all_1.log,
            // ..._all_2.log and so on as files roll over.
            _logFileBaseNameFP = Path.Combine(_cfg.LogFolder, logName) + "_all";
            _logFileCounter = 0;

            //Deleting already exists log files
            try
            {
                // Removes every earlier part matching the base name, so rolled-over files from a
                // previous run with the same name do not mix with new ones. Delete failures are
                // ignored.
                Directory.GetFiles(_cfg.LogFolder, $"{logName}_all*.log").ToList().ForEach(filename => File.Delete(filename));
            }
            catch (Exception) { }

            //Create error log
            string errorLogFileFP = Path.Combine(_cfg.LogFolder, logName) + "_err.log";
            //Create TSV
            string tsvFileFP = Path.Combine(_cfg.LogFolder, logName) + ".tsv";

            // If creation fails, _errWriter stays null; WriteLog_Internal then skips the error
            // copy.
            try
            {
                _errWriter = File.CreateText(errorLogFileFP);
            }
            catch (Exception ex)
            {
                // This call opens the main log lazily, so the failure is still recorded there and
                // shown on the console as FATAL.
                WriteLog(LogLevel.FATAL, "-", $"Cannot create Error Log file {errorLogFileFP} EX={ex.Message}");
            }
            try
            {
                // If this fails, _tsvWriter stays null and WriteTSV returns without writing.
                _tsvWriter = File.CreateText(tsvFileFP);
            }
            catch (Exception ex)
            {
                WriteLog(LogLevel.FATAL, "-", $"Cannot create TSV file {tsvFileFP} EX={ex.Message}");
            }
        }

        /// <summary>
        /// Each writer is closed in its own try, so one failure does not leave the others open.
        /// Clearing the fields means a later WriteLog opens the next numbered log file, while error
        /// and TSV output stop until SetupLogFiles runs again.
        /// </summary>
        public static void CloseAllFiles()
        {
            if (_logWriter != null)
            {
                try
                {
                    _logWriter.Close();
                }
                catch (Exception) { }
            }
            if (_errWriter != null)
            {
                try
                {
                    _errWriter.Close();
                }
                catch (Exception) { }
            }
            if (_tsvWriter != null)
            {
                try
                {
                    _tsvWriter.Close();
                }
                catch (Exception) { }
            }

            _logWriter = null;
            _errWriter = null;
            _tsvWriter = null;
        }

        /// <summary>
        /// Public entry point for log lines. DEBUG lines are dropped unless DebugMode is on, and
        /// any exception from the write is caught and shown in red instead of reaching the caller.
        /// </summary>
        public static void WriteLog(LogLevel level, string userName, string message)
        {
            //Skip debug log if is not active
            if (level == LogLevel.DEBUG && !_cfg.DebugMode) return;

            try
            {
                WriteLog_Internal(level, userName, message);
            }
            catch (Exception ex)
            {
                //If something happen (es disk space, permission etc..) I don't want to break the process
                WriteToConsole($"Cannot write log file. {ex.Message}", ConsoleColor.Red);
            }
        }

        private static void WriteLog_Internal(LogLevel level, string userName, string message)
        {
            // Line format: timestamp, level name, user, ">" and then the message.
            string line = $"{DateTime.Now.ToString("yyyyMMdd HHmmss")} {level.ToString()} {userName} > {message}";

            lock (_lockLog)
            {
                line = _customUtf8EncoderForLogger.GetString(_customUtf8EncoderForLogger.GetBytes(line));

                // Lazy open: the counter is incremented first, so the first file is _1, and it
                // keeps increasing after each rollover or CloseAllFiles.
                if (_logWriter == null)
                {
                    _logFileCounter++;
                    _logWriter = File.CreateText($"{_logFileBaseNameFP}_{_logFileCounter.ToString()}.log");
                }

                _logWriter.WriteLine(line);
                // Flushing every line keeps BaseStream.Position equal to the bytes written, which
                // the size check below relies on.
                _logWriter.Flush();

                //Start new file log if too big
                if (_logWriter.BaseStream.Position > 10 * 1048576)
                {
                    // Runs once the file passes 10 * 1048576 = 10,485,760 bytes. The line that
                    // crossed the limit stays in the old file, and the next call opens _N+1.
                    _logWriter.Close();
                    _logWriter = null;
                }
                if (level >= LogLevel.ERROR && _errWriter != null)
                {
                    _errWriter.WriteLine(line);
                    _errWriter.Flush();
                }

                // FATAL reaches the console even when DumpLogToConsole is off. When it is on, the
                // line is printed a second time below.
                if (level == LogLevel.FATAL)
                    WriteToConsole(line, ConsoleColor.Red);

                //Write to console
                if (_cfg.DumpLogToConsole)
                {
                    // Levels ordered above INFOM are printed in yellow, the rest in the default
                    // gray.
                    if (level > LogLevel.INFOM)
                        WriteToConsole(line, ConsoleColor.Yellow);
                    else
                        WriteToConsole(line);
                }
            }
        }

        /// <summary>
        /// Appends one tab-separated row of 13 fields in fixed order per exported item; no header
        /// line is written here.
        /// </summary>
        public static void WriteTSV(ExportedItem item)
        {
            try
            {
                // This check happens outside the lock. A missing TSV writer, from failed setup or
                // CloseAllFiles, silently drops the row.
                if (_tsvWriter == null) return;

                lock (_lockTsv)
                {
                    List<string> record = new List<string>();
                    record.Add(DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                    record.Add(item.UserName);
                    record.Add(item.GoogleID);
                    record.Add(item.Title);
                    record.Add(item.ModifiedDate.HasValue ? item.ModifiedDate.Value.ToString("yyyy-MM-dd HH:mm:ss") : "");
                    record.Add(item.Action.ToString());
                    record.Add(item.LocalFolder);
                    record.Add(item.LocalFileName);
                    record.Add(item.Result.ToString());
                    record.Add(item.Format);
                    record.Add(item.Size.ToString());
                    record.Add(item.IsOrphaned ? "1" : "0");
                    record.Add(item.ErrorDetails);

                    //Check values
                    for (int i = 0; i < record.Count; i++)
                    {
                        // Nulls become empty, and tab, CR and LF become underscores, so each row
                        // stays on one line with exactly 13 columns; for example "a\tb" is written
                        // as "a_b".
                        if (record[i] == null)
                            record[i] = "";
                        else
                            record[i] = record[i].Replace('\t', '_').Replace('\r', '_').Replace('\n', '_');
                    }

                    string line = string.Join("\t", record);
                    line = _customUtf8EncoderForTSV.GetString(_customUtf8EncoderForTSV.GetBytes(line));
                    _tsvWriter.WriteLine(line);
                    _tsvWriter.Flush();
                }


            }
            catch (Exception ex)
            {
                // TSV failures go to the log as ERROR and are not rethrown.
                WriteLog(LogLevel.ERROR, "-", $"Cannot write TSV - EX={ex.Message}");
            }
        }

        /// <summary>
        /// Restores the previous console color after writing. In silent mode the line goes
        /// uncolored to _silentModeLogFile, or is dropped if that writer is null.
        /// </summary>
        private static void WriteToConsole(string line, ConsoleColor color = ConsoleColor.Gray)
        {
            if (!_silentMode)
            {
                ConsoleColor oldColor = Console.ForegroundColor;
                Console.ForegroundColor = color;
                Console.WriteLine(line);
                Console.ForegroundColor = oldColor;
            }
            else
            {
                if (_silentModeLogFile != null)
                    _silentModeLogFile.WriteLine(line);
            }
        }



    }
}
