using System;
using System.Collections;
using System.IO;
using System.Threading;
using Intuit.SYBEVAN.DataHelper.CFScan;

namespace CFMonitor
{
	/// <summary>
	/// Adds the folders named on the command line to the monitored folders, scans every monitored
	/// folder for company files, then watches them until Enter is pressed.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			foreach (string folder in args)
			{
				MonitorSettings.SetMonitorDrive(folder);
			}

			string[] monitoredFolders = MonitorSettings.GetMonitoredDrives();
			if (monitoredFolders == null || monitoredFolders.Length == 0)
			{
				Console.WriteLine("Usage: CFMonitor.exe folder [folder ...]");
				return;
			}

			ManualResetEvent scanDone = new ManualResetEvent(false);
			CFScan scan = new CFScan();
			scan.FolderChange += (sender, folder) => Console.WriteLine("Scanning " + folder);
			scan.ScanDone += (sender, changedList) =>
			{
				foreach (string companyFile in changedList)
				{
					Console.WriteLine("Company file: " + companyFile);
				}
				scanDone.Set();
			};
			scan.ScanFolders(monitoredFolders);
			scanDone.WaitOne();

			ArrayList watchers = new ArrayList();
			foreach (string folder in monitoredFolders)
			{
				// a folder that is gone was logged by the scan and cannot be watched
				if (Directory.Exists(folder))
				{
					watchers.Add(new CFWatcher(folder, true));
				}
			}
			Console.WriteLine("Watching the monitored folders; the log is " + Logger.GetLogFileName() + ". Press Enter to stop.");
			Console.ReadLine();
		}
	}
}
