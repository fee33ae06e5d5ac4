using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Globalization;


using GARRETRA.BI.Utilities;
using GARRETRA.BI.Metadata.PublicTypes;
using GARRETRA.BI.AuthenticationService.ConnectionFactory;
using GARRETRA.BI.AuthenticationService.ClientUserContext;
using GARRETRAStoredProcess;

namespace GARRETRA.BI.StoredProcessService.Design.ServerFileService
{
    /// <summary>
    /// Encapsulates information about an GARRETRA Server. Allows manipulation of files on that computer.
    /// </summary>
    /// <remarks>
    /// You can Dispose() of this class if you wish to release the underlying project server connection.
    /// However, if you do not, the destructor of this class will eventually release that connection.
    /// </remarks>
    public class Server : IDisposable
    {
        /// <summary>
        /// Class identifiers of the logical server types GrabWorkSpace accepts. Identifiers are
        /// compared ignoring case and using the invariant culture.
        /// </summary>
        private const string STORPROC_APP_SERVER_CLASS_ID = "15931E31-667F-11D5-8804-00C04F35AC8C";
        private const string STORPROC_WKSPC_SERVER_CLASS_ID = "440196D4-90F0-11D0-9F41-00A024BB830C";
        private const string CHILD_SPAWNER_CLASS_ID = "620963ee-32bf-4128-bf5f-4b0df8ff90eb";

        private UserContext _userContext;
        private LogicalServer _logicalServer;

        /// <summary>
        /// takes a string path and retrieves all the information as object[]
        /// </summary>
        private object[] GetInfo(string path)
        {
            // Lists one server folder and returns one entry per member, in the order the server
            // reports them. Folder members become DirectoryInfo; every other category becomes
            // FileInfo. The parallel arrays from ListFiles are read at the same index, so they
            // must all have the length of members.
            try
            {
                

                Array emptyArray = new Boolean[] { };
                string directoryName;
                System.Array members;
                System.Array typeNames;
                System.Array typeCategory;
                System.Array size;
                System.Array dateArray;
                System.Array engine;

                this.FileService.ListFiles(
                                
                                path,
                                FileServiceListFilesMode.fsListFilesModeInfoString,
                                ref emptyArray,
                                out directoryName,
                                out members,
                                out typeNames,
                                out typeCategory,
                                out size,
                                out dateArray,
                                out engine);

                // An empty folder gives a zero-length result, not null.
                Object[] result = new object[members.Length];
                for (int i = 0; i < members.Length; ++i)
                {
                    FileServiceTypeCategory type = (FileServiceTypeCategory)typeCategory.GetValue(i);

                    if (type == FileServiceTypeCategory.fsInternalCategoryDirectory)
                    {
                        result[i] = new DirectoryInfo(
                                            path,
                                            (string)members.GetValue(i),
                                            (DateTime)dateArray.GetValue(i));
                    }
                    else
                    {
                        // These are unboxing casts, so each element must hold exactly a string,
                        // int or DateTime. Any other type throws InvalidCastException.
                        result[i] = new FileInfo(
                                            path,
                                            (string)members.GetValue(i),
                                            (string)typeNames.GetValue(i),
                                            (int)size.GetValue(i),
                                            (DateTime)dateArray.GetValue(i),
                                            (string)engine.GetValue(i));
                    }
                }
                return result;
            }
             catch (System.Runtime.InteropServices.COMException)
            {
                // "throw;" keeps the original stack trace. Both Exists overloads depend on a
                // COMException reaching them here.
                throw;
            }
        }

        /// <summary>
        /// return the information as collection of DirectoryInfo objects
        /// </summary>
        public DirectoryInfo[] GetDirectories(string path)
        {
            // Keeps only the folder entries from GetInfo. COM errors from the listing reach the
            // caller.
            object[] info = GetInfo(path);

            if (info.Length == 0) // Empty directory
                return new DirectoryInfo[] { };

            List<DirectoryInfo> directories = new List<DirectoryInfo>();

            for (int i = 0; i < info.Length; ++i)
            {
                if (info[i] is DirectoryInfo)
                    directories.Add((DirectoryInfo)info[i]);
            }

            return directories.ToArray();
        }

        /// <summary>
        /// returns all the FileInfo in the path
        /// </summary>
        public FileInfo[] GetFiles(string path)
        {
            // Keeps only the file entries from GetInfo. Folders with the same name are left out.
            object[] info = GetInfo(path);

            if (info.Length == 0) // Empty directory
                return new FileInfo[] { };

            List<FileInfo> files = new List<FileInfo>();

            for (int i = 0; i < info.Length; ++i)
            {
                if (info[i] is FileInfo)
                    files.Add((FileInfo)info[i]);
            }

            return files.ToArray();
        }

        /// <summary>
        /// Parses the path and creates the directory it names
        /// </summary>
        public DirectoryInfo CreateDirectory(string path)
        {
            // Creates the folder, then finds it again by listing its parent. Returns null if no
            // listed folder matches the new name.
            string directoryName, parentName;
            // Here the first out value receives the last path element and the second receives its
            // parent. The MakeDirectory call, the listing and the match below rely on that order.
            this.FileService.SplitName(path, out directoryName, out parentName);
            this.FileService.MakeDirectory(parentName, directoryName);
            DirectoryInfo[] dirs = GetDirectories(parentName);
            DirectoryInfo info = null;
            for (int i = 0; i < dirs.Length; ++i)
            {
                // Matching follows CaseSensitiveNames with the invariant culture. Exists and
                // SaveGARRETRACode use the same rule.
                if (string.Compare(dirs[i].Name, directoryName,
                       !CaseSensitiveNames, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    info = dirs[i];
                    break;
                }
            }
            return info;
        }

        /// <summary>
        /// true if we want case sensitive checking
        /// </summary>
        public bool CaseSensitiveNames
        {
            // Defaults to true. It affects only the name comparisons made in this class.
            get { return _caseSensitive; }
            set { _caseSensitive = value; }
        }

        /// <summary>
        /// move a file from one place to another on the server. Handles it's deletion from its current location
        /// </summary>
        public void Move(string sourceFileName, string destFileName)
        {
            // Passes both names straight to RenameFile. No existence check is made here.
            this.FileService.RenameFile(sourceFileName, destFileName);
        }

        /// <summary>
        /// True if a file or directory exists at the specified LFR path
        /// </summary>
        public bool Exists(string path)
        {
            // True if any file or folder in the parent listing matches the last path element. A
            // COMException while listing the parent gives false instead of an error.
            string directoryName, filename;
            this.FileService.SplitName(path, out filename, out directoryName);
            object[] objects;
            try
            {
                objects = GetInfo(directoryName);
            }
            catch(COMException)
            {
                return false;
            }

            for (int i = 0; i < objects.Length; ++i)
            {
                if (objects[i] is FileInfo)
                {
                    FileInfo fi = (FileInfo)objects[i];
                    if (string.Compare(filename, fi.Name,
                        !CaseSensitiveNames, System.Globalization.CultureInfo.InvariantCulture) == 0)
                    {
                        return true;
                    }
                }
                if (objects[i] is DirectoryInfo)
                {
                    DirectoryInfo di = (DirectoryInfo)objects[i];
                    if (string.Compare(filename, di.Name,
                        !CaseSensitiveNames, System.Globalization.CultureInfo.InvariantCulture) == 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        

        /// <summary>
        /// true if the file exists (directory, fileName)
        /// </summary>
        public bool Exists(string directoryName, string fileName)
        {
            // Unlike the single-path overload, only file entries count. A folder with that name
            // gives false.
            object[] objects;
            try
            {
                objects = GetInfo(directoryName);
            }
            catch (COMException)
            {
                return false;
            }

            for (int i = 0; i < objects.Length; ++i)
            {
                if (objects[i] is FileInfo)
                {
                    FileInfo fi = (FileInfo)objects[i];
                    if (string.Compare(fileName, fi.Name,
                        !CaseSensitiveNames, System.Globalization.CultureInfo.InvariantCulture) == 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// delete the pathName
        /// </summary>
        public void Delete(string name)
        {
            this.FileService.DeleteFile(name);
        }

        /// <summary>
        /// C# functioin to save code
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="text"></param>
        /// <param name="overwrite"></param>
        public void SaveGARRETRACode(string filename, string text, bool overwrite)
        {
            // A null or empty filename returns without writing anything. Null text writes an empty
            // file.
            if (string.IsNullOrEmpty(filename))
                return;

            if (text == null)
                text = "";

            Fileref fileref = null;
            TextStream textStream = null;

            try
            {
                string directoryName, file;
                this.FileService.SplitName(filename, out file, out directoryName);
                // With overwrite false, a matching existing file raises IOException before any
                // fileref is assigned.
                if (!overwrite)
                {
                    FileInfo[] files = GetFiles(directoryName);
                    for (int i = 0; i < files.Length; ++i)
                    {
                        if (string.Compare(files[i].Name, file, !CaseSensitiveNames,
                            System.Globalization.CultureInfo.InvariantCulture) == 0)
                        {
                            throw new IOException(string.Format(CultureInfo.InvariantCulture,
                                Localize.Text("Source code file named: {0} already exists."), file));
                        }
                    }
                }

                String filerefName = "";

                fileref = (Fileref)this.FileService.AssignFileref("", "DISK", filename, "", out filerefName);
                textStream = fileref.OpenTextStream(StreamOpenMode.StreamOpenModeForWriting, 4096);
                textStream.Separator = "\r\n";
                // CRLF is first folded to LF so existing pairs are not doubled, then every LF
                // becomes CRLF. For example "a\r\nb\nc" becomes "a\r\nb\r\nc". A lone CR is left
                // unchanged.
                string saveString = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
                textStream.Write(saveString);
            }
            catch (COMException)
            {
                // When a fileref was assigned, its status message and value replace the COM error.
                // Otherwise the original exception is rethrown.
                if (fileref != null)
                {
                    IFileInfo_1_1 fileInfo = fileref as IFileInfo_1_1;
                    if (fileInfo != null)
                        throw new COMException(fileInfo.StatusMessage, fileInfo.StatusValue);
                }
                throw;
            }
            finally
            {
                // The stream is closed before the fileref it was opened from is released. Both run
                // whether or not the write succeeded.
                if (textStream != null) textStream.Close();
                if (fileref != null) Marshal.FinalReleaseComObject(fileref);
            }
        }

        /// <summary>
        /// Reads the whole file in batches of up to 10000 lines and returns the text. Each line is
        /// followed by Environment.NewLine. COM errors are not translated here, unlike in
        /// SaveGARRETRACode.
        /// </summary>
        public string LoadGARRETRACode(string filename)
        {
            Fileref fileref = null;
            TextStream textStream = null;
            System.Text.StringBuilder sb = new StringBuilder(65536);
            try
            {
                string filerefName = "";

                fileref = (Fileref)this.FileService.AssignFileref("", "DISK", filename, "", out filerefName);
                textStream = fileref.OpenTextStream(StreamOpenMode.StreamOpenModeForReading, 65536);
                System.Array lineNums, lines;
                // The loop stops at the first batch that returns no lines. An empty file gives an
                // empty string.
                do
                {
                    textStream.ReadLines(10000, out lineNums, out lines);
                    for (int i = 0; i < lines.Length; ++i)
                    {
                        // An element that is not a string becomes null, and AppendLine writes it
                        // as an empty line.
                        string line = lines.GetValue(i) as string;
                        sb.AppendLine(line);
                    }
                }
                while (lines.Length > 0);
            }
            finally
            {
                if (textStream != null) textStream.Close();
                if (fileref != null) Marshal.FinalReleaseComObject(fileref);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Name of the operating system (e.g. "X64_VSPR" or "Linux") as reported by the server host system
        /// </summary>
        public string OsName
        {
            // Set once from the host system info in the constructor. Setting it changes only this
            // cached value.
            get {return this._osName;}
            set {this._osName = value;}
        }
        private string _osName;
        /// <summary>
        /// Version of the operating system (OS). For example, if _HOST="64_VSPR" then this property would return "Windows_Server_2008_R2_Service_Pack_1_(Build_7601),_Intel_64_Family_6_Model_23_Stepping_7".
        /// </summary>
        public string OsVersion
        {
            get {return this._osVersion;}
            set {this._osVersion = value;}
        }
        private string _osVersion;
        /// <summary>
        /// GARRETRA version. For example, "9.3_M1"
        /// </summary>
        public string GarretraVersion
        {
            get { return this._garretraVersion; }
        }
        private string _garretraVersion;
        /// <summary>
        /// Unique identifier of the server object
        /// </summary>
        public string Uuid
        {
            // Read from the workspace on every call, so it cannot be used after Dispose.
            get { return this.Workspace.UniqueIdentifier; }
        }
        private bool _caseSensitive = true;
        #region Constructors and Destructors
        /// <summary>
        /// Constructs a ServerFileService for a given UserContext and LogicalServer.
        /// </summary>
        /// <param name="userContext">A UserContext that authorizes access to the specified LogicalServer.</param>
        /// <param name="logicalServer">A LogicalServer that is the one be connected to.</param>
        /// <exception cref="ArgumentNullException">If the given UserContext or LogicalServer is null.</exception>
        public Server(UserContext userContext, LogicalServer logicalServer)
        {
            // Connects, opens a new workspace and caches the host info during construction.
            // Connection errors propagate, and no object is created.
            if (userContext == null) throw new ArgumentNullException("userContext", Localize.Text("Argument cannot be null"));
            if (logicalServer == null) throw new ArgumentNullException("logicalServer", Localize.Text("Argument cannot be null"));
            this._userContext = userContext;
            this._logicalServer = logicalServer;
            this._workspace = (Workspace_1_2)GrabWorkSpace(this._userContext, this._logicalServer);
            this._fileService = Workspace.FileService;
            Array info;
            Array citation;
            // Index 1 of the first array gives the version, index 2 the OS name and index 4 the OS
            // version. The array must therefore have at least five elements.
            this.Workspace.Utilities.HostSystem.GetInfo(out info, out citation);
            this._osName = (string)info.GetValue(2);
            this._osVersion = (string)info.GetValue(4);
            this._garretraVersion = (string)info.GetValue(1);
        }

        /// <summary>
        /// Connect to a specified LogicalServer and setup its IWorkspace object for the SP Client, which
        /// needs the workspace object in order to execute the Stored Process.
        /// </summary>
        /// <param name="userContext">The user context for this stored process application.</param>
        /// <param name="logicalServer">GARRETRA logical server for this stored process application.</param>
        /// <returns>A connection to the IWorkspace on the logical server.</returns>
        static private Workspace GrabWorkSpace(UserContext userContext, LogicalServer logicalServer)
        {
            // A connection failure propagates as IOMException. A null connection is also turned
            // into an IOMException.
            Connection conn = null;
            try
            {
                conn = ConnectionService.CreateObjectByUserContext(null, logicalServer.Name, userContext);
            }
            catch (IOMException)
            {
                throw;
            }
            if(conn == null) 
                throw new IOMException(Localize.Text("ConnectionFactory failed to return a valid connection"));

            GARRETRA.BI.Metadata.PrimaryTypes.LogicalServer priLogServer = logicalServer.UnderlyingLogicalServer;
            Workspace wkspc = null;

            //If it's an application server
            if (string.Compare(
                    priLogServer.ClassIdentifier,
                    STORPROC_APP_SERVER_CLASS_ID,
                    true, 
                    Utils.InvariantCulture) == 0)
            {
                // For an application server, the workspace is reached through the server object.
                // For the other two types, the connection interface is itself the workspace.
                StoredProcessServer spObj = (StoredProcessServer)conn.Interface;
                wkspc = (Workspace)spObj.ServerWorkSpace;
            }
            else if (
                    (
                        string.Compare(
                            priLogServer.ClassIdentifier,
                            STORPROC_WKSPC_SERVER_CLASS_ID,
                            true,
                            Utils.InvariantCulture) == 0)
                ||
                    (string.Compare(priLogServer.ClassIdentifier,
                            CHILD_SPAWNER_CLASS_ID,
                            true,
                            Utils.InvariantCulture) == 0))
                {
                wkspc = (Workspace)conn.Interface;
            }
            else
            {
                throw new System.NotSupportedException(Localize.Text("Unknown server type"));
            }
            // A new workspace is requested so the returned object stays usable after the
            // connection is disposed below.
            Workspace retObj = (Workspace)wkspc.GetNewWorkspace();

            if (string.Compare(
                priLogServer.ClassIdentifier,
                STORPROC_APP_SERVER_CLASS_ID,
                true,
                Utils.InvariantCulture) == 0)
            {
                // Only the intermediate workspace taken from the application server object is
                // released here. For the other types, that workspace is the connection's own
                // interface.
                Marshal.FinalReleaseComObject(wkspc);
            }
            conn.Dispose();

            return retObj;
        }

        internal LogicalServer LogicalServer
        {
            get { return _logicalServer; }
        }

        internal Workspace_1_2 Workspace
        {
            get
            {
                return this._workspace;
            }
        }
        private Workspace_1_2 _workspace;

        internal FileService FileService
        {
            get
            {
                return this._fileService;
            }
        }
        private FileService _fileService;

        internal UserContext UserContext
        {
            get
            {
                return this._userContext;
            }
        }

        /// <summary>
        /// Destructor of this object that releases the underlying COM services.
        /// </summary>
        ~Server()
        {
            // Runs only if Dispose was never called. It releases the COM objects but does not
            // touch the managed references.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed references are cleared only when disposing. The COM objects are released in both
        /// paths: first the file service, then the workspace is closed and released. Later calls do
        /// nothing more, because the fields are set to null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this._userContext = null;
                this._logicalServer = null;
            }
            if (this._workspace != null)
            {
                if (this._fileService != null)
                {
                    Marshal.FinalReleaseComObject(this._fileService);
                    this._fileService = null;
                }
                if (this._workspace != null)
                {
                    this._workspace.Close();
                    Marshal.FinalReleaseComObject(this._workspace);
                    this._workspace = null;
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// List of files or directory that are currently on the end of the LFR link.
    /// </summary>
    public class DirectoryInfo
    {
        private string _parentPath;
        private string _name;
        private DateTime _lastModified;

        /// <summary>
        /// Created only by Server.GetInfo. The values are a snapshot of the listing and are never
        /// refreshed.
        /// </summary>
        internal DirectoryInfo(string parentPath, string name, DateTime modTime)
        {
            _parentPath = parentPath;
            _name = name;
            _lastModified = modTime;
        }

        /// <summary>
        /// Gets the name of this members parent path.
        /// </summary>
        public string ParentPath
        {
            get { return _parentPath; }
        }

        /// <summary>
        /// Gets the name of this directory
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Gets the date this member was last modified.
        /// </summary>
        public DateTime LastModified
        {
            get { return _lastModified; }
        }
    }
    /// <summary>
    /// list of files or directories that are currently on the end of the LFR link
    /// </summary>
    public class FileInfo
    {
        private string _parentPath;
        private string _name;
        private string _typeName;
        private string _engine;
        private int _size;
        private DateTime _lastModified;

        /// <summary>
        /// Created only by Server.GetInfo. The values are a snapshot of the listing and are never
        /// refreshed.
        /// </summary>
        internal FileInfo(string parentPath, string name, string typeName, int size, DateTime modTime, string engine)
        {
            _parentPath = parentPath;
            _name = name;
            _typeName = typeName;
            _size = size;
            _lastModified = modTime;
            _engine = engine;
        }

        /// <summary>
        /// Gets the name of this members parent path.
        /// </summary>
        public string ParentPath
        {
            get { return _parentPath; }
        }

        /// <summary>
        /// Gets the name of this file or directory
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Gets the name of the GARRETRA data set type.
        /// </summary>
        public string TypeName
        {
            get { return _typeName; }
        }

        /// <summary>
        /// Gets the number of bytes in the file (when the GARRETRA proprietary type is concerned
        /// this number may not be the actual size of the file).
        /// </summary>
        public int Size
        {
            // An int, so it holds sizes of up to 2147483647 bytes.
            get { return _size; }
        }

        /// <summary>
        /// Gets the date this member was last modified.
        /// </summary>
        public DateTime LastModified
        {
            get { return _lastModified; }
        }

        /// <summary>
        /// Gets the name of the GARRETRA data type member engine.
        /// </summary>
        public string Engine
        {
            get { return _engine; }
        }
    }

}
