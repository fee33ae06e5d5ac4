using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.OleDb;
using System.Text;

using GARRETRA;
using GARRETRA.BI.Metadata;
using GARRETRA.BI.StoredProcessService.IO;
using GARRETRA.BI.StoredProcessService.OutputParameters;
using GARRETRACache;
using GARRETRAStoredProcess;
using GARRETRA.BI.AuthenticationService.SecureStringExtention;

namespace GARRETRA.BI.StoredProcessService.Exec
{
    /// <summary>
    /// This execution class executes stored process. It will use the supplied ExecutionContext class.
    /// </summary>
    public class Execution : IDisposable
    {

        /// <summary>
        /// A value containing none of these characters passes through QuoteWksValue unchanged.
        /// </summary>
        private static char[] _specialChars = { '%', '&', ';', '\"', '\'', '\n', '\r'};

        private ResultPackage _resultPackage = null;
        public event EventHandler<ExecutionStatusEventArgs> ExecutionComplete;
        private Exception m_error;
        /// <summary>
        /// Keys are case-insensitive, so a lookup by any casing finds the entry stored under the
        /// definition's name.
        /// </summary>
        private KeyedList<string, IOutputParameter> _outputParms = new KeyedList<string, IOutputParameter>(StringComparer.InvariantCultureIgnoreCase);
        private bool _outputParmsProcessed = false;

        /// <summary>
        /// The execution status of this stored process
        /// </summary>
        public enum ExecutionStatusOptions
        {
            NotStarted,
            Connecting,
            Running,
            Finished,
            Error
        }

        public enum GARRETRALogFormatOptions
        {
            HTML,
            PlainText,
            GARRETRAColumnTagged
        }


        private ExecutionContext _executionContext;
        private Thread _executionThread;
        private ExecutionStatusOptions _executionStatus;

       
        /// <summary>
        /// The key is the stream name and the value is a GARRETRACacheReaderStream. The default
        /// Hashtable comparer makes lookups case-sensitive, so names must match exactly as
        /// declared.
        /// </summary>
        private Hashtable _streamReaders = new Hashtable();  //Dictionary<string,GARRETRACacheReaderStream>
        private Hashtable _streamWriters = new Hashtable(); //Dictionary<string, GARRETRACacheWriterStream>
        

        //These values are set if we are using a workspace server
        private Dictionary<string,string> _wksMacroValues; 

        /// <summary>
        /// Construct an execution context with a known execution context
        /// </summary>
        /// <param name="executionContext">Execution context to use</param>
        internal Execution(ExecutionContext executionContext)
        {
            if (executionContext == null)
                throw new ArgumentNullException(nameof(executionContext), Localize.Text("Argument cannot be null"));
            _executionContext = executionContext;
            SetupExecution();
        }

        /// <summary>
        /// Construct an execution context for the given stored process for the given SessionID.
        /// </summary>
        /// <param name="storedProcess">Stored process that we have a session for</param>
        /// <param name="sessionId">Session ID to use</param>
        internal Execution(StoredProcess storedProcess, string sessionId)
        {
            _executionContext = ExecutionContext.CreateExecutionContext(storedProcess, sessionId);
            SetupExecution();
        }

        /// <summary>
        /// Only stored-process servers get cache streams. For workspace servers both tables stay
        /// empty, and SelectStreamReader and SelectStreamWriter refuse before looking.
        /// </summary>
        private void SetupExecution()
        {
            if (_executionContext.StoredProcess.ServerType == StoredProcess.ServerTypes.StoredProcess)
            {
                // Stream results are read back through a _WEBOUT reader. That reader is declared
                // here when the caller has not declared one, and it must exist before the loop
                // below so it also gets a cache stream.
                if ((_executionContext.ResultType == ResultType.Stream) && (!_executionContext.StoredProcess.ReaderStreams.ContainsKey("_WEBOUT")))
                    _executionContext.StoredProcess.CreateStreamReader("_WEBOUT");


                foreach (string key in _executionContext.StoredProcess.ReaderStreams.Keys)
                {
                    StoredProcess.StreamInfo si = _executionContext.StoredProcess.ReaderStreams[key];
                    string scm = "";
                    // Multi-pass streams ask the cache for the "multipass" scheme, and single-pass
                    // streams leave scm empty. The same flag is handed to the stream wrapper.
                    if (si.MultiPass)
                        scm = "multipass";
                    CacheReader cr = _executionContext.StoredProcessContext.CreateStreamReader(key, scm);
                    GARRETRACacheReaderStream crs = new GARRETRACacheReaderStream(cr, _executionContext, si.MultiPass);
                    _streamReaders.Add(key, crs);
                }

                foreach (string key in _executionContext.StoredProcess.WriterStreams.Keys)
                {
                    StoredProcess.StreamInfo si = _executionContext.StoredProcess.WriterStreams[key];
                    string scm = "";
                    if (si.MultiPass)
                        scm = "multipass";
                    CacheWriter cw = _executionContext.StoredProcessContext.CreateStreamWriter(key, scm);
                    GARRETRACacheWriterStream cws = new GARRETRACacheWriterStream(cw, _executionContext, si.MultiPass);
                    // Headers are applied before the writer is stored, so they are already set
                    // when a caller first selects the stream.
                    if (si.Headers != null)
                        foreach (string hkey in si.Headers.Keys)
                        {
                            cws.SetHeaderValue(hkey, si.Headers[hkey]);
                        }
                    // Hashtable.Add throws on a duplicate key, so each stream name may appear only
                    // once per table.
                    _streamWriters.Add(key, cws);
                }

            }
        }
        /// <summary>
        /// The finalizer passes false, so finalization never closes streams, the package or the
        /// session.
        /// </summary>
        ~Execution()
        {
            Dispose(false);
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Order matters here. A running execution is aborted first, so streams and the result
        /// package are not closed under it. Then the streams and the package are closed, and the
        /// execution context goes last because every step above still reads it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {

                // Free any other managed objects here.
                // 
                // Abort execution if in progress
                if (ExecutionStatus == ExecutionStatusOptions.Running)
                {
                    Abort();
                    WaitForCompletion();
                }

                //Dispose of any streams
                foreach (String cr in _streamReaders.Keys)
                {
                    // A failure to close one stream is swallowed, so the remaining streams still
                    // close and both tables are cleared.
                    try
                    {
                        GARRETRACacheReaderStream crs = (GARRETRACacheReaderStream)_streamReaders[cr];
                        crs.Close();
                    }
                    catch { }
                }
                _streamReaders.Clear();

                foreach (String cw in _streamWriters.Keys)
                {
                    try
                    {
                        GARRETRACacheWriterStream cws = (GARRETRACacheWriterStream)_streamWriters[cw];
                        cws.Close();
                    }
                    catch { }
                }
                _streamWriters.Clear();

                //Close up any ResultPackage objects
                try
                {
                    if (_resultPackage != null)
                    {
                        _resultPackage.Close();
                        // FinalReleaseComObject drops every reference the wrapper holds at once.
                        // Nulling the field keeps a second Dispose from touching the wrapper
                        // again.
                        Marshal.FinalReleaseComObject(_resultPackage);
                        _resultPackage = null;
                    }
                }
                catch { }


                //Close up the session.
                if (_executionContext != null)
                {
                    // When the session is kept, for example after Execute stored a generated
                    // session id, only the per-run stored-process context is closed. Otherwise the
                    // whole context is disposed.
                    if (!_executionContext.KeepConnectedAfterExecute)
                    {
                        //If we don't want to keep connected, tear down the whole session
                        try
                        {
                            _executionContext.Dispose();
                        }
                        catch { }
                    }
                    else
                    {
                        _executionContext.CloseStoredProcessContext();
                    }
                    // With the context set to null, a repeated Dispose skips this block.
                    _executionContext = null;
                }

            }

        }


        /// <summary>
        /// The setter is write-once. After the first non-null value it ignores later assignments,
        /// so Abort and WaitForCompletion always act on the thread that was first assigned.
        /// </summary>
        internal Thread ExecutionThread
        {
            get
            {
                return _executionThread;
            }
            set
            {
                if (_executionThread == null)
                {
                    _executionThread = value;
                }
            }
        }


        /// <summary>
        /// Take the archive results of this execution and create a new ResultPackage object to browse it
        /// </summary>
        /// <returns>ResultPackage object pointing at the GARRETRA results</returns>
        private ResultPackage GetResultFromArchive()
        {
            if (_resultPackage != null)
            {
                return _resultPackage;
            }
            if (!((_executionContext.ResultType == ResultType.ArchivePackage) || (_executionContext.ResultType == ResultType.TransientPackage)))
                throw new NotSupportedException(Localize.Text("This stored process does not generate a result package"));
            
            if (_executionContext.StoredProcess.ServerType == StoredProcess.ServerTypes.StoredProcess)
            {
                string[] sn = { "_ARCHIVE_FULLPATH" };
                Array sn2 = sn;
                Array sv;
                _executionContext.StoredProcessContext.GetOutputParameters(ref sn2, out sv);
                // Only one name was requested, so element 0 holds its value.
                _executionContext._archiveFullPath = (string)sv.GetValue(0);
            }

            GARRETRA.Utilities utils = null;
            ResultPackageService resultsService = null;
            try
            {
                utils = _executionContext.Workspace.Utilities;
                resultsService = utils.ResultPackageService;

                if (!string.IsNullOrEmpty(_executionContext._archiveFullPath))
                {
                    string[,] keywords = { { "", "" } };
                    // BrowseResultPackage takes its keyword argument as a by-ref Array. A local
                    // one-row, two-column array is built so it can be passed by reference.
                    Array keywordsArray = keywords;
                    _resultPackage = resultsService.BrowseResultPackage("ARCHIVE", _executionContext._archiveFullPath, ref keywordsArray);
                    return _resultPackage;
                }
                else
                    throw new NotSupportedException(Localize.Text("This stored process does not appear to have generated a result package"));
            }
            finally
            {
                // These loops release the Utilities and ResultPackageService wrappers down to zero
                // on every path, including the throwing ones. The browsed package is a separate
                // object kept in _resultPackage and is released in Dispose.
                if (utils != null)
                {
                    while (Marshal.ReleaseComObject(utils) > 0);
                }
                if (resultsService != null)
                {
                    while (Marshal.ReleaseComObject(resultsService) > 0);
                }
            }
        }

        /// <summary>
        /// Get the ResultPackage object for results. This may generate a GARRETRA error if the execution is still in progress. 
        /// This function will wait until execution is complete before returning.
        /// </summary>
        /// <returns></returns>
        [CLSCompliant(false)]
        public ResultPackage ResultPackage
        {
            // A cached package is returned without waiting. For a workspace TransientPackage, the
            // package was already filled in by Execute through the out parameter of the
            // execute-with-results call, so nothing is fetched here. Any path that leaves
            // _resultPackage null ends in NotSupportedException.
            get
            {
                if (!((_executionContext.ResultType == ResultType.ArchivePackage) || (_executionContext.ResultType == ResultType.TransientPackage)))
                    throw new NotSupportedException(Localize.Text("Result is not an Archive or Transient package, there is no results package to return"));
                if (_resultPackage != null)
                {
                    return _resultPackage;
                }

                CheckedWaitForCompletion();

                if (_executionContext.StoredProcess.ServerType == StoredProcess.ServerTypes.Workspace)
                {
                    if (_executionContext.ResultType == ResultType.ArchivePackage)
                    {
                        _resultPackage = GetResultFromArchive();
                    }
                    else if (_executionContext.ResultType == ResultType.TransientPackage)
                    {
                        //For workspace servers, Transient package results are already available via the resultpackage object (which executeWithResults returned)
                    }
                }
                else if (_executionContext.StoredProcess.ServerType == StoredProcess.ServerTypes.StoredProcess)
                {
                    _resultPackage = GetResultFromArchive();
                }
                else {
                    throw new NotSupportedException(Localize.Text("Unknown server type"));
                }

                if (_resultPackage == null)
                {
                    throw new NotSupportedException(Localize.Text("Invalid results package returned!"));
                }
                return _resultPackage;
            }
        }

        /// <summary>
        /// Get the WebDAV result package returned by this Stored Process. This may generate a GARRETRA error if execution is still in progress.
        /// This function will wait until execution of the stored process completes before returning.
        /// </summary>
        public WebDAV WebDAVPackage
        {
            get
            {
                //First check if this stored process was configured to return a WEBDAV result package
                if (_executionContext.ResultType == ResultType.WebDAVPR)  //Check this first because this is a subset of WebDAV
                {
                    throw new NotSupportedException(Localize.Text("Returning WebDAVPR results is not supported"));
                }
                if (_executionContext.ResultType != ResultType.WebDAV)
                {
                    throw new NotSupportedException(Localize.Text("Result is not a WebDAV package"));
                }

                CheckedWaitForCompletion();

                //Create a new WebDAV class
                return new WebDAV(_executionContext._collectionURL, _executionContext._httpUser, _executionContext._httpPassword.ConvertToString());
            }
        }

        /// <summary>
        /// Get the return type for this execution context
        /// </summary>
        public ResultType ResultType
        {
            get
            {
                return _executionContext.ResultType;
            }
        }


        /// <summary>
        /// Get the status for this context
        /// </summary>
        public ExecutionStatusOptions ExecutionStatus
        {
            get
            {
                return _executionStatus;
            }
        }


        /// <summary>
        /// Get the execution error (if any) associated with this execution
        /// </summary>
        public Exception Error
        {
            get
            {
                return m_error;
            }
        }

        /// <summary>
        /// Workspace prompt values are passed on as GARRETRA macro text. Percent, ampersand, semicolon
        /// and both quote characters are masked with %nrstr, and line breaks become spaces. A null
        /// value becomes an empty string, and a value with none of _specialChars is returned
        /// unchanged.
        /// </summary>
        private static string QuoteWksValue(string v)
        {
            if (v == null)
                return "";
            int i = v.IndexOfAny(_specialChars);
            if (i <= -1)
                return v;
            //If the string contains a special character then it could be a GARRETRA macro parameter. In this case we
            //need to quote the special characters
            StringBuilder sb = new StringBuilder(v.Replace("%", "%nrstr(%%)"), v.Length + 32);
            sb.Replace("&", "%nrstr(&)");
            sb.Replace(";", "%nrstr(;)");
            sb.Replace("'", "%nrstr(%')");
            sb.Replace("\"", "%nrstr(%\")");
            // CRLF is replaced before the lone CR and LF, so a Windows line break turns into one
            // space rather than two.
            sb.Replace("\r\n", " ");
            sb.Replace("\n", " ");
            sb.Replace("\r", " ");
            return sb.ToString();
        }
        /// <summary>
        /// Main execution method for this class.
        /// </summary>
        internal void Execute()
        {
            LanguageService ls = null;
            GARRETRA.StoredProcessService sps = null;
            StoredProcessService_1_1 sps1_1 = null;
            string sessionToUnlock = string.Empty;
            bool lockedSession = false;

            try
            {
                if (_executionContext.StoredProcess.ServerType == StoredProcess.ServerTypes.StoredProcess)
                {
                    _executionStatus = ExecutionStatusOptions.Running;
                    sessionToUnlock = _executionContext.StoredProcessContext.SessionID;
                    // lockedSession is set only after LockSession returns. The finally block
                    // therefore unlocks only a lock this call actually took.
                    SessionManager.LockSession(sessionToUnlock);
                    lockedSession = true;

                    string newSessionId;
                    _executionContext.StoredProcessContext.Execute(out newSessionId);

                    // A non-empty session id means the program created a session. That session is
                    // unlocked with its own timeout and marked to stay connected, so Dispose
                    // closes only the stored-process context and keeps the session.
                    if (!string.IsNullOrEmpty(newSessionId))
                    {
                        // SAI-175
                        // Get the session timeout duration from the session
                        string[] sn = { "_SESSION_TIMEOUT" };
                        string[] sv = null;
                        Array sn2 = sn;
                        Array sv2;
                        _executionContext.StoredProcessContext.GetOutputParameters(ref sn2, out sv2);
                        sv = (string[])sv2;
                        int timeout;
                        // The timeout is read as whole seconds, so "300" gives 5 minutes. An
                        // empty, missing or non-numeric value makes TryParse fail, and the default
                        // of 15 minutes is used.
                        TimeSpan tstimeout = (int.TryParse(sv[0], out timeout) ? new TimeSpan(0, 0, timeout) : new TimeSpan(0, 15, 0)); // if conversion fails, set 15mins
                        SessionManager.UnlockSession(sessionToUnlock, tstimeout, _executionContext);
                        // The flag is cleared right after each unlock, so the finally block does
                        // not unlock the session a second time.
                        lockedSession = false;

                        _executionContext.SessionGenerated = true;
                        _executionContext.SessionId = newSessionId;
                        _executionContext.KeepConnectedAfterExecute = true;
                    }
                    else
                    {
                        SessionManager.UnlockSession(sessionToUnlock);
                        lockedSession = false;
                        _executionContext.SessionGenerated = false;                        
                    }
           }
                if (_executionContext.StoredProcess.ServerType == StoredProcess.ServerTypes.Workspace)
                {
                    ls = _executionContext.Workspace.LanguageService;
                    // Only one of sps and sps1_1 ends up non-null. The 1.1 interface receives the
                    // prompts as a name/value array, and the older interface is used only when the
                    // cast fails.
                    sps1_1 = ls.StoredProcessService as StoredProcessService_1_1;
                    if (sps1_1 == null)
                        sps = ls.StoredProcessService;

                    // The prompt array has one row per prompt, with the name in column 0 and the
                    // quoted value in column 1. Three prompts give a 3 x 2 array.
                    System.Array prompts = Array.CreateInstance(typeof(string), _executionContext.Prompts.Count, 2);
                    int i = 0;
                    StringBuilder sb = new StringBuilder();
                    foreach (string key in _executionContext.Prompts.Keys)
                    {
                        //prompts are pairs of strings with the form "key", "value"
                        prompts.SetValue(key, i, 0);
                        prompts.SetValue(QuoteWksValue(_executionContext.Prompts[key]), i, 1);
                        // The older interface takes the same pairs as one string: "key=value key2=value2".
                        sb.Append(i > 0 ? " " : "").Append(key).Append('=').Append(prompts.GetValue(i, 1));
                        i++;
                    }

                    // The repository is the source directory with a "file:" prefix. The program
                    // itself is named separately by SourceCodeFileName in each execute call.
                    if (sps1_1 != null)
                        sps1_1.Repository = "file:" + _executionContext.StoredProcess.SourceCodeDirectory.DirectoryName;
                    else
                        sps.Repository = "file:" + _executionContext.StoredProcess.SourceCodeDirectory.DirectoryName;

                    _executionStatus = ExecutionStatusOptions.Running;

                    if (_executionContext.ResultType == ResultType.TransientPackage)
                    {
                        if (sps1_1 != null)
                            sps1_1.ExecuteNameValueWithResults(_executionContext.StoredProcess.SourceCodeFileName, ref prompts, out _resultPackage);
                        else
                            sps.ExecuteWithResults(_executionContext.StoredProcess.SourceCodeFileName, sb.ToString(), out _resultPackage);
                    }
                    else if (_executionContext.ResultType == ResultType.ArchivePackage)
                    {
                        if (sps1_1 != null) {
                            // The archive path is set on the service before the execute call, so
                            // the run writes its package there. GetResultFromArchive later browses
                            // that same path.
                            sps1_1.ResultPackageArchivePath = _executionContext._archiveFullPath;
                            sps1_1.ExecuteNameValue(_executionContext.StoredProcess.SourceCodeFileName, ref prompts);
                        }
                        else {
                            sps.ResultPackageArchivePath = _executionContext._archiveFullPath;
                            sps.Execute(_executionContext.StoredProcess.SourceCodeFileName, sb.ToString());
                        }
                    }
                    else
                    {
                        if (_executionContext.ResultType == ResultType.Stream)
                        {
                            //This should never happen based on the logic in ExecutionContext.cs needs to set the
                            //result type of STREAM for a Stored Process server.
                            throw new COMException(Localize.Text("Internal Error: Invalid Result type for workspace"));
                        }
                        if (sps1_1 != null)
                            sps1_1.ExecuteNameValue(_executionContext.StoredProcess.SourceCodeFileName, ref prompts);
                        else
                            sps.Execute(_executionContext.StoredProcess.SourceCodeFileName, sb.ToString());
                    }
                }
                _executionStatus = ExecutionStatusOptions.Finished;
            }
            catch (ThreadAbortException ex)
            {
                Utils.Log.Error("Thread related execution exception while executing " + ExecutionContext.StoredProcess.QueryUsed, ex);
                _executionStatus = ExecutionStatusOptions.Error;
                m_error = ex;

                Thread.ResetAbort();                
                SessionManager.UnlockSession(sessionToUnlock);
                lockedSession = false;
            }
            catch (Exception ex)
            {
                Utils.Log.Error("Execution exception while executing " + ExecutionContext.StoredProcess.QueryUsed, ex);
                _executionStatus = ExecutionStatusOptions.Error;
                m_error = ex;
            }
            finally
            {
                // The event is raised before the session lock is released and before the COM
                // wrappers are released. Handlers therefore run while the session may still be
                // locked.
                if (ExecutionComplete != null)
                    ExecutionComplete(this, new ExecutionStatusEventArgs(_executionStatus));

                if (lockedSession)
                {
                    SessionManager.UnlockSession(sessionToUnlock);
                }

                // Each wrapper is released until its reference count reaches zero, on success and
                // on failure alike.
                if (ls != null)
                {
                    while (Marshal.ReleaseComObject(ls) > 0) ;
                }
                if (sps != null)
                {
                    while (Marshal.ReleaseComObject(sps) > 0) ;
                }
                if (sps1_1 != null)
                {
                    while (Marshal.ReleaseComObject(sps1_1) > 0);
                }

            }
        }


        /// <summary>
        /// For stored processes get a IO.GARRETRACacheReaderStream stream for the named reader stream (e.g. _WEBIN). If this a 
        /// workspace server session an exception is thrown.
        /// </summary>
        /// <param name="name">Name of reader stream</param>
        /// <returns>A GARRETRACacheReaderStream for the named reader stream</returns>
        public GARRETRACacheReaderStream SelectStreamReader(string name)
        {
            if (_executionContext.StoredProcess.ServerType == StoredProcess.ServerTypes.Workspace)
                throw new NotSupportedException(Localize.Text("Workspace servers do not support streams"));

            if (_streamReaders.Contains(name))
            {
                return (GARRETRACacheReaderStream)_streamReaders[name];
            }
            else
                throw new NotSupportedException(name + Localize.Text("not defined as a reader stream"));
        }

        /// <summary>
        /// For Stored processes get a IO.GARRETRACacheWriterStream stream for the named writer stream (e.g. _WEBOUT). If this
        /// is a workspace server session an exception is thrown.
        /// </summary>
        /// <param name="name">Name of writer stream</param>
        /// <returns>a GARRETRACacheWriterStream for the named writer stream</returns>
        public GARRETRACacheWriterStream SelectStreamWriter(string name)
        {
            if (_executionContext.StoredProcess.ServerType == StoredProcess.ServerTypes.Workspace)
                throw new NotSupportedException(Localize.Text("Workspace servers do not support streams"));

            if (_streamWriters.Contains(name))
            {
                return (GARRETRACacheWriterStream)_streamWriters[name];
            }
            else
                throw new NotSupportedException(name + Localize.Text("not defined as a writer stream"));
        }


        /// <summary>
        /// Abort an executing stored process
        /// </summary>
        public void Abort()
        {
            if (_executionContext.StoredProcess.ServerType == StoredProcess.ServerTypes.StoredProcess)
            {
                _executionContext.StoredProcessContext.Abort();
            }
            else if (_executionContext.StoredProcess.ServerType == StoredProcess.ServerTypes.Workspace)
            {
                _executionContext.Workspace.LanguageService.Cancel();
            }
            // The remote run is cancelled first, then the waiting thread is aborted. Execute
            // catches the abort, records Error, and releases the session.
            if (ExecutionThread != null)
            {
                ExecutionThread.Abort();
            }
        }

        /// <summary>
        /// Wait until the execution has completed
        /// </summary>
        /// <param name="timeout">Milliseconds to wait</param>
        /// <returns>The execution status</returns>
        public ExecutionStatusOptions WaitForCompletion(int timeout)
        {
            // With no thread assigned, or on the execution thread itself (in an ExecutionComplete
            // handler), the current status is returned immediately, for example NotStarted. A
            // timed wait that runs out returns the status at that moment, which may still be
            // Running.
            if (ExecutionThread != null && ExecutionThread != Thread.CurrentThread)
                ExecutionThread.Join(timeout);
            return _executionStatus;
        }

        /// <summary>
        /// Wait until the execution has completed
        /// </summary>
        /// <param name="timeout">Time to wait</param>
        /// <returns>Execution status</returns>
        public ExecutionStatusOptions WaitForCompletion(TimeSpan timeout)
        {
            if (ExecutionThread != null && ExecutionThread != Thread.CurrentThread)
                ExecutionThread.Join(timeout);
            return _executionStatus;
        }

        /// <summary>
        /// Wait until execution completes with no timeout
        /// </summary>
        /// <returns>Execution status</returns>
        public ExecutionStatusOptions WaitForCompletion()
        {
            if (ExecutionThread != null && ExecutionThread != Thread.CurrentThread)
                ExecutionThread.Join();
            return _executionStatus;
        }

        /// <summary>
        /// Check for completion of this execution status
        /// </summary>
        /// <exception cref="System.Exception">thrown if the execution has an errror</exception>
        private void CheckedWaitForCompletion()
        {
            // This blocks with no timeout. A Finished status returns normally, an Error status
            // rethrows the stored exception, and any other status throws NotSupportedException.
            if (WaitForCompletion() == ExecutionStatusOptions.Finished)
            {
                return;
            }
            else if (WaitForCompletion() == ExecutionStatusOptions.Error)
            {
                if (m_error != null)
                    throw m_error;
                else
                    throw new NotSupportedException(Localize.Text("Unknown exception: SP executed with an unreported error"));
            }
            else
            {
                throw new NotSupportedException(Localize.Text("Unknown exception: SP execution thread ended in an unknown state"));
            }
        }

        /// <summary>
        /// Get the return code for StoredProcess servers - this is NOT available for workspace servers
        /// and will return zero (e.g. good) for workspace servers.
        /// </summary>
        public int GARRETRAConditionCode
        {
            // This blocks until the run completes. Workspace servers always report 0.
            get
            {
                CheckedWaitForCompletion();
                int rc = 0;
                if (_executionContext.StoredProcess.ServerType == StoredProcess.ServerTypes.StoredProcess)
                {
                    rc = ((IStoredProcessContext)_executionContext.StoredProcessContext).GARRETRAConditionCode;
                }
                return rc;
            }
        }


        /// <summary>
        /// All names are fetched in a single call, in definition order, so opmv[i] belongs to the
        /// i-th definition. Date, Time and TimeStamp all map to DateTime, and each wrapper is given
        /// the raw macro string. An unlisted type is logged and raises NotSupportedException.
        /// </summary>
        private void ProcessOutputParms()
        {
            if (_outputParmsProcessed)
                return;
            string[] outputParms = new string[_executionContext.StoredProcess.OutputParameters.Count];
            // get the output parameter values from the macro
            for (int i = 0; i < _executionContext.StoredProcess.OutputParameters.Count; i++)
            {
                OutputParameterDefinition opd = _executionContext.StoredProcess.OutputParameters.Values[i];
                outputParms[i] = opd.Name;
            }
            String[] opmv;
            GetNamedMacroValues(outputParms, out opmv);

            //for the list of definitions we have.
            for (int i = 0; i < _executionContext.StoredProcess.OutputParameters.Count; i++)
            {
                OutputParameterDefinition opd = _executionContext.StoredProcess.OutputParameters.Values[i];
                switch (opd.Type)
                {
                    case OutputParameterType.Date:
                        {
                            OutputParameter<DateTime> op = new OutputParameter<DateTime>();
                            op.Description = opd.Description;
                            op.Label = opd.Label;
                            op.Name = opd.Name;
                            op.Type = opd.Type;
                            op.Value = opmv[i];
                            _outputParms.Add(opd.Name, op);
                            break;
                        }
                    case OutputParameterType.Double:
                        {
                            OutputParameter<Double> op = new OutputParameter<Double>();
                            op.Description = opd.Description;
                            op.Label = opd.Label;
                            op.Name = opd.Name;
                            op.Type = opd.Type;
                            op.Value = opmv[i];
                            _outputParms.Add(opd.Name, op);
                            break;
                        }
                    case OutputParameterType.Integer:
                        {
                            OutputParameter<int> op = new OutputParameter<int>();
                            op.Description = opd.Description;
                            op.Label = opd.Label;
                            op.Name = opd.Name;
                            op.Type = opd.Type;
                            op.Value = opmv[i];
                            _outputParms.Add(opd.Name, op);
                            break;
                        }
                    case OutputParameterType.String:
                        {
                            OutputParameter<string> op = new OutputParameter<string>();
                            op.Description = opd.Description;
                            op.Label = opd.Label;
                            op.Name = opd.Name;
                            op.Type = opd.Type;
                            op.Value = opmv[i];
                            _outputParms.Add(opd.Name, op);
                            break;
                        }
                    case OutputParameterType.Time:
                        {
                            OutputParameter<DateTime> op = new OutputParameter<DateTime>();
                            op.Description = opd.Description;
                            op.Label = opd.Label;
                            op.Name = opd.Name;
                            op.Type = opd.Type;
                            op.Value = opmv[i];
                            _outputParms.Add(opd.Name, op);
                            break;
                        }
                    case OutputParameterType.TimeStamp:
                        {
                            OutputParameter<DateTime> op = new OutputParameter<DateTime>();
                            op.Description = opd.Description;
                            op.Label = opd.Label;
                            op.Name = opd.Name;
                            op.Type = opd.Type;
                            op.Value = opmv[i];
                            _outputParms.Add(opd.Name, op);
                            break;
                        }
                    default:
                        Utils.Log.WarnFormat("Output parameter {0} in SP {1} has an unprocessed type of {2}.", opd.Name, this._executionContext.StoredProcess.Name, opd.Type.ToString());
                        throw new NotSupportedException();
                }
                _outputParmsProcessed = true;
            }
        }

        /// <summary>
        /// Get the parameters defined in the MD.
        /// This method automatically extracts the output parameters from the stored process results
        /// and converts them to the correct type.
        /// </summary>
        /// <param name="name">Name of parameter to get. This is the name defined in the MD for the stored process.</param>
        /// <returns>IOutputparameter of the correct type.</returns>
        public IOutputParameter GetOutputParameter(string name)
        {
            ProcessOutputParms();
            // The lookup is case-insensitive either way. An undefined name returns null rather
            // than throwing.
            string n = name.ToUpper(Utils.InvariantCulture);
            if (_outputParms.ContainsKey(n))
            {
                return _outputParms[n];
            }
            else
                return null;
        }

        /// <summary>
        /// List of output parameters defined in the MD and returned by the stored process
        /// </summary>
        public ReadOnlyKeyedList<string, IOutputParameter> OutputParameters
        {
            get
            {
                ProcessOutputParms();
                return _outputParms.AsReadOnlyKeyedList;
            }
        }

        /// <summary>
        /// Return the named macro variable values from this stored process
        /// </summary>
        /// <param name="names">Names of macro variables</param>
        /// <param name="values">Values of macro variables associated with the named variables</param>
        public void GetNamedMacroValues(string[] names, out string[] values)
        {
            // This waits for completion first. The values array has one entry per name, in the
            // same order. On a workspace server, a name with no macro variable yields an empty
            // string.
            CheckedWaitForCompletion();
            values = null;
            if (_executionContext.StoredProcess.ServerType == StoredProcess.ServerTypes.StoredProcess)
            {
                Array nameArray = names;
                Array valueArray;
                _executionContext.StoredProcessContext.GetOutputParameters(ref nameArray, out valueArray);
                values = (string[])valueArray;
            }
            else if (_executionContext.StoredProcess.ServerType == StoredProcess.ServerTypes.Workspace)
            {
                GetWksMacroValues();
                values = new string[names.Length];
                for(int i = 0; i < names.Length; i++)
                {
                    // Names are upper-cased to match the keys stored by GetWksMacroValues.
                    string n = names[i].ToUpper(Utils.InvariantCulture);
                    if (_wksMacroValues.ContainsKey(n))
                        values[i] = _wksMacroValues[n];
                    else
                        values[i] = "";
                }
            }
        }

        /// <summary>
        /// Workspace macro variables are read through the IOM OLE DB provider for this workspace.
        /// The result is cached, so the query runs at most once per execution. If the connection or
        /// query throws before the dictionary is created, it stays null and the next call tries
        /// again. A long value arrives as several rows with the same name and a rising offset, and
        /// those pieces are joined into one string.
        /// </summary>
        private void GetWksMacroValues()
        {
            if (_wksMacroValues != null)
                return;

            string oledbConnString = "Provider=garretra.IOMProvider;GARRETRA Workspace ID=" + _executionContext.Workspace.UniqueIdentifier;

            OleDbCommand cmd = new OleDbCommand("select name, value, offset from sashelp.vmacro where scope='GLOBAL' or scope='AUTOMATIC' order by scope desc, name, offset");

            using (OleDbConnection con = new OleDbConnection(oledbConnString))
            {
                cmd.Connection = con;
                con.Open();
                OleDbDataReader dr = cmd.ExecuteReader(CommandBehavior.KeyInfo);
                // The dictionary is created only after the query succeeds, so a failed Open or
                // ExecuteReader leaves the cache unset.
                _wksMacroValues = new Dictionary<string, string>();
                int nameIndex = dr.GetOrdinal("name");
                int valueIndex = dr.GetOrdinal("value");
                int offsetIndex = dr.GetOrdinal("offset");
                DataTable dt = dr.GetSchemaTable();
                int sizeIndex = dt.Columns["ColumnSize"].Ordinal;
                // The schema table has one row per result column, in ordinal order, so the value
                // column's ordinal also selects its schema row. The ColumnSize read from that row
                // is the piece width used to place each segment of a multi-row value.
                int macroLength = (int) dt.Rows[valueIndex].ItemArray.GetValue(sizeIndex);
                //NOTE: These macro variables will *not* be returned in this order
                while (dr.Read())
                {
                    string name = dr.GetString(nameIndex).ToUpper(Utils.InvariantCulture);
                    string value = dr.GetString(valueIndex);
                    double offset = dr.GetDouble(offsetIndex);

                    if (_wksMacroValues.ContainsKey(name))
                    {
                        //Its a multi value macro, so update the correct location
                        if (offset == 0.0)
                        {
                            //Should never happen
                            _wksMacroValues[name] = value;
                        }
                        else
                        {
                            //offset is always 0 for scalar macro variables. 
                            string currentValue = _wksMacroValues[name];

                            //For multi-valued macro variables the macro value returned is the calculated length
                            //where value=4 (which is passed in above) and offset=16033
                            //You would expect that subsequent values would be in a calculated location based on the length
                            //of the macro, which in this case is 32767
                            //Therefore subsequent values would be if the correct format/padding was being applied.

                            if (string.IsNullOrEmpty(value))
                            {
                                // An empty segment becomes macroLength spaces, so the segments
                                // after it keep their positions.
                                value = value.PadRight(macroLength); 
                            }
                            // A piece shorter than the width is padded out to the next multiple of
                            // macroLength, so the next segment starts on a boundary. For example,
                            // with macroLength 200 and 350 characters held so far, extendPadding
                            // is (350 / 200 + 1) * 200 = 400. Fifty spaces are added before the
                            // new segment.
                            if (currentValue.Length % macroLength != 0)
                            {
                                int extendPadding = ((currentValue.Length / macroLength) + 1) * macroLength;
                                currentValue = currentValue.PadRight(extendPadding);
                            }
                            _wksMacroValues[name] = currentValue + value;
                        }
                    }
                    else
                    {
                        _wksMacroValues.Add(name, value);
                    }
                }
            }
        }

        /// <summary>
        /// Get the session ID associated with this execution
        /// </summary>
        public string SessionId
        {
            get
            {
                return _executionContext.SessionId;
            }
        }


        /// <summary>
        /// Get the ExecutionContext used by this stored process. Use with caution.
        /// </summary>
        public ExecutionContext ExecutionContext
        {
            get
            {
                return _executionContext;
            }
        }

        /// <summary>
        /// Get the GARRETRA log for this stored process. This method may return garbage
        /// or generate a GARRETRA error message if the execution is incomplete. Note that this
        /// method always waits until the execution is complete.
        /// </summary>
        /// <param name="maxlines">The maximum number of lines to return.</param>
        /// <param name="format">Format to present the GARRETRA log in.</param>
        /// <returns>The GARRETRA log</returns>
        public string[] GetGARRETRALog(int maxlines, GARRETRALogFormatOptions format)
        {
            // This always blocks until the run completes before reading the log.
            CheckedWaitForCompletion();
            //Pick which log to return.

            string[] theLog = null;
            switch (format)
            {
                case GARRETRALogFormatOptions.HTML:
                    theLog = GetHTMLLog(maxlines);
                    break;
                case GARRETRALogFormatOptions.PlainText:
                    theLog = GetPlainTextLog(maxlines);
                    break;
                case GARRETRALogFormatOptions.GARRETRAColumnTagged:
                    theLog = GetGARRETRAColumnTaggedLog(maxlines);
                    break;
                default:
                    throw new NotSupportedException (Localize.Text("Invalid format option", format.ToString()));
            }
            return theLog;
        }


        /// <summary>
        /// The three output arrays run in parallel, and index i describes one log line: its
        /// carriage control, its line type and its text. maxlines caps how many lines are fetched.
        /// </summary>
        private void GrabRawLogLines(int maxlines, out StoredProcessContextCarriageControl[] cc, out StoredProcessContextLineType[] type, out String[] text)
        {
            System.Array cca = null;
            System.Array ta = null;
            System.Array tx = null;
            LanguageService ls = null;

            if (_executionContext.StoredProcess.ServerType == StoredProcess.ServerTypes.StoredProcess)
            {
                _executionContext.StoredProcessContext.GetGarretraLog(maxlines, out cca, out ta, out tx);
            }
            else if (_executionContext.StoredProcess.ServerType == StoredProcess.ServerTypes.Workspace)
            {
                try
                {
                    ls = _executionContext.Workspace.LanguageService;
                    ls.FlushLogLines(maxlines, out cca, out ta, out tx);
                }
                finally
                {
                    if (ls != null)
                    {
                        while (Marshal.ReleaseComObject(ls) > 0) ;
                    }
                }
            }
            cc = (StoredProcessContextCarriageControl[])cca;
            type = (StoredProcessContextLineType[])ta;
            text = (String[])tx;
        }

        private String[] GetHTMLLog(int maxlines)
        {

            StoredProcessContextCarriageControl[] cc;
            StoredProcessContextLineType[] type;
            string[] text;

            GrabRawLogLines(maxlines, out cc, out type, out text);

            // Two extra slots hold the opening and closing wrapper, so log line i lands in l[i +
            // 1]. Three log lines give a five-element array.
            string[] l = new string[text.Length + 2];
            if (l.Length > 0)
            {
                l[0] = "<body bgcolor=white><font color=black><pre>";
            }
            for (int i = 0; i < text.Length; i++)
            {
                //Scrub the text for HTML
                string t = text[i].Replace("&", "&amp;");
                t = t.Replace("<", "&lt;");
                t = t.Replace(">", "&gt;");

                string ls = "";
                if (cc[i] == StoredProcessContextCarriageControl.SPCCC_POST_EJECT)
                {
                    ls = ls + "<hr/>";
                }
                String lineTerminator;
                // Single spacing adds a blank line after the text, double spacing adds two, and
                // overprint ends with a bare CR.
                switch (cc[i])
                {
                    case StoredProcessContextCarriageControl.SPCCC_INTERNAL:
                        lineTerminator = "\n";
                        break;
                    case StoredProcessContextCarriageControl.SPCCC_POST_EJECT:
                        lineTerminator = "\n";
                        break;
                    case StoredProcessContextCarriageControl.SPCCC_POST_OVERPRINT:
                        lineTerminator = "\r";
                        break;
                    case StoredProcessContextCarriageControl.SPCCC_POST_SINGLE:
                        lineTerminator = "\n\n";
                        break;
                    case StoredProcessContextCarriageControl.SPCCC_POST_DOUBLE:
                        lineTerminator = "\n\n\n";
                        break;
                    default:
                        lineTerminator = "\n";
                        break;
                }

                switch (type[i])
                {
                    case StoredProcessContextLineType.SPCT_LTNONE:
                        ls += "<font color=teal><i>" + t + "</i></font>" + lineTerminator;
                        break;
                    case StoredProcessContextLineType.SPCT_LTOTHER:
                        ls += "<strong><font color=red>" + t + "</font></strong>" + lineTerminator;
                        break;
                    case StoredProcessContextLineType.SPCT_LTWARNING:
                        ls += "<small><font color=navy>" + t + "</small></font>" + lineTerminator;
                        break;
                    case StoredProcessContextLineType.SPCT_LTMLOGIC:
                        ls += "<font color=gray><i>" + t + "</i></font>" + lineTerminator;
                        break;
                    case StoredProcessContextLineType.SPCT_LTMPRINTNEST:
                        ls += "<font color=gray>" + t + "</font>" + lineTerminator;
                        break;
                    case StoredProcessContextLineType.SPCT_LTSOURCE:
                        ls += t + lineTerminator;
                        break;
                    case StoredProcessContextLineType.SPCT_LTUSER:
                        ls += "<font color=blue>" + t + "</font>" + lineTerminator;
                        break;
                    case StoredProcessContextLineType.SPCT_LTJOBMSG:
                        ls += t + lineTerminator;
                        break;
                    case StoredProcessContextLineType.SPCT_LTNOTE_BANNER:
                        ls += "<big>" + t + "</big>" + lineTerminator;
                        break;
                    case StoredProcessContextLineType.SPCT_LTCMPLXWARN:
                        ls += "<em><font color=green>" + t + "</font></em>" + lineTerminator;
                        break;
                    default:
                        ls += t + lineTerminator;
                        break;
                }
                l[i + 1] = ls;
            }
            l[l.Length - 1] = "</pre></font></body>";
            return l;
        }



        /// <summary>
        /// Line endings use Environment.NewLine, whereas the HTML and column-tagged forms use "\n".
        /// A page eject ends its line with a form feed.
        /// </summary>
        private String[] GetPlainTextLog(int maxlines)
        {

            StoredProcessContextCarriageControl[] cc;
            StoredProcessContextLineType[] type;
            string[] text;

            GrabRawLogLines(maxlines, out cc, out type, out text);

            string[] l = new string[text.Length];


            for (int i = 0; i < text.Length; i++)
            {
                switch (cc[i])
                {
                    case StoredProcessContextCarriageControl.SPCCC_INTERNAL:
                        l[i] = text[i] + System.Environment.NewLine;
                        break;
                    case StoredProcessContextCarriageControl.SPCCC_POST_EJECT:
                        l[i] = text[i] + "\x000C";
                        break;
                    case StoredProcessContextCarriageControl.SPCCC_POST_OVERPRINT:
                        l[i] = text[i] + "\r";
                        break;
                    case StoredProcessContextCarriageControl.SPCCC_POST_SINGLE:
                        l[i] = text[i] + System.Environment.NewLine + System.Environment.NewLine;
                        break;
                    case StoredProcessContextCarriageControl.SPCCC_POST_DOUBLE:
                        l[i] = text[i] + System.Environment.NewLine + System.Environment.NewLine + System.Environment.NewLine;
                        break;
                    default:
                        l[i] = text[i] + System.Environment.NewLine;
                        break;

                }
            }
            return l;
        }

        /// <summary>
        /// Each line is a one-letter type tag, then one carriage-control character, then the text
        /// and "\n". A warning line with single spacing becomes "f0" followed by the text. Unknown
        /// values become "?" in either position.
        /// </summary>
        private String[] GetGARRETRAColumnTaggedLog(int maxlines)
        {

            StoredProcessContextCarriageControl[] cc;
            StoredProcessContextLineType[] type;
            string[] text;

            GrabRawLogLines(maxlines, out cc, out type, out text);

            string[] l = new string[text.Length];


            for (int i = 0; i < text.Length; i++)
            {
                switch (type[i])
                {
                    case StoredProcessContextLineType.SPCT_LTNONE:
                        l[i] = "b";
                        break;
                    case StoredProcessContextLineType.SPCT_LTOTHER:
                        l[i] = "e";
                        break;
                    case StoredProcessContextLineType.SPCT_LTWARNING:
                        l[i] = "f";
                        break;
                    case StoredProcessContextLineType.SPCT_LTMLOGIC:
                        l[i] = "h";
                        break;
                    case StoredProcessContextLineType.SPCT_LTMPRINTNEST:
                        l[i] = "m";
                        break;
                    case StoredProcessContextLineType.SPCT_LTSOURCE:
                        l[i] = "d";
                        break;
                    case StoredProcessContextLineType.SPCT_LTUSER:
                        l[i] = "n";
                        break;
                    case StoredProcessContextLineType.SPCT_LTJOBMSG:
                        l[i] = "s";
                        break;
                    case StoredProcessContextLineType.SPCT_LTNOTE_BANNER:
                        l[i] = "t";
                        break;
                    case StoredProcessContextLineType.SPCT_LTCMPLXWARN:
                        l[i] = "w";
                        break;
                    default:
                        l[i] = "?";
                        break;
                }
                switch (cc[i])
                {

                    case StoredProcessContextCarriageControl.SPCCC_INTERNAL:
                        l[i] = l[i] + " ";
                        break;
                    case StoredProcessContextCarriageControl.SPCCC_POST_EJECT:
                        l[i] = l[i] + "1";
                        break;
                    case StoredProcessContextCarriageControl.SPCCC_POST_OVERPRINT:
                        l[i] = l[i] + "+";
                        break;
                    case StoredProcessContextCarriageControl.SPCCC_POST_SINGLE:
                        l[i] = l[i] + "0";
                        break;
                    case StoredProcessContextCarriageControl.SPCCC_POST_DOUBLE:
                        l[i] = l[i] + "-";
                        break;
                    default:
                        l[i] = l[i] + "?";
                        break;
                }
                l[i] = l[i] + text[i] + "\n";
            }
            return l;
        }
    }
}
