/*
 * Runs a command-line export job. Main checks the runtime, optionally turns on silent mode, and
 * hands off to Main_Internal. Main_Internal reads the XML config, finds and verifies a signed
 * license, copies the license values into the config, and runs an Exporter whose events feed the
 * loggers and the console. Console output goes through WriteToConsole, which writes to a text file
 * in silent mode, so the silent flag and file must be set before any other output. Each path
 * returns an ExitCode value as the process exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using DriveExportLIB;
using System.ComponentModel;
using System.Net;
using System.Security.Cryptography;

namespace DriveExport
{
    class Program
    {
        /// <summary>
        /// Holds the parsed configuration. Main_Internal sets it once and adds the license values
        /// before the Exporter receives it.
        /// </summary>
        private static DriveExportConfig _cfg;
        /// <summary>
        /// Set only when "-silentmode" is one of the arguments. When true, console text goes to
        /// _silentModeLogFile and the progress spinner is turned off.
        /// </summary>
        private static bool _silentMode = false;
        /// <summary>
        /// Stays null unless silent mode is on. Main's finally block closes it.
        /// </summary>
        private static StreamWriter _silentModeLogFile;

        public static int Main(string[] args)
        {
            FSUtility.TryToActivateLongPaths();

            try {
                // The framework version check runs only outside Mono. A failed check throws into
                // the catch below, which returns GLOBAL_EXECPTION.
                if(!DetectEnvironment.IsMono())
                {
                    if (!DetectEnvironment.VerifyMinimumDotNetVersion())
                        throw new ApplicationException("ERROR: DriveExport requires Microsoft .NET Framework 4.5.2 Please, install it and run DriveExport again.");
                }

                // Contains matches "-silentmode" as a whole argument in any position. The config
                // path is still read from args[0], so the flag has to come after it.
                if (args != null && args.Contains("-silentmode"))
                {
                    _silentMode = true;
                    CreateSilentOutFile();
                }

                return Main_Internal(args);
            }
            catch (Exception x) {
                List<string> msgs = new List<string>();


                msgs.Add($"GLOBAL-EXECPTION: {x.Message}");
                msgs.Add(new string('-', 40));
                msgs.Add($"Details:");
                msgs.Add(x.ToString());
                msgs.Add(new string('-', 40));
                msgs.Add("\n\n");

                msgs.ForEach(msg => WriteToConsole(msg));
                // When silent mode is set but the file was never created, WriteToConsole writes
                // nothing. The messages go straight to the console instead so they are not lost.
                if (_silentMode && _silentModeLogFile == null)
                {
                    msgs.ForEach(msg => Console.WriteLine(msg));
                }
                return (int)ExitCode.GLOBAL_EXECPTION;
            }
            finally
            {
                // Closing the file flushes any silent-mode output written after the Flush in
                // CreateSilentOutFile.
                if (_silentModeLogFile != null)
                {
                    _silentModeLogFile.Close();
                }
            }
        }

        private static void CreateSilentOutFile()
        {
            // The file is created in the current working directory, replacing any earlier file of
            // that name.
            _silentModeLogFile = File.CreateText("DriveExportSilent.txt");
            _silentModeLogFile.WriteLine($"[Creation: {DateTime.Now}]");
             _silentModeLogFile.WriteLine(""); 
            _silentModeLogFile.Flush();
        }

        static int Main_Internal(string[] args)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            WriteToConsole($"DriveExport - {version}");
            WriteToConsole($"");

            // Usage is printed only when there are no arguments at all. With only "-silentmode",
            // args[0] is the flag, so the existence check below fails instead.
            if (args.Length == 0)
            {
                WriteToConsole($"Usage: DriveExport.exe configfile.xml\n\n\n");
                return (int)ExitCode.CONFIG_FILE_NOT_SPECIFIED;
            }


            if (!System.IO.File.Exists(args[0]))
            {
                WriteToConsole($"ERROR: the config file does not exist\n\n\n", ConsoleColor.Red);
                return (int)ExitCode.CONFIG_FILE_DOES_NOT_EXIST;
            }

            _cfg = ParseConfigFile(args[0]);

            if (_cfg == null)
                return (int)ExitCode.CANNOT_READ_OR_INVALID_CONFIG_FILE;

            // These placeholder values are in place before logging starts. The domain is replaced
            // from the license below, and telemetry stays at 0.
            _cfg.DomainName = "dummy.local";
            _cfg.TelemetryLevel = 0;
     
            Loggers.Init(_cfg, true, _silentMode, _silentModeLogFile);
            Loggers.SetupLogFiles();
            Loggers.WriteLog(LogLevel.INFOM, "-", $"DriveExport {Assembly.GetExecutingAssembly().GetName().Version?.ToString()}");
            Loggers.WriteLog(LogLevel.INFOM, "-", $"DefaultConnectionLimit={ServicePointManager.DefaultConnectionLimit}");

            // Raises the per-host HTTP connection limit to at least 100 but never lowers a higher
            // value. The value is logged both before and after.
            if (ServicePointManager.DefaultConnectionLimit < 100)
            {
                ServicePointManager.DefaultConnectionLimit = 100;
            }

            Loggers.WriteLog(LogLevel.INFOM, "-", $"DefaultConnectionLimit={ServicePointManager.DefaultConnectionLimit}");

            // The license bytes are checked against the embedded RSA public key, and a null result
            // means the license is rejected. A missing license file throws here, outside the inner
            // try, and reaches the catch in Main.
            var dict = new DriveExport.SharedCode.LicenseFile(DriveExport.Properties.Resources.rsa_public).GetLicenseData(File.ReadAllBytes(_cfg.LicenseFile));
            if (dict == null)
            {
                WriteToConsole($"ERROR: License file is invalid.", ConsoleColor.Red);
                return (int)ExitCode.LICENSE_FILE_SIGNATURE_KO;
            }

            LicenseData2 lic = LicenseData2.BuildFromDictionary(dict);

            // Current UTC time is compared with the expiry time. A license whose expiry equals the
            // current time still passes.
            if (DateTime.UtcNow > lic.ExpirationDT)
            {
                WriteToConsole($"ERROR: license expired on {lic.ExpirationDT}\n\n\n", ConsoleColor.Red);
                return (int)ExitCode.LICENSE_EXPIRED;
            }

            _cfg.DomainName = lic.DomainName;
            _cfg.LicenseCode = lic.Code;
            _cfg.MaxUsers = lic.MaxUsers;
            _cfg.TelemetryLevel = 0;
            _cfg.IsPaid = lic.IsPaid;
            _cfg.TeamDriveDocsQuota = lic.TeamDriveDocsQuota;

            // The config is dumped after the license values are merged, so both the console and
            // the log show them.
            _cfg.DumpToStringList(false).ForEach(x => WriteToConsole(x));
            _cfg.DumpToStringList(false).ForEach(x => Loggers.WriteLog(LogLevel.INFOM, "-", x));

            try
            {
                Exporter ex = new Exporter(_cfg);

                // Handlers are attached before DoJob so that no events are missed.
                ex.Log += Loggers.WriteLog;
                ex.LogExportedItem += Loggers.WriteTSV;
                ex.GlobalProgress += WriteGlobalProgress;
                ex.UserProgress += WriteUserProgress;

                ExitCode ecode = ex.DoJob();

                WriteToConsole(new string('-', 60));
                WriteToConsole(ex.Counters.ToString());
                WriteToConsole(new string('-', 60));

                WriteToConsole("Exit code: " + ((int)ecode) + " [" + ecode + "]");
                WriteToConsole($"");

                return (int)ecode;
            }
            catch (Exception x)
            {
                Loggers.WriteLog(LogLevel.FATAL, "-", "Unmanaged exception: " + x.Message);
                Loggers.WriteLog(LogLevel.FATAL, "-", "Exception details: " + x.ToString());

                // Under a debugger the exception is rethrown. The finally still closes the log
                // files, and the outer catch in Main then reports it.
                if (Debugger.IsAttached)
                {
                    throw;
                }

                return (int)ExitCode.GLOBAL_EXECPTION;
            }
            finally
            {
                Loggers.CloseAllFiles();
            }
        }

        private static void WriteToConsole(string line, ConsoleColor color = ConsoleColor.Gray)
        {
            if (!_silentMode)
            {
                // The previous color is restored after each line, so a red error does not tint the
                // output that follows. In silent mode the color is ignored.
                var oldColor = Console.ForegroundColor;
                Console.ForegroundColor = color;
                Console.WriteLine(line);
                Console.ForegroundColor = oldColor;
            }
            else
            {
                _silentModeLogFile?.WriteLine(line);
            }
        }

        static DriveExportConfig ParseConfigFile(string configFileName)
        {
            // Making the path absolute lets GetDirectoryName below return the config's folder even
            // for a bare name such as config.xml.
            configFileName = Path.GetFullPath(configFileName);

            DriveExportConfig cfg;

            try
            {
                cfg = DriveExportLIB.Common.ReadConfigFromFile(configFileName);
            }
            catch(Exception x)
            {
                WriteToConsole("Cannot read xml config file.", ConsoleColor.Red);
                WriteToConsole(x.ToString(), ConsoleColor.Red);
                return null;
            }

            // When the config names no license file, exactly one DriveExportLic-*.lic must sit
            // next to it. Zero or several files returns null, which Main_Internal maps to
            // CANNOT_READ_OR_INVALID_CONFIG_FILE.
            if (string.IsNullOrEmpty(cfg.LicenseFile))
            {
                string[] licFiles = Directory.GetFiles(Path.GetDirectoryName(configFileName), "DriveExportLic-*.lic");

                if (licFiles.Length == 0)
                {
                    WriteToConsole("Error: cannot find a license file alongside the configuration file.", ConsoleColor.Red);
                    return null;
                }
                else if (licFiles.Length > 1)
                {
                    WriteToConsole("Error: too many license files alongside the configuration file.", ConsoleColor.Red);
                    WriteToConsole("Remove not required license files or specify the license filename to be used in the configuration file.", ConsoleColor.Red);
                    return null;
                }

                cfg.LicenseFile = Path.Combine(licFiles[0]);
            }

            return cfg;
        }

        /// <summary>
        /// This throttle state is shared by all callers of WriteUserProgress. The lock keeps cursor
        /// save and restore from interleaving, and the timestamp limits spinner redraws to about
        /// one per second.
        /// </summary>
        static object _writeUserProgressLocker = new object();
        static DateTime _writeUserProgressDT = DateTime.UtcNow;

        static void WriteUserProgress(string userName, int processedDocs, int totalDocs)
        {
            if (_silentMode)
            {
                return;
            }

            // The elapsed time is checked before taking the lock, so most calls return without
            // locking.
            if (DateTime.UtcNow.Subtract(_writeUserProgressDT).TotalSeconds > 1)
            {
                lock (_writeUserProgressLocker)
                {
                    _writeUserProgressDT = DateTime.UtcNow;


                    int left = Console.CursorLeft;
                    int top = Console.CursorTop;

                    // Draws a one-character spinner chosen by the parity of processedDocs, so 4
                    // gives '/' and 5 gives '\'. The cursor is then put back so the next spinner
                    // overwrites it.
                    Console.Write(((processedDocs % 2 == 0) ? '/' : '\\'));

                    Console.SetCursorPosition(left, top);
                }

            }


        }
        static void WriteGlobalProgress(int stepNumber, int processedUsers, int totUsers, string message)
        {
           
            // This goes through WriteToConsole, so in silent mode step messages still reach the
            // log file, unlike the spinner.
            WriteToConsole($" > [step={stepNumber} - {processedUsers}/{totUsers}] : {message}");
        }
    }
}
