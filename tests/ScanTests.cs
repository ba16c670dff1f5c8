/*
 * Exercises CFFinder, CFScan and CFWatcher against real files under a fresh temporary folder,
 * checking which company files (.qbw and .qba) are found, which folders are reported, and the .nd
 * files written beside them. Scans and watchers finish on their own, so each test polls for the
 * expected state with WaitFor instead of assuming the work is done when a call returns. Test
 * parallelization is switched off for the assembly, so these tests never run at the same time as
 * the registry and log tests.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using Intuit.SYBEVAN.DataHelper.CFScan;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DBMgrUtilities.Tests
{
	public class ScanTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own randomly named
		/// folder.
		/// </summary>
		private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

		public void Dispose()
		{
			// The recursive delete also removes the .nd files that the finder and the watcher
			// wrote.
			Directory.Delete(_root, true);
		}

		/// <summary>
		/// Parent folders are created first, so a nested path such as Sub/Archive.qba works in one
		/// call.
		/// </summary>
		private string MakeFile(string relativePath)
		{
			string path = Path.Combine(_root, relativePath);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, "company data");
			return path;
		}

		/// <summary>
		/// Polls every 50 ms for up to 20 seconds. The last Assert checks the condition once more,
		/// so a timeout fails the test instead of letting it carry on.
		/// </summary>
		private static void WaitFor(Func<bool> condition)
		{
			DateTime limit = DateTime.Now.AddSeconds(20);
			while (!condition() && DateTime.Now < limit)
			{
				Thread.Sleep(50);
			}
			Assert.True(condition());
		}

		[Fact]
		public void FinderListsVisibleCompanyFilesAndCreatesTheirNdFiles()
		{
			string top = MakeFile("Top.qbw");
			string archive = MakeFile(Path.Combine("Sub", "Archive.qba"));
			// The file under the dot-named folder and the .txt file are both expected to be left
			// out.
			MakeFile(Path.Combine(".hidden", "Secret.qbw"));
			MakeFile("Notes.txt");
			ArrayList entered = new ArrayList();

			CFFinder finder = new CFFinder(_root, CFFinder.qbFileTypes, true);
			finder.ScannerFolderChange += (sender, folder) => entered.Add(folder);
			finder.StartScanning();
			WaitFor(() => !finder.ScanAlive());

			// Ordinal sorting removes any dependence on scan order. After the shared root, "Sub"
			// sorts before "Top" because S comes before T, so archive is listed first.
			Assert.Equal(new[] { archive, top }, finder.GetQBAlteredFiles().Cast<string>().OrderBy(f => f, StringComparer.Ordinal));
			// One .nd file is expected for each of the two listed company files.
			Assert.Equal(2, finder._ndFileList.Count);
			// Only the root and Sub are expected as entered folders; the dot-named folder is not.
			Assert.Equal(new[] { _root, Path.Combine(_root, "Sub") }, entered.Cast<string>().OrderBy(f => f, StringComparer.Ordinal));
		}

		[Fact]
		public void ScanFoldersReportsOnceForAllFoldersAndNothingForNone()
		{
			string first = MakeFile(Path.Combine("One", "A.qbw"));
			string second = MakeFile(Path.Combine("Two", "B.qba"));
			ArrayList found = null;
			int reports = 0;

			CFScan scan = new CFScan();
			scan.ScanDone += (sender, changedList) => { found = changedList; ++reports; };
			scan.ScanFolders(new[] { Path.Combine(_root, "One"), Path.Combine(_root, "Two") });
			WaitFor(() => reports > 0);
			// An empty folder list must not raise ScanDone. The 1.5-second sleep gives a stray
			// report time to arrive before the count is checked.
			scan.ScanFolders(new string[0]);
			Thread.Sleep(1500);

			Assert.Equal(1, reports);
			// One report is expected to cover the files from both folders.
			Assert.Equal(new[] { first, second }, found.Cast<string>().OrderBy(f => f, StringComparer.Ordinal));
		}

		[Fact]
		public void PermissionsAreSetAndValidatedOnlyForExistingPaths()
		{
			string company = MakeFile("Perm.qbw");
			string missing = Path.Combine(_root, "Missing.qbw");
			string ownerName = null;
			bool errorOccurred = false;

			Assert.True(CFFinder.SetCompanyFilePermission(company));
			Assert.False(CFFinder.SetCompanyFilePermission(missing));
			Assert.True(CFFinder.ValidateUserRPermission(company, ref ownerName, 0, false, ref errorOccurred));
			Assert.False(errorOccurred);
			// For a path that does not exist, the check returns false and sets errorOccurred
			// through the ref argument.
			Assert.False(CFFinder.ValidateUserRPermission(missing, ref ownerName, 0, false, ref errorOccurred));
			Assert.True(errorOccurred);
		}

		[Fact]
		public void NdFileIsCreatedThenRefreshedWithTheCompanyFilePath()
		{
			string company = MakeFile("Books.qbw");
			string ndFile = company + CFFinder.kNDFileExt;
			CFFinder finder = new CFFinder();

			Assert.Equal(CFFinder.cfReturnCodes.Success, finder.CreateNdFile(company));
			Assert.Equal(new[] { company, ndFile }, Directory.GetFiles(_root).OrderBy(f => f, StringComparer.Ordinal));
			string written = File.ReadAllText(ndFile);
			Assert.Contains("[NetConnect]\r\n", written);
			Assert.Contains("ServerPort=10160\r\n", written);
			Assert.Contains("FilePath=" + company + "\r\n", written);

			// A longer FilePath is written so the test can show that the refresh truncates the
			// file and does not leave the old tail behind.
			File.WriteAllText(ndFile, written.Replace("FilePath=" + company, "FilePath=" + company + "-moved-to-a-longer-path"));
			Assert.Equal(CFFinder.cfReturnCodes.NdAlreadyExists, finder.CreateNdFile(company));
			// NdAlreadyExists still rewrites the file, giving back exactly the first contents.
			Assert.Equal(written, File.ReadAllText(ndFile));
			// FileShare.None holds an exclusive lock, so the rewrite is expected to fail with
			// IOError.
			using (File.Open(ndFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
			{
				Assert.Equal(CFFinder.cfReturnCodes.IOError, finder.CreateNdFile(company));
			}

			Assert.Equal(CFFinder.cfReturnCodes.InvalidDirectory, finder.CreateNdFile(Path.Combine(_root, "Missing", "Books.qbw")));
		}

		[Fact]
		public void WatcherKeepsNdFilesBesideCreatedRenamedAndDeletedCompanyFiles()
		{
			// The watcher starts before the file is made, so it sees the creation.
			CFWatcher watcher = new CFWatcher(_root, false);
			string company = MakeFile("Watched.qbw");
			string renamed = Path.Combine(_root, "Renamed.qbw");

			WaitFor(() => File.Exists(company + CFFinder.kNDFileExt));
			File.Move(company, renamed);
			WaitFor(() => File.Exists(renamed + CFFinder.kNDFileExt) && !File.Exists(company + CFFinder.kNDFileExt));
			File.Delete(renamed);
			WaitFor(() => !File.Exists(renamed + CFFinder.kNDFileExt));
			watcher.StopWatching();
		}
	}
}
