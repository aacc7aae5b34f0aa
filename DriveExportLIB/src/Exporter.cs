/*
 * Runs one full export job: it lists the domain's users, exports shared team drives, then exports
 * each user's drive, and writes an HTML report that can also be mailed. DoJob drives the whole
 * sequence. The team drive phase and the user phase each drain a concurrent queue of items still
 * marked ToBeProcessed, handing each item to a per-item exporter. All workers share the Counters
 * created in DoJob, the caller's progress delegates and the token set through
 * SetCancellationToken. The constructor must run first, because it validates the config and
 * replaces the static limiter.
 */
using Google.Apis.Drive.v3.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace DriveExportLIB
{
	public class Exporter
	{
		private DriveExportConfig _cfg;
		private CancellationToken _cancellationToken;

		/// <summary>
		/// Placeholder user name for log lines that belong to the whole job rather than to one user
		/// or team drive.
		/// </summary>
		private const string NOUSERLOG = "-";

		/// <summary>
		/// Shared by every Exporter instance. Each constructor call replaces it, so the most
		/// recently built Exporter's config sets the limits for all code that reads it.
		/// </summary>
		internal static ParallelLimiter PL = null;


		//////////////////////////////////////////////////////////
		public Counters Counters { get; set; } = null;
		/// <summary>
		/// Optional callbacks set by the caller. Each Do* helper below checks for null first, so
		/// any of them may be left unset and its events are simply dropped.
		/// </summary>
		public Log Log { get; set; } = null;
		public LogExportedItem LogExportedItem { get; set; } = null;
		public GlobalProgress GlobalProgress { get; set; } = null;
		public UserProgress UserProgress { get; set; } = null;
		
		///////////////////////////////////////////////////////////
		private void DoLog(string userName, string message)
		{
			DoLog(LogLevel.INFOM, userName, message);
		}
		private void DoLog(LogLevel level, string userName, string message)
		{
			if (Log != null)
			{
				Log(level, userName, message);
			}
		}

		private void DoLogExportedItem(ExportedItem item)
		{
			if (LogExportedItem != null)
			{
				LogExportedItem(item);
			}
		}

		/// <summary>
		/// step is 1 while team drives run and 2 while user drives run, as passed by the two
		/// processing loops.
		/// </summary>
		private void DoGlobalProgress(int step, int processedUsers, int totUsers, string message)
		{
			if (GlobalProgress != null)
			{
				GlobalProgress(step, processedUsers, totUsers, message);
			}
		}

		private void DoUserProgress(string userName, int processedDocs, int totalDocs)
		{
			if (UserProgress != null)
			{
				UserProgress(userName, processedDocs, totalDocs);
			}
		}
		///////////////////////////////////////////////////////////




		public Exporter(DriveExportConfig cfg)
		{
			this._cfg = cfg;

			//check values
			this._cfg.CheckAndApplyDefaultValues();

			//parallellimiter
			Exporter.PL = new ParallelLimiter(_cfg.GoogleAPILimit, 1000, _cfg.GoogleAPIMaxParallelism);

		}

		/// <summary>
		/// Cancellation works only through SetCancellationToken; this method always throws.
		/// </summary>
		public void Cancel()
		{
			throw new NotSupportedException("Cancel operation is no more supported");
		}

		/// <summary>
		/// Call this before DoJob. The token is checked by both parallel phases and passed to every
		/// per-item exporter; the default token can never be cancelled.
		/// </summary>
		public void SetCancellationToken(CancellationToken token)
		{
			this._cancellationToken = token;
		}

		/// <summary>
		/// Counters and the event cache are reset at the start, so repeated calls on one instance
		/// begin from zero. Team drives are exported before user drives, and the exit code is
		/// chosen before the report is built because the report includes it.
		/// </summary>
		public ExitCode DoJob()
		{
			DateTime startDate = DateTime.Now;

			DoLog(NOUSERLOG, new string('#', 60));
			DoLog(NOUSERLOG, "START JOB");
			DoLog(NOUSERLOG, new string('#', 60));
			DoLog(NOUSERLOG, "Version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

			//initialize the counters
			this.Counters = new Counters();

			//reset event cache
			MyCache.Reset();

			//remove the report from previous run
			string destReportFileName = Path.Combine(_cfg.LogFolder, "DriveExport_report.html");
			// Deleting the old report first means that a run whose report step fails leaves no
			// report from an earlier run behind.
			if (System.IO.File.Exists(destReportFileName))
			{
				System.IO.File.Delete(destReportFileName);
			}



			//get users from admin dir
			List<User> usersList = GoogleServices.GetUserListFromDomain(_cfg.DomainName, _cfg, this.Counters, Log);
			
			DoLog(LogLevel.INFOM, NOUSERLOG, "-------------- USER LIST --------------");
			usersList.ForEach(x => DoLog(LogLevel.INFOM, NOUSERLOG, x.PrimaryEmail + " : " + x.Status.ToString() + " [" + x.ErrorDetails + "]"));
			DoLog(LogLevel.INFOM, NOUSERLOG, "---------------------------------------");





			//PROCESS THE TEAMDRIVES if allowed!
			#region Process the team drives!
			List<MyTeamDrive> teamDriveList = new List<MyTeamDrive>();
			// A quota above zero, or exactly -1, enables team drives; zero or any other negative
			// value means they are refused. A quota of -1 is passed unchanged to every team drive
			// exporter.
			if (_cfg.TeamDriveDocsQuota > 0 || _cfg.TeamDriveDocsQuota==-1)
			{

				if (!_cfg.SkipTeamDrives)
				{
					DoLog(LogLevel.INFOM, NOUSERLOG, "Processing Team Drives");

					teamDriveList = ProcessTheTeamDrivesPARALLEL(usersList);

				}
				else
				{
					DoLog(LogLevel.WARNG, NOUSERLOG, "Skipping processing Team Drives");
				}
			}
			else
			{
				DoLog(LogLevel.WARNG, NOUSERLOG, "The license does not allow to process Team Drives");
			}
			#endregion





			//PROCESS THE USER DRIVES!
			if (!_cfg.SkipUserDrives)
			{
				DoLog(LogLevel.INFOM, NOUSERLOG, "Processing Users Drives");

				ProcessTheUserDrives(usersList);
			}
			else
			{
				DoLog(LogLevel.WARNG, NOUSERLOG, "Skipping processing User Drives");
			}


			






			//reporting
			DoLog(NOUSERLOG, new string('#', 60));
			DoLog(NOUSERLOG, "END JOB");
			DoLog(NOUSERLOG, new string('#', 60));



			DateTime endDate = DateTime.Now;

			ExitCode ret;
			// Checks run in priority order and the first match wins. For example, a run with an
			// excluded user and also download errors returns OVERQUOTA_USER, not
			// DOCUMENT_ERROR_PRESENT.
			if (usersList.Exists(x => x.Status == ProcessItemStatus.Excluded))
			{
				ret = ExitCode.OVERQUOTA_USER;
			}
			else if (teamDriveList.Exists(x => x.Status == ProcessItemStatus.OverQuota))
			{
				ret = ExitCode.OVERQUOTA_TEAMDRIVE;
			}
			else if (this.Counters.UserFatalError > 0)
			{
				ret = ExitCode.USER_ERROR_PRESENT;
			}
			else if (this.Counters.TeamdriveFatalError > 0)
			{
				ret = ExitCode.TEAMDRIVE_ERROR_PRESENT;
			}
			else if (this.Counters.MediaDownloadERR > 0)
			{
				ret = ExitCode.DOCUMENT_ERROR_PRESENT;
			}
			else
			{
				ret = ExitCode.OK;
			}



			//write report

			//---------------------------
			try
			{
				// Users and team drives go into one list for the report. A failure while building,
				// saving or mailing the report is only logged, and the computed exit code is still
				// returned.
				List<ProcessItem> processItemList = new List<ProcessItem>();
				processItemList.AddRange(usersList);
				processItemList.AddRange(teamDriveList);

				ReportBuilder rep = new ReportBuilder(_cfg,
							System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(),
							startDate,
							endDate,
							this.Counters,
							processItemList, ret);

				rep.SaveToFile(destReportFileName);

				if (_cfg.SendReportEmail) SendReportByEmail(rep.Html);
			}
			catch (Exception ex)
			{
				DoLog(LogLevel.ERROR, NOUSERLOG, "Cannot create the report - " + ex.Message);
			}

			DoLog(NOUSERLOG, "Start time: " + startDate.ToString("yyyy-MM-dd HH:mm:ss"));
			DoLog(NOUSERLOG, "End time  : " + endDate.ToString("yyyy-MM-dd HH:mm:ss"));
			DoLog(NOUSERLOG, "Elapsed   : " + endDate.Subtract(startDate).ToString());
			DoLog(NOUSERLOG, new string('#', 60));
			DoLog(NOUSERLOG, "COUNTERS:");
			Counters.ToLogLines().ForEach(x => DoLog(NOUSERLOG, x));
			DoLog(NOUSERLOG, new string('#', 60));
			DoLog(LogLevel.INFOM, NOUSERLOG, "ExitCode: " + ret.ToString() + "   [" + ExitCodeDescription.Get(ret) + "]");
			DoLog(NOUSERLOG, new string('#', 60));

			return ret;
		}



		/// <summary>
		/// Exports every user still marked ToBeProcessed. DegreeOfParallelism consumers each pull
		/// users from one shared queue until it is empty, so a slow user holds only one consumer.
		/// Users with any other status are left untouched but are still listed at the end.
		/// </summary>
		private void ProcessTheUserDrives(List<User> userList)
		{
			var myMultiThreadQueue = new ConcurrentQueue<User>();
			userList.Where(x => x.Status == ProcessItemStatus.ToBeProcessed).ToList().ForEach(x => myMultiThreadQueue.Enqueue(x));

			DoLog(LogLevel.INFOM, NOUSERLOG, "Queue count = " + myMultiThreadQueue.Count);

			int runningProcessCounter = 0;

			int userCounter = 0;
			int userTotal = myMultiThreadQueue.Count;


			Action action = () =>
			{
				DoLog(LogLevel.INFOM, NOUSERLOG, "Start consumer");
				User user;
				while (myMultiThreadQueue.TryDequeue(out user))
				{
					// Counts users currently in progress across all consumers; it is used only in
					// the log line below.
					Interlocked.Increment(ref runningProcessCounter);
					string userName = user.PrimaryEmail;
					DoLog(LogLevel.INFOM, userName, "RunningProcessCounter=" + runningProcessCounter);

					user.StartDT = System.DateTime.Now;

					DoLog(userName, new string('-', 60));
					DoLog(userName, "Processing user: " + userName);
					Interlocked.Increment(ref userCounter);
					DoGlobalProgress(2, userCounter, userTotal, "START: " + userName);


					UserExporter ue = new UserExporter(user, _cfg, _cancellationToken)
					{
						Counters = this.Counters,
						Log = this.Log,
						LogExportedItem = this.LogExportedItem,
						UserProgress = this.UserProgress
					};

					// Exec leaves its result in user.Status. Any status other than Processed
					// counts as a user fatal error, which DoJob turns into USER_ERROR_PRESENT.
					ue.Exec();

					
					DoLog(LogLevel.INFOM, userName, "User final status : " + user.Status.ToString());
					if (user.Status == ProcessItemStatus.Processed) { Counters.IncrementUserProcessed(); } else { Counters.IncrementUserFatalError(); }

					DoGlobalProgress(2, userCounter, userTotal, "END:   " + userName);

					user.EndDT = System.DateTime.Now;

					Interlocked.Decrement(ref runningProcessCounter);


					// Cancellation is checked only between users, so a user that has started runs
					// to the end of Exec before its consumer stops.
					if (_cancellationToken.IsCancellationRequested) break;
				}
				DoLog(LogLevel.INFOM, NOUSERLOG, "End consumer");
			};

			// Launch DegreeOfParallelism parallel consumers of the queue
			Parallel.Invoke(new ParallelOptions() { CancellationToken = _cancellationToken }, Enumerable.Repeat(action, _cfg.DegreeOfParallelism).ToArray());



			DoLog(NOUSERLOG, new string('-', 60));
			DoLog(NOUSERLOG, "USER_LIST:");
			userList.ForEach(x => DoLog(NOUSERLOG, x.PrimaryEmail + " : " + x.Status.ToString() + " [" + x.ErrorDetails + "]"));
			DoLog(NOUSERLOG, new string('-', 60));
		}


		/// <summary>
		/// Collects team drives with one of two collectors, chosen by RevertToOldTDCollect, and
		/// fixes their output folder names. It then exports each ToBeProcessed drive with taskCount
		/// consumers. It returns the full list, skipped drives included, for the exit code and the
		/// report.
		/// </summary>
		private List<MyTeamDrive> ProcessTheTeamDrivesPARALLEL(List<User> userList)
		{
			#region TEAMDRIVE COLLECT

			List<string> userEmailList = userList.Where(x => x.Status == ProcessItemStatus.ToBeProcessed).Select(x => x.PrimaryEmail).ToList();

			List<MyTeamDrive> teamDriveList;

			if (_cfg.RevertToOldTDCollect) // V4.2
				teamDriveList = GoogleServices.GetAllTeamDriveAndUser_PARALLEL_VERSION(userEmailList, _cfg, this.Counters, this.Log, out _);
			else
				teamDriveList = GoogleServices.GetAllTeamDrives_AdminMode(userEmailList, _cfg, this.Counters, this.Log, out _);

			DoLog(NOUSERLOG, new string('-', 60));
			DoLog(NOUSERLOG, "TEAMDRIVE_LIST:");
			teamDriveList.ForEach(x => DoLog(NOUSERLOG, $"{x.TeamDriveID} : {x.TeamDriveName} : {x.Status } : {x.FirstUserEmail} [{x.ErrorDetails }]"));
			DoLog(NOUSERLOG, new string('-', 60));
			#endregion

			// Running remainder of the team drive document quota. It is handed to each
			// TeamDriveExporter and reduced by what that exporter returns. Example: with a quota
			// of 100, a first drive exporting 70 leaves 30, then a drive exporting 50 gives -20,
			// which is clamped to 0. A starting value of -1 skips the subtraction and stays -1.
			int allowedItemsCounter = _cfg.TeamDriveDocsQuota;
			string TDFolder = Path.Combine(_cfg.OutputFolder, "TD");
			XRetry.Exec(() => Directory.CreateDirectory(TDFolder));



			#region "Calculate and manage the teamdrive folder"
			TeamDriveFolderMap teamDriveFolderMap = CalculateUpdateTeamDriveFolderMap(TDFolder, teamDriveList);
			#endregion

			//build the queue
			var myMultiThreadQueue = new ConcurrentQueue<MyTeamDrive>();
			teamDriveList.Where(x => x.Status == ProcessItemStatus.ToBeProcessed).ToList().ForEach(myMultiThreadQueue.Enqueue);

			DoLog(LogLevel.INFOM, NOUSERLOG, "TeamDrive queue count = " + myMultiThreadQueue.Count);

			int runningProcessCounter = 0;

			int teamDriveCounter = 0;
			int teamDriveTotal = myMultiThreadQueue.Count;


			//parallel external loop
			int taskCount = (int)Math.Ceiling(Math.Sqrt(_cfg.DegreeOfParallelism * 2));
			// taskCount is ceil(sqrt(2 × DegreeOfParallelism)), fewer consumers than the user
			// phase. For example, 8 gives sqrt(16) = 4, and 10 gives sqrt(20) ≈ 4.47, rounded up
			// to 5.
			DoLog(LogLevel.INFOM, NOUSERLOG, "TeamDriveExternalTasks: " + taskCount);

			Action action = () =>
			{
				DoLog(LogLevel.INFOM, NOUSERLOG, "Start consumer");
				MyTeamDrive teamDrive;



				while (myMultiThreadQueue.TryDequeue(out teamDrive))
				{
					Interlocked.Increment(ref runningProcessCounter);
					Interlocked.Increment(ref teamDriveCounter);

					teamDrive.StartDT = System.DateTime.Now;

					DoLog(LogLevel.INFOM, teamDrive.TeamDriveID, new string('-', 60));
					DoLog(LogLevel.INFOM, teamDrive.TeamDriveID, "Processing team drive: " + teamDrive.TeamDriveName + " - " + teamDrive.TeamDriveID + "(RunningProcessCounter = " + runningProcessCounter + ")");
					DoGlobalProgress(1, teamDriveCounter, teamDriveTotal, "START: " + teamDrive.TeamDriveID);


					#region "Output folder"
					// The folder name comes from the map built above, keyed by team drive ID, so a
					// renamed drive keeps writing into its existing, possibly renamed, folder.
					string folder = Path.Combine(TDFolder, teamDriveFolderMap[teamDrive.TeamDriveID].FolderName);

					// A failure here ends this consumer and propagates out of Parallel.Invoke and
					// DoJob.
					Directory.CreateDirectory(folder); //don't use the retry but throw the exception
					#endregion


					if (teamDrive.Status == ProcessItemStatus.ToBeProcessed)
					{
						// This exporter logs straight through Loggers.WriteLog and
						// Loggers.WriteTSV instead of the caller's Log and LogExportedItem
						// delegates; only the counters and UserProgress are shared with the
						// caller.
						TeamDriveExporter tde = new TeamDriveExporter(teamDrive, folder, _cfg, allowedItemsCounter, _cancellationToken)
						{
							Counters = this.Counters,
							Log = new Log(Loggers.WriteLog),
							LogExportedItem = new LogExportedItem(Loggers.WriteTSV),
							UserProgress = this.UserProgress
						};


						var countProcessed = tde.Exec();



						if (allowedItemsCounter >= 0)
						{
							allowedItemsCounter = allowedItemsCounter - countProcessed;

							if (allowedItemsCounter < 0)
							{
								allowedItemsCounter = 0;
							}
						}
					}
					else
					{
						DoLog(LogLevel.WARNG, teamDrive.TeamDriveID, "Teamdrive " + teamDrive.TeamDriveName + " has been skipped!  - Status=" + teamDrive.Status.ToString());
					}



					DoLog(LogLevel.INFOM, teamDrive.TeamDriveID, "Teamdrive final status : " + teamDrive.Status.ToString());
					if (teamDrive.Status == ProcessItemStatus.Processed) { Counters.IncrementTeamdriveProcessed(); } else { Counters.IncrementTeamdriveFatalError(); }

					DoGlobalProgress(1, teamDriveCounter, teamDriveTotal, "END:   " + teamDrive.TeamDriveID);

					teamDrive.EndDT = System.DateTime.Now;

					Interlocked.Decrement(ref runningProcessCounter);

					if (_cancellationToken.IsCancellationRequested) break;
				}
				DoLog(LogLevel.INFOM, NOUSERLOG, "End consumer");
			};



			// Parallel.Invoke throws OperationCanceledException if the token is already cancelled,
			// and an exception from any consumer comes out as an AggregateException.
			Parallel.Invoke(new ParallelOptions() { CancellationToken = _cancellationToken }, Enumerable.Repeat(action, taskCount).ToArray());


			DoLog(NOUSERLOG, new string('-', 60));
			DoLog(NOUSERLOG, "TEAMDRIVE_LIST:");
			teamDriveList.ForEach(x => DoLog(NOUSERLOG, x.TeamDriveID + " : " + x.TeamDriveName + " : " + x.Status.ToString() + " [" + x.ErrorDetails + "]"));
			DoLog(NOUSERLOG, new string('-', 60));
			return teamDriveList;
		}


		/// <summary>
		/// Loads the saved ID-to-folder map, refreshes it from the current drive list, renames on
		/// disk any folder whose mapped name changed, and saves the map back. A rename happens only
		/// when the two paths differ ignoring case, the old folder exists and the new one does not.
		/// A case-only change, or a target that already exists, leaves the disk unchanged.
		/// </summary>
		private TeamDriveFolderMap CalculateUpdateTeamDriveFolderMap(string TDFolder, List<MyTeamDrive> allTeamDriveList)
		{
			//load TeamDriveFolderMap for proper folder name using unique google-team-drive-id
			TeamDriveFolderMap teamDriveFolderMap = TeamDriveFolderMap.LoadFromFile(Path.Combine(TDFolder, "_TDmapping.xml"));

			//this will refresh the teamdrive map with latest IDs and update also folder names
			teamDriveFolderMap.UpdateMapping(allTeamDriveList);

			//remanage the folder names (ex. for teamdrive name change)
			foreach (var map in teamDriveFolderMap.Items.Where(x => x.OldFolderName != null))
			{
				var oldFolder = Path.Combine(TDFolder, map.OldFolderName);
				var newFolder = Path.Combine(TDFolder, map.FolderName);

				if (oldFolder.ToLower() != newFolder.ToLower())
				{
					//if old folder exists and the new one doesn't
					if (System.IO.Directory.Exists(oldFolder) == true && System.IO.Directory.Exists(newFolder) == false)
					{
						DoLog(NOUSERLOG, "Renaming team drive folder: " + oldFolder + " --> " + newFolder);
						XRetry.Exec(() => Directory.Move(oldFolder, newFolder), 5, 1000);
					}
				}
			}

			//save the teamdrive map back
			teamDriveFolderMap.SaveToFile(Path.Combine(TDFolder, "_TDmapping.xml"));

			return teamDriveFolderMap;
		}

		
		/// <summary>
		/// Sends the HTML report to each address in EmailToAddresses, split on spaces, commas and
		/// semicolons, with empty pieces dropped. For example, "A; B" splits into "A", "" and "B",
		/// giving two recipients. The sender falls back to DomainAdminEmail when EmailFromAddress
		/// is empty. Any error is logged rather than thrown, so DoJob goes on.
		/// </summary>
		private void SendReportByEmail(string htmlBody)
		{
			try
			{
				// Message
				MailMessage msg = new MailMessage();
				msg.From = new MailAddress(string.IsNullOrEmpty(_cfg.EmailFromAddress) ? _cfg.DomainAdminEmail : _cfg.EmailFromAddress);
				_cfg.EmailToAddresses.Split(' ', ',', ';').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToList().ForEach(x => msg.To.Add(x));
				msg.Subject = "DriveExport run report";
				msg.Body = htmlBody;
				msg.IsBodyHtml = true;

				// Smtp client
				using (msg)
				using (SmtpClient smtpClient = new SmtpClient(_cfg.SMTPServer, _cfg.SMTPPort))
				{
					smtpClient.EnableSsl = _cfg.SMTPEnableSSL;
					smtpClient.Credentials = new NetworkCredential(_cfg.SMTPUsername, _cfg.SMTPPassword);

					smtpClient.Send(msg);
				}
			}
			catch (Exception ex)
			{
				DoLog(LogLevel.ERROR, NOUSERLOG, "Cannot send the email - " + ex.Message);
			}
		}

		#region "DEBUG"
		/// <summary>
		/// Public entry to the private mail sender, letting the mail settings be tried with any
		/// HTML body without running a job.
		/// </summary>
		public void DEBUG_SendReportByEmail(string htmlBody)
		{
			this.SendReportByEmail(htmlBody);
		} 
		#endregion
	}
}
