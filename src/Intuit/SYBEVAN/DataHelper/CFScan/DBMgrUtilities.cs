using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;


namespace Intuit.SYBEVAN.DataHelper.CFScan
{
	public class CFFinder
	{
		/// <summary>
		/// The numeric values must match what the native code returns, so they cannot be
		/// renumbered.
		/// </summary>
		public enum cfReturnCodes
		{
			// Note: Do not change these values. They are used by the NativeCode to return values
			GeneralFailure = 0,      //  Something failed, but I don't know what
			Success = 1,             //  Everything went as planned
			InvalidDirectory = 2,    //  Base directory is wrong
			NotAuthorized = 3,       //  Trying to write to a place that we are not authorized to be writing to.
			IOError = 4,             //  Unable to use this file for read, check it is not in use by another application.
			NdAlreadyExists = 5         // the file specified already has an ND file. This is not an error condition.
		};
		const int k_FileListInitCapacity = 100; //Used for initializing the ArrayList Capacity

		/// <summary>
		/// This account name is passed to the native permission call for every company file and
		/// folder.
		/// </summary>
		const string k_QB_SERVICE_USER = "QBDataServiceUser17";
		public const string kNDFileExt = ".ND";
		const string kFilePathTag = "FilePath";


        [DllImport("PermissionMgr.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool ValidateUserRPermission(string filePath, ref string ownerName, Int32 nameBufLen, bool checkGuestUser, ref bool errorOccurred);

        [DllImport("PermissionMgr.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool SetServiceUserRWPermission(string filePath, string serviceUsername, ref string ownerName, int bufLen, ref bool errorOccurred);

		#region delegates and events


		///Needed to handle the ScannerFolderChange Event
		public event ScannerFolderChangeHandler ScannerFolderChange;
		
		#endregion

        #region Public

        public string GetScannerPath()
        {
            return _baseDirectory;
        }

		#endregion

		#region Class Constructors
		//constructors

		
		/// <summary>
		/// Explicitly default constructor to setup up file storage
		/// This is used for understading cf usage on the system
		/// </summary>
		public CFFinder()
		{
			// These lists start with room for 100 entries and grow past that as needed.
			_qbFileList = new ArrayList(k_FileListInitCapacity);
			_ndFileList = new ArrayList(k_FileListInitCapacity);
			_ContinueScanning = true;
		}

		public bool WeAreScanning()
		{
			return _ContinueScanning;
		}
		
		/// <summary>
		/// Construct a CFFinder from the following contexts
		/// </summary>
		/// <param name="baseDirectory">Directory to start the search at</param>
		/// <param name="fileTypes">What file types/exensions to find (use the names not the extensions \ or .)</param>
		/// <param name="recurseSubFolders">Include all sub directories as well</param>
		public CFFinder(string baseDirectory, string[] fileTypes, bool recurseSubFolders)
		{
            // Note target machines may have many CF files in which case 
            // these lists could get longer than the initial capacity! 
			_qbFileList = new ArrayList(k_FileListInitCapacity);
			_ndFileList = new ArrayList(k_FileListInitCapacity);
			// Scanning is off until StartScanning. The default constructor sets it on because it
			// is only used to call CreateNdFile, not to run a scan.
			_ContinueScanning = false;

			_baseDirectory = baseDirectory;
			_fileTypes = fileTypes;
			_recurseSubFolders = recurseSubFolders;

			//Create the thread object.
			_scanThread = new Thread(new ThreadStart(FindThreadProc));
			_scanThread.Name = "Scanner Thread";

			_isDone = false;
		}
		#endregion

        #region private
		/// <summary>
		/// Provides the thread procedure for the ScanThread. Esseentially just a wrapper.
		/// </summary>
		private void FindThreadProc()
		{
			//This is the thread procedure. 
			//Passed the check options and starts scanning.
			FindFiles(_baseDirectory, _fileTypes, _recurseSubFolders);
		}



        #endregion


		#region public

        #region scan related methods
		public string GetBaseDirectory()
		{
			return _baseDirectory;
		}

		public void SetDone()
		{
			_isDone = true;
		}

		public bool GetDone()
		{
			return _isDone;
		}

		public void SetStartTime(DateTime start)
		{
			_start = start;
		}

		public DateTime GetStartTime()
		{
			return _start;
		}
		/// <summary>
		/// This method does a recursive search on a directory. It will find files of the type passed in and
		/// will pass back the full path and filenames in the _qbFileList ArrayList. Hidden directories are skipped.
		/// </summary>
		/// <param name="baseDirectory">Directory to start the search at.</param>
		/// <param name="fileTypes">String array of types of files to find.</param>
		/// <param name="recurseSubFolders">Whether to search subdirectories as well.</param>
		public cfReturnCodes FindFiles(string baseDirectory, string[] fileTypes, bool recurseSubFolders)
		{
			cfReturnCodes retVal = cfReturnCodes.GeneralFailure;
			bool isFind = false;
			DirectoryInfo tempInfo = null;
			string findFor;			//Used to hold the "*.ext" string
			string[] files;

			//See if this is a directory or a drive.
			tempInfo = new DirectoryInfo(baseDirectory);
			// A drive root is accepted even when it carries the Hidden attribute. Any other
			// directory must exist and not be hidden, which also prunes hidden subtrees during
			// recursion.
			if ( (Path.GetPathRoot(baseDirectory) == baseDirectory) ||
				(Directory.Exists(baseDirectory) && (tempInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden))
			{
				OnFolderChange(baseDirectory);
				//Now search this directory
				foreach(string fileType in fileTypes)
				{
					//Build the "*.ext"
					findFor = "*." + fileType;
					try
					{
						files = Directory.GetFiles(baseDirectory, findFor);
						// copy each file name into the FileList
						foreach(string file in files)
						{
							// Only newly created .ND files count toward _ndFileList. Every
							// matching company file goes into _qbFileList and gets permissions,
							// whether or not its .ND file already existed.
							if (cfReturnCodes.Success == CreateNdFile(file))
							{
								_ndFileList.Add(file + ".nd");
							}

							_qbFileList.Add(file);
							SetCompanyFilePermission(file);
							isFind = true;
						}
					}
					catch ( Exception exc)
					{
						Logger.WriteToLog("Exception handled " + exc.Message);
					}
					// Cancellation is checked between file types and before each subdirectory. A
					// directory's file list already fetched is processed in full.
					if (! _ContinueScanning)
					{
						break;
					}
				}
				// set the permission on the folder holding the files
				if (isFind && _ContinueScanning)
				{
					string baseRoot = Directory.GetDirectoryRoot(baseDirectory);
					// Permissions are changed on folders that hold company files, but never on a
					// drive root.
					if (baseRoot != baseDirectory)
					{
						try
						{
							SetCompanyFilePermission(baseDirectory);
						}
						catch (Exception exc)
						{
							Logger.WriteToLog("Exception handled " + exc.Message);
						}
					}
				}


				// Recursion is depth-first with one call per subdirectory. A failure listing one
				// directory is logged and only its subtree is skipped.
				if (recurseSubFolders && _ContinueScanning)
				{
					string[] dirEntries;

					//Recursively scan subdirectories.
					try
					{
						dirEntries = Directory.GetDirectories(baseDirectory);
						foreach(string dirEntry in dirEntries)
						{
							if (! _ContinueScanning)
							{
								break;
							}
							FindFiles(dirEntry,fileTypes, recurseSubFolders);
						}
					}	
					catch ( Exception exc)
					{
						Logger.WriteToLog("Exception handled " + exc.Message);
					}		
				}
			}
			else
			{
				if ((tempInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
				{
					retVal = cfReturnCodes.InvalidDirectory;
					Logger.WriteToLog("Invalid Directory specified:" + baseDirectory);
				}
			}
			return retVal;
		}
		
        /// <summary>
        /// Starts a search thread. Do not call FindFiles directly, this thread will handle that.
        /// </summary>
        public bool StartScanning()
		{
			// A Thread can be started only once. After a scan ends this finder cannot scan again,
			// so a new CFFinder is needed for each scan.
			if (!(_scanThread.IsAlive))
			{
				_ContinueScanning = true;
				// The scan runs at highest priority, so it competes strongly with the rest of the
				// process.
				_scanThread.Priority = ThreadPriority.Highest;
				_scanThread.Start();
			}
			return _scanThread.IsAlive;
		}
		
        /// <summary>
        /// Stops the scanning. Will notify the thread that it needs to stop, then wait on it to actually stop.
        /// </summary>
        public bool StopScanning()
		{
			// The flag is volatile so the scan thread sees it. The caller then blocks, polling
			// every 500 ms, until the thread has exited.
			_ContinueScanning = false;
			//Wait until thread is actually done before returning
			while (_scanThread.IsAlive)
			{
				Thread.Sleep(500);
			}
			return true;
		}
		
        /// <summary>
        /// Check whether the Thread is still alive. Is it still scanning?
        /// </summary>
		public bool ScanAlive()
		{
			return _scanThread.IsAlive;
		}
		#endregion

        #region file related methods

		/// <summary>
		/// Creates a .ND file for the Company file name passed in,
		/// CreateNdFile("C:\MyCompany.QBW") will look for "C:\MyCompany.QBW.ND"
		/// \param theCompanyFileName is the path to the company file for which a matching .ND file is to be created.
		/// </summary>
		/// <returns>Error codes defined in cfReturnCodes enum</returns>
		public cfReturnCodes CreateNdFile(string theCompanyFileName)
		{
			cfReturnCodes retVal = cfReturnCodes.GeneralFailure;
			string theAbsoluteNdFile;
		
			// The same name that ReWriteNdFile and CFWatcher use.
			theAbsoluteNdFile = theCompanyFileName + kNDFileExt;

			// An existing file is never recreated. Only its FilePath line is refreshed, and the
			// caller gets NdAlreadyExists rather than Success, or the error if the refresh fails.
			if (!File.Exists(theAbsoluteNdFile))
			{
				try
				{
					using ( FileStream fs = File.Create(theAbsoluteNdFile))
					{
						string hostName;

						hostName = Dns.GetHostName();
						IPHostEntry hostEntry = Dns.GetHostByName(hostName);

						// Get the IP addresses
						IPAddress[] ipAddresses = hostEntry.AddressList;

						// Write them to the file, write it back out the disk
						string fileText = "// This is QuickBooks configuration File. It exists while users are connected\r\n";
						fileText = fileText +
							"// to a company file. Do not delete this file yourself. QuickBooks may not\r\n" +
							"// operate correctly if you manually delete this file. \r\n";
						fileText = fileText + "[NetConnect]\r\n";
						// Only the first address the host resolves to is written, so a machine
						// with several addresses advertises one of them.
						fileText = fileText + "ServerIp=" + ipAddresses[0] + "\r\n";
						fileText = fileText + "EngineName=QB_" + hostName + "_17\r\n";
						fileText = fileText + "ServerPort=10160\r\n";
						fileText = fileText + kFilePathTag + "=" + theCompanyFileName + "\r\n";
						fileText = fileText + "ServerMode=1\r\n";
						
						// GetBytes emits no byte-order mark even though the encoding is built with
						// one, so the file holds just the text bytes.
						Byte[] ndBytes = new UTF8Encoding(true).GetBytes(fileText);

                        //Write out the .ND File
						fs.Write(ndBytes, 0, ndBytes.Length);

                        // Close the handle to the file, so settings can be applied on this ND file
						fs.Close();

						retVal = cfReturnCodes.Success;
					}

				}
				catch (System.UnauthorizedAccessException e)
				{
					Logger.WriteToLog("Error:" + e.Message);
					retVal = cfReturnCodes.NotAuthorized;
				}
				catch (System.IO.DirectoryNotFoundException e)
				{
					Logger.WriteToLog("Error:" + e.Message);
					retVal = cfReturnCodes.InvalidDirectory;
				}
				catch (IOException e)
				{
					Logger.WriteToLog("Error: " + e.Message);
					retVal = cfReturnCodes.IOError;
				}
				catch
				{
					retVal = cfReturnCodes.GeneralFailure;
				}
			}
			else
			{
				// rewrite the existing ND file with the current path
				try
				{
					ReWriteNdFile(theCompanyFileName);
					retVal = cfReturnCodes.NdAlreadyExists;
				}
				catch (System.UnauthorizedAccessException e)
				{
					Logger.WriteToLog("Error:" + e.Message);
					retVal = cfReturnCodes.NotAuthorized;
				}
				catch (IOException e)
				{
					Logger.WriteToLog("Error: " + e.Message);
					retVal = cfReturnCodes.IOError;
				}
			}
			return retVal;
		}

		// sets permission on the file with with the given inputs
		// Returns true on success.
		public static bool SetCompanyFilePermission(string localPath)
		{
			bool success = false;
			string ownerName = null;
			int bufLen = 0;

            try
            {
                // The native return value decides success. An exception, such as the DLL failing
                // to load, is logged and leaves the result false.
                success = SetServiceUserRWPermission(localPath, k_QB_SERVICE_USER, ref ownerName, bufLen, ref success);
            }
            catch (Exception e)
            {
                Logger.WriteToLog(String.Format("Error Occurred {0}\n{1}\n{2}", e.GetType().ToString(), e.Message, e.StackTrace));

            }

			return success;
		}

		public static string[] qbFileTypes =
		{
			"qbw",
			"qba"
		};

        #endregion
        #endregion

		#region events
		
		/// <summary>
		/// CALL THIS TO FIRE THE EVENT!
		///This is where the event fires off an event called folderChange with the Folder specified in the argument. 
		/// </summary>
		/// <param name="folderName"></param>
		private void OnFolderChange(string folderName)
		{  
			if (ScannerFolderChange != null)
			{
				//assigns the current folder
				ScannerFolderChange(this, folderName);
			}
		}

		#endregion
		#region private
		private void ReWriteNdFile(string fileName)
		{
			string NdPath = fileName;
			NdPath += kNDFileExt;

			// read in the entire file, and put it back vut with proper path
			ArrayList lines = new ArrayList();

			using (StreamReader sr = File.OpenText(NdPath))
			{
				string line = "";
				while ((line = sr.ReadLine()) != null)
				{
					lines.Add(line);
				}
				sr.Close();
			}
			// rewrite it out
			if (lines.Count > 0)
			{
				// OpenOrCreate does not truncate, so the bytes are written over the old content
				// and SetLength below cuts off the rest. For example, 120 old bytes rewritten as
				// 100 leaves 20 stale bytes until that call.
				using (FileStream fs = new FileStream(NdPath,FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 8, false))
				{
					Byte[] lineBytes = null;

					int numBytes = 0;
	
					foreach (string lineData in lines)
					{
						// Only a line whose text before the first '=' is exactly FilePath gets a
						// new value. Every other line, including comments and the section header
						// with no '=', is written back unchanged with CRLF endings.
						string[] parts = lineData.Split('=');
						if (parts.Length > 1)
						{
							if (kFilePathTag == parts[0])
							{
								// write out the filename as FilePath=fileName
								lineBytes = new UTF8Encoding(true).GetBytes(kFilePathTag + "=" + fileName + "\r\n");	
							}
							else
							{
								lineBytes = new UTF8Encoding(true).GetBytes(lineData + "\r\n");
							}
						}
						else
						{
							lineBytes = new UTF8Encoding(true).GetBytes(lineData + "\r\n");
						}

						fs.Write(lineBytes, 0, lineBytes.Length);
						// This running total becomes the final file length, so it has to count
						// every byte written.
						numBytes += lineBytes.Length;
					}

					// drop anything left over from a longer previous content
					fs.SetLength(numBytes);
				}
			}
		}
		private string _baseDirectory;
		private string[] _fileTypes;
		private bool _recurseSubFolders;

		private Thread  _scanThread;
		private DateTime _start;
		private bool _isDone;

		#endregion

		#region public
		public ArrayList GetQBAlteredFiles()
		{
			return _qbFileList;
		}
		#endregion
		#region fields

		public ArrayList _qbFileList;

		public ArrayList _ndFileList;

		private volatile bool _ContinueScanning;


		#endregion

	};

	public class TimerState
	{
		public int counter = 0;
		public System.Threading.Timer timer = null;
	}
	public delegate void ScannerFolderChangeHandler(object sender, string Folder);
	public delegate void ScannerFolderChangeDelayedHandler(object sender, string Folder);
	public delegate void ScanCompleteHandler(object sender, ArrayList ChangedList);
	public class CFScan
	{
		#region ctor
		public CFScan()
		{
			timeState = new TimerState();
			finders = new ArrayList();
		}
		#endregion

		#region event related methods

		public event ScannerFolderChangeDelayedHandler FolderChange;
		public event ScanCompleteHandler ScanDone;
		#endregion

		#region public methods
		public void ScanFolders(ICollection folderList)
		{
			if (folderList.Count == 0)
			{
				return;
			}

			// A finished scan's finders are dropped, so its files are not reported again.
			if (timeState.timer == null)
			{
				finders.Clear();
			}

			//create the finder objects
			foreach (string startFolder in folderList)
			{
				DateTime scanStarted = DateTime.Now;
				CFFinder finder = new CFFinder(startFolder, CFFinder.qbFileTypes, true);
				finder.ScannerFolderChange += new ScannerFolderChangeHandler(ScannerFolderChanged);
				finder.SetStartTime(scanStarted);

				finders.Add(finder);
				finder.StartScanning();
				// One timer serves all finders. It first fires after 1 s and then every 1 s until
				// every scan has ended.
				if (timeState.timer == null)
				{
					myTimer = new System.Threading.Timer(OnTimerEvent, timeState, 1000, 1000);

					timeState.timer = myTimer;
				}
			}
		}

		public void CancelScan()
		{
			foreach (CFFinder f in finders)
			{
				f.StopScanning();
			}
		}
		#endregion

		#region 
		/// <summary>
		/// assigns the current folder to the string variable "currentFolder" when 
		/// the event folderChanged fires
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="folderName"></param>
		private void ScannerFolderChanged(object sender, string folderName)
		{
			currentFolder = folderName;
		}

		private void OnTimerEvent(Object state)
		{
			//timer is fired

			// Type safe the state object
			TimerState s = (TimerState)state;

			// everytime the scanning is done collect all the altered items
			ArrayList changedList = new ArrayList();
			bool done = false;
			// A single finder that is still alive stops the pass and a progress event is raised.
			// Completion needs every finder to have finished.
			foreach (CFFinder f in finders)
			{
				if (f.ScanAlive())
				{
					done = false;
					break;
				}

				//first time done -> log some stats
				if (! f.GetDone())
				{
					f.SetDone();
					TimeSpan runSpan = new TimeSpan(DateTime.Now.Ticks - f.GetStartTime().Ticks);
					try
					{
						Logger.WriteToLog(String.Format("Time to scan all of {0} was {1}. {2} files found. {3} nd files created",
							f.GetBaseDirectory(),
							runSpan.ToString(),
							f._qbFileList.Count,f._ndFileList.Count));
					}
					catch (Exception exc)
					{
						Logger.WriteToLog("Exception handled " + exc.Message);
					}
				}
				// The list is rebuilt from scratch on each tick, so it holds each finished
				// finder's files exactly once.
				changedList.AddRange(f.GetQBAlteredFiles());
				done = true;
			}

			if (done)
			{
				//kill the timer
				if (s.timer != null)
				{
					// The timer is disposed and cleared before ScanDone is raised. A later
					// ScanFolders call then creates a fresh timer.
					s.timer.Dispose();
					s.timer = null;
				}

				if (ScanDone != null)
				{
					ScanDone(this, changedList);
				}
			}
			else
			{
				if (FolderChange != null)
				{
					// currentFolder holds whichever folder any finder last entered, since every
					// finder writes to the same field.
					FolderChange(this, currentFolder);
				}
			}
		}
		/// <summary>
		/// Get the local drives
		/// </summary>
		/// <returns></returns>
		public static ArrayList GetLocalDrives()
		{ 
			//this functions fetches all the local drvies using the managment object.
			//A managment object help access objects from all different namespaces all connected together.
			ArrayList retList = new ArrayList();
			// DriveType 3 selects local fixed disks only, so removable, network and optical drives
			// are not returned.
			string selectAllLocalDrives = "select * from Win32_LogicalDisk where DriveType=3";
			ObjectQuery objForDrives = new SelectQuery(selectAllLocalDrives);
			ManagementObjectSearcher query = new ManagementObjectSearcher(objForDrives);
			ManagementObjectCollection drives = query.Get();
			foreach (ManagementObject drive in drives)
			{
				// Name comes back as "C:". Adding the backslash gives "C:\", which matches
				// Path.GetPathRoot in FindFiles, so the drive root is accepted.
				retList.Add((string)drive["Name"] + "\\");
			}
			return retList;
		}
		#endregion

		#region private fields
		private ArrayList finders;
		private System.Threading.Timer myTimer;
		private string currentFolder;

		private TimerState timeState;
		#endregion
	}

	public class CFWatcher
	{
		private const string k_QBW_EXTENSION = "*.qbw";
		private const string k_QBA_EXTENSION = "*.qba";

		private System.IO.FileSystemWatcher _QBWWatcher;
		private System.IO.FileSystemWatcher _QBAWatcher;

		public CFWatcher(string folderToWatch, bool includeSubdirs)
		{
			// A watcher takes a single filter pattern, so each extension gets its own watcher.
			_QBWWatcher = new System.IO.FileSystemWatcher(folderToWatch, k_QBW_EXTENSION);
			_QBAWatcher = new System.IO.FileSystemWatcher(folderToWatch, k_QBA_EXTENSION);

			// watch for filenames, directories, last access and last write

			_QBWWatcher.NotifyFilter = (NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastAccess |
				NotifyFilters.LastWrite);
			_QBAWatcher.NotifyFilter = (NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastAccess |
				NotifyFilters.LastWrite);

			_QBWWatcher.Created += new System.IO.FileSystemEventHandler(OnCreated);
			_QBWWatcher.Deleted += new System.IO.FileSystemEventHandler(OnDeleted);
			_QBWWatcher.Renamed += new System.IO.RenamedEventHandler(OnRenamed);

			_QBAWatcher.Created += new System.IO.FileSystemEventHandler(OnCreated);
			_QBAWatcher.Deleted += new System.IO.FileSystemEventHandler(OnDeleted);
			_QBAWatcher.Renamed += new System.IO.RenamedEventHandler(OnRenamed);

			// enable it to raise events.
			_QBWWatcher.EnableRaisingEvents = true;
			_QBAWatcher.EnableRaisingEvents = true;

			if (includeSubdirs)
			{
				_QBWWatcher.IncludeSubdirectories = true;
				_QBAWatcher.IncludeSubdirectories = true;
			}
		}

		public void StartWatching()
		{
			_QBWWatcher.EnableRaisingEvents = true;
			_QBAWatcher.EnableRaisingEvents = true;
		}

		public void StopWatching()
		{
			_QBWWatcher.EnableRaisingEvents = false;
			_QBAWatcher.EnableRaisingEvents = false;
		}

		private void OnCreated (object source, System.IO.FileSystemEventArgs e)
		{
			CreateNdFile(e.FullPath);
		}

		private void CreateNdFile(string fileName)
		{
            CFFinder finder = new CFFinder();
            CFFinder.cfReturnCodes retVal = CFFinder.cfReturnCodes.GeneralFailure;
			
            CFFinder.SetCompanyFilePermission(fileName);
			// The folder holding the file, for example "C:\Data\Co.qbw" gives "C:\Data".
			string directory = Path.GetDirectoryName(fileName);
			CFFinder.SetCompanyFilePermission(directory);

			if (CFFinder.cfReturnCodes.Success != (retVal = finder.CreateNdFile(fileName)))
				Logger.WriteToLog(String.Format("Monitor Could not create ND file for {0}. Error {1}", fileName, retVal));
			else
				Logger.WriteToLog(String.Format("Monitor Created ND file for {0}.", fileName));
		}

		/// <summary>
		/// The .ND file is removed only when it exists, so repeated delete events do nothing.
		/// </summary>
		private void DeleteNdFile(string fileName)
		{
			// delete it.
			if (File.Exists(fileName + CFFinder.kNDFileExt))
			{
				File.Delete(fileName + CFFinder.kNDFileExt);
				Logger.WriteToLog(String.Format("Monitor deleted  ND file for {0}.", fileName));
			}
		}

		private void OnDeleted (object source, System.IO.FileSystemEventArgs e)
		{
			DeleteNdFile(e.FullPath);
		}

		private void OnRenamed (object source, System.IO.RenamedEventArgs e)
		{
			// A rename removes the .ND file for the old name, then creates one for the new name
			// with new permissions.
			DeleteNdFile(e.OldFullPath);
			CreateNdFile(e.FullPath);
		}
	}


	public class Logger
	{
		private static string _logFileName;
		private static FileStream _loggerFilestream;
		static Boolean b_runFromService;

		const string k_LoggerFile = "QBServerUtilityMgr.log";
		const string k_LoggerFileNameService = "QBCFMonitorService.log";
		const string k_LogEntryFormat = "{0}:{1}";
		/// <summary>
		/// The limit is in bytes. After the write that pushes the log past 250000 bytes, the file
		/// is moved to the .old backup.
		/// </summary>
		public const long kLoggerMaxSize = 250000;
		public const string kBackupExtension = ".old";


		static Logger()
		{
			// The name must be non-null before GetLogFileName runs, because that method reads its
			// Length.
			_logFileName = "";
			_loggerFilestream = null;
			b_runFromService = false;

			GetLogFileName();
		}

		public static void SetRunFromService()
		{
			b_runFromService = true;
			// Clearing the name forces GetLogFileName to rebuild the path for the service location
			// and file name.
			_logFileName = "";
			GetLogFileName();
		}

		public static string GetLogFileName()
		{
			   if (_logFileName.Length == 0)
			   {
			    //get the path from the system: the common application data folder for the service,
				//the local application data folder otherwise
				string path ="";
				   if(b_runFromService)
					   path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Intuit\\QuickBooks DB Server Manager\\";
				   else
					   path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Intuit\\QuickBooks DB Server Manager\\";
				// Failing to create the folder is ignored. Writes will then fail inside
				// OpenLogFile.
				if (! Directory.Exists(path))
				{
					try
					{
						Directory.CreateDirectory(path);
					}
					catch (Exception)
					{
						// nothing we can do.
					}
				}
				_logFileName = path;
				if(_logFileName.LastIndexOf("\\",0) != _logFileName.Length -1)
					_logFileName +="\\";
				if (b_runFromService)
					_logFileName += k_LoggerFileNameService;
				else
					_logFileName += k_LoggerFile;
			    }
			return _logFileName;
		}

		public Logger()
		{
		}

        // This method has two functions -
        // 1)   To log (or write) the string passed into the file, after appending the date time to it
        // 2)   To roll the file once it has reached a specified max byte size value. 
        //      This is limited to tail cut, i.e. every time the log file reaches a certain size
        //      It is backed up and discarded, so that a new one can be created.
		public static void WriteToLog(string logMsg)
		{
            long logFileSize = 0;
            // Make the log file thread safe
			lock(_logFileName)
			{
				OpenLogFile();
				if (_loggerFilestream != null && _loggerFilestream.CanWrite)
				{
					_loggerFilestream.Seek(0, SeekOrigin.End);
					string s = System.DateTime.Now.ToString("F") + ": " + logMsg + "\r\n";
					Byte[] arrByte = new UTF8Encoding(true).GetBytes(s);
					_loggerFilestream.Write(arrByte,0, arrByte.Length);
					// The size is read while the file is still open, after the write, so it
					// includes this entry.
					logFileSize = _loggerFilestream.Length;
				}
				CloseLogFile();

				// As soon as the current file has reached it max size, and the writing has been completed
				// Roll it, still under the lock, so no other entry is written before the roll.
				if (logFileSize > kLoggerMaxSize)
				{
					RollLog();
				}
			}
		}

		// Rolls over the log file on the following lines, its a cutoff tail log method
		// if the log grows beyond Limit, Delete the .old backup if needed
		// create a new .old backup from the log
		// so that logging starts on a new file again
		private static void RollLog ()
		{
			// make sure nobody is writing into this file.
			lock(_logFileName)
			{
				if (File.Exists(_logFileName))
				{
					// Only one backup is kept. The previous .old file is deleted before the
					// current log replaces it.
					File.Delete(_logFileName + kBackupExtension);
					File.Move( _logFileName, _logFileName + kBackupExtension);
				}
			}
		}

		private static void OpenLogFile()
		{
			// The file is opened and closed around every entry, so no handle stays open between
			// log writes.
			if (File.Exists(_logFileName))
			{
				// simply open it for read/write.
				_loggerFilestream = File.Open(_logFileName, FileMode.Append);
			}
			else
			{
				// create it.
				_loggerFilestream = File.Create(_logFileName);
			}
		}

		private static void CloseLogFile()
		{
			if (_loggerFilestream != null)
				_loggerFilestream.Close();
		}

	}
	public class MonitorSettings
	{
		public MonitorSettings()
		{
		}

		private const string RegLocation = "Software\\Intuit\\QBCFMonitorService";
		private const string HostingModeRegLocation = "Software\\Intuit\\DBMgr\\17";
		private const string HostingMode = "HostingMode";
		private const string HostingOn = "HostingService";
		private const string HostingOff = "NonHosting";

		public static string[] GetMonitoredDrives()
		{
			string[] retVal;

            // Get access to the registry key
			RegistryKey rkey = Registry.LocalMachine;
			RegistryKey subrkey = rkey.OpenSubKey(RegLocation);

			if (subrkey == null)
			{
				return null;
			}

			// A missing key gives null, but an existing key with no values gives an empty array.
			// Callers must handle both.
			string[] valueList = subrkey.GetValueNames();
			retVal = new string[valueList.Length];
			int counter = 0;
			foreach (string valName in valueList)
			{
				retVal[counter] = (String) subrkey.GetValue(valName);
				++counter;
			}
			subrkey.Close();

			return(retVal);
		}

		public static void SetMonitorDrive(string ToBeAddedDrive)
		{
			RegistryKey rkey = Registry.LocalMachine;
			RegistryKey subrkey = rkey.OpenSubKey(RegLocation, true);

			if (subrkey == null)
			{
				subrkey = rkey.CreateSubKey(RegLocation);
			}

			string[] nameList = subrkey.GetValueNames();
			foreach (string name in nameList)
			{
					String folder = (String)subrkey.GetValue(name);
					// Duplicates are matched without regard to case, so "c:\" and "C:\" count as
					// the same folder.
					if (folder.ToUpper().Equals(ToBeAddedDrive.ToUpper()))
					{
						subrkey.Close();
						return;
					}
			}
			// The search starts at the value count and skips names already used. For example, with
			// folder0 and folder2 present it starts at folder2, finds it taken and uses folder3.
			int index = nameList.Length;
			while (subrkey.GetValue("folder" + index) != null)
				++index;
			string valueName = "folder" + index;
			subrkey.SetValue(valueName, ToBeAddedDrive);
			subrkey.Close();

			return;
		}

		public static bool RemoveMonitorDrive(string ToBeRemovedDrive)
		{
			RegistryKey rkey = Registry.LocalMachine;
			RegistryKey subrkey = rkey.OpenSubKey(RegLocation, true);

			if (subrkey == null)
			{
				subrkey = rkey.CreateSubKey(RegLocation);
			}

			string[] nameList = subrkey.GetValueNames();
			foreach (string name in nameList)
			{
					String folder = (String)subrkey.GetValue(name);
					// Only the first value that matches is removed, without regard to case.
					if (folder.ToUpper().Equals(ToBeRemovedDrive.ToUpper()))
					{
						subrkey.DeleteValue(name);
						subrkey.Close();
						return true;
					}
			}
			subrkey.Close();

			return false;
		}

		/// <summary>
		/// Sets the monitoring on all drives
		/// </summary>
		public static void SetAllDrives()
		{
			RegistryKey rkey = Registry.LocalMachine;
			RegistryKey subrkey = rkey.OpenSubKey(RegLocation, true);

			//delete the creatnig new entry
			if (subrkey != null)
			{
				// The whole key is dropped so no old folder entries survive. The entries are then
				// renumbered from folder0.
				subrkey.Close();
				rkey.DeleteSubKeyTree(RegLocation);
			}
			
			subrkey = rkey.CreateSubKey(RegLocation);

			//for each fixed drive
			ArrayList tempDriveList = CFScan.GetLocalDrives();
			int counter = 0;
			foreach (string tempDrive in tempDriveList)
			{
				string valueName = "folder" + counter;
				subrkey.SetValue(valueName, tempDrive);
				++counter;
			}
			subrkey.Close();

		}

		/// <summary>
		/// Is hosting mode on?
		/// NOTE: Function name is slightly misleading. If anything goes wrong, it will by default return true.
		/// </summary>
		/// <returns>
		/// True: Hosting On
		/// False: Hosting Off
		/// </returns>
		public static bool IsHostingOn()
		{
			RegistryKey rkey = Registry.LocalMachine;
			RegistryKey subrkey = rkey.OpenSubKey(HostingModeRegLocation);

			if (subrkey == null)
			{
				// don't log this, it would fill up the logs with useless messages. 
				return true;
			}

			string s = (string) subrkey.GetValue(HostingMode);
			bool retVal = true;

			// A missing value counts as hosting on. Any value other than HostingService, including
			// NonHosting, counts as off.
			if (s == null || s.Equals(HostingOn))
				retVal = true;
			else
				retVal = false;

			subrkey.Close();

			return retVal;
		}

	}
}
