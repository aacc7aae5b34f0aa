/*
 * Filesystem helpers: they merge one directory tree into another by moving its contents, delete
 * directories through the retry wrapper, count files, and set or read the .NET long path
 * AppContext switches through reflection. MoveMergeDirectory relies on DeleteDirectoryWithRetries
 * to remove each source folder once it has been emptied.
 */
using System;
using System.IO;
using System.Reflection;

namespace DriveExportLIB
{
	public class FSUtility
	{
		/// <summary>
		/// Subfolders are merged first, then files; a destination file with the same name is
		/// deleted and replaced. Each source folder ends up empty, so the non-recursive delete can
		/// succeed.
		/// </summary>
		public static void MoveMergeDirectory(string sourceDirName, string destDirName)
		{
			if (!System.IO.Directory.Exists(destDirName))
			{
				System.IO.Directory.CreateDirectory(destDirName);
			}

			//1) folders
			foreach (DirectoryInfo di in new DirectoryInfo(sourceDirName).GetDirectories())
			{
				MoveMergeDirectory(di.FullName, System.IO.Path.Combine(destDirName, di.Name));
			}

			//2) files
			foreach (FileInfo fi in new DirectoryInfo(sourceDirName).GetFiles())
			{
				string newDestFileName = System.IO.Path.Combine(destDirName, fi.Name);
				if (System.IO.File.Exists(newDestFileName) == true)
				{
					System.IO.File.Delete(newDestFileName);
				}

				System.IO.File.Move(fi.FullName, newDestFileName);
			}

			//3) finally delete the "empty" folder
			FSUtility.DeleteDirectoryWithRetries(sourceDirName, false);
		}

		public static void DeleteDirectoryWithRetries(string dirPath, bool recursive)
		{
			XRetry.Exec(() => Directory.Delete(dirPath, recursive), 10, 200);
		}

		public static int CountAllFiles(string directoryName)
		{
			return Directory.GetFiles(directoryName, "*", System.IO.SearchOption.AllDirectories).Length;
		}

		/// <summary>
		/// Turns off legacy path handling and long path blocking. If AppContext or SetSwitch is not
		/// found nothing is invoked, and any exception is swallowed.
		/// </summary>
		public static void TryToActivateLongPaths()
		{
			try
			{
				MethodInfo switchSetter = Type.GetType("System.AppContext")?.GetMethod("SetSwitch");
				switchSetter?.Invoke(null, new object[] { "Switch.System.IO.UseLegacyPathHandling", false });
				switchSetter?.Invoke(null, new object[] { "Switch.System.IO.BlockLongPaths", false });
			}
			catch (Exception )
			{

			}
		}

		public static string TryToGetLongPathsStatus()
		{
			return "[" + TryToGetAppContextSwitchStatus("Switch.System.IO.UseLegacyPathHandling") + " - " + TryToGetAppContextSwitchStatus("Switch.System.IO.BlockLongPaths") + "]";
		}

		public static string TryToGetAppContextSwitchStatus(string switchName)
		{
			try
			{
				MethodInfo valueGetter = Type.GetType("System.AppContext")?.GetMethod("TryGetSwitch");
				bool boolVal = false;
				object[] args = new object[] { switchName, boolVal };
				// TryGetSwitch returns the switch value through its out parameter, which
				// reflection writes back into args[1]. If the method is not found, unboxing null
				// throws, and the result becomes the Exception text.
				bool found = (bool)valueGetter?.Invoke(null, args);

				return found ? ((bool)args[1] ? "Enabled" : "Disabled") : "Not_Set";
			}
			catch(Exception ex)
			{
				return "Exception [" + ex.Message + "]";
			}
			
		}
	}
}
