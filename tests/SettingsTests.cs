/*
 * Tests monitored-folder storage in the local-machine registry, drive listing, the hosting-mode
 * flag and log rolling. Dispose removes the whole parent key without failing if it is missing, so
 * each test starts with no stored settings.
 */
using System;
using System.IO;
using System.Linq;
using Intuit.SYBEVAN.DataHelper.CFScan;
using Microsoft.Win32;
using Xunit;

namespace DBMgrUtilities.Tests
{
	public class SettingsTests : IDisposable
	{
		private const string kMonitorKey = "Software\\Intuit\\QBCFMonitorService";

		public void Dispose()
		{
			Registry.LocalMachine.DeleteSubKeyTree("Software\\Intuit", false);
		}

		[Fact]
		public void MonitoredFoldersAreAddedOnceAndRemovedWithoutRegardToCase()
		{
			MonitorSettings.SetMonitorDrive("C:\\Company Files");
			// A folder that differs only in case is not added a second time, and the first
			// spelling is kept.
			MonitorSettings.SetMonitorDrive("c:\\company files");
			MonitorSettings.SetMonitorDrive("D:\\Books");
			Assert.Equal(new[] { "C:\\Company Files", "D:\\Books" }, MonitorSettings.GetMonitoredDrives().OrderBy(d => d));

			Assert.True(MonitorSettings.RemoveMonitorDrive("C:\\COMPANY FILES"));
			Assert.False(MonitorSettings.RemoveMonitorDrive("E:\\Elsewhere"));
			// the new entry takes a free name and keeps the one still listed
			MonitorSettings.SetMonitorDrive("E:\\Elsewhere");
			Assert.Equal(new[] { "D:\\Books", "E:\\Elsewhere" }, MonitorSettings.GetMonitoredDrives().OrderBy(d => d));

			// Once the key is gone, the call returns null rather than an empty array.
			Registry.LocalMachine.DeleteSubKeyTree(kMonitorKey);
			Assert.Null(MonitorSettings.GetMonitoredDrives());
		}

		[Fact]
		public void AllDrivesAreTheLocalFixedDrives()
		{
			// The expected list holds each fixed drive's name with a backslash added, in the order
			// DriveInfo gives them.
			string[] fixedDrives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).Select(d => d.Name + "\\").ToArray();
			Assert.NotEmpty(fixedDrives);
			Assert.Equal(fixedDrives, CFScan.GetLocalDrives().Cast<string>());

			MonitorSettings.SetMonitorDrive("C:\\Company Files");
			// SetAllDrives is expected to replace the folder stored earlier, leaving exactly the
			// fixed drives.
			MonitorSettings.SetAllDrives();
			Assert.Equal(fixedDrives.OrderBy(d => d), MonitorSettings.GetMonitoredDrives().OrderBy(d => d));
		}

		[Fact]
		public void HostingIsOnUnlessSetToNonHosting()
		{
			Registry.LocalMachine.DeleteSubKeyTree("Software\\Intuit\\DBMgr\\17", false);
			Assert.True(MonitorSettings.IsHostingOn());

			using (RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\Intuit\\DBMgr\\17"))
			{
				key.SetValue("HostingMode", "NonHosting");
			}
			Assert.False(MonitorSettings.IsHostingOn());
		}

		[Fact]
		public void LogAppendsEntriesAndRollsPastItsMaximumSize()
		{
			string log = Logger.GetLogFileName();
			Logger.WriteToLog("first entry");
			Assert.Contains("first entry", File.ReadAllText(log));

			// A single entry of kLoggerMaxSize characters pushes the log past its limit. The test
			// expects the whole log to move to the backup name, so no current log file is left.
			Logger.WriteToLog(new string('x', (int)Logger.kLoggerMaxSize));
			Assert.False(File.Exists(log));
			Assert.Contains("first entry", File.ReadAllText(log + Logger.kBackupExtension));

			Logger.WriteToLog("after the roll");
			Assert.Contains("after the roll", File.ReadAllText(log));
			// The backup lives outside the test folder, so it is deleted here.
			File.Delete(log + Logger.kBackupExtension);
		}
	}
}
