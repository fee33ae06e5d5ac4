/*
 * Prepares and holds the state for one stored process run. Construction turns the stored process's
 * prompt values into an uppercase-keyed macro dictionary, and SetHints then fills in reserved
 * underscore-prefixed entries (_RESULT, _PROGRAM, _CLIENT and others) and fixes the ResultType.
 * The server connection, the STP context and the workspace are created lazily by their property
 * getters, in that order. Connect2Server opens the connection or server, SetSTPContext builds a
 * context from the prompts, and SetWorkspaceContext takes the workspace from that context.
 * Disposal closes the STP context and then disposes the connection, with every failure swallowed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using GARRETRA.BI.AuthenticationService.ConnectionFactory;
using GARRETRA.BI.AuthenticationService.SecureStringExtention;
using GARRETRA.BI.StoredProcessService.SupportClasses;
using GARRETRA.BI.Metadata;
using GARRETRA.BI.Metadata.PublicTypes;
using com.garretra.prompts;
using com.garretra.prompts.definitions;
using com.garretra.prompts.groups;
using ResultType = GARRETRA.BI.StoredProcessService.Exec.ResultType;

#pragma warning disable 1591

namespace GARRETRA.BI.StoredProcessService.Exec
{
    /// <summary>
    /// An ExecutionContext holds onto information about a particular stored process execution:
    /// the stored process metadata definition, what user context was supplied, and a tracking
    /// session id (if used).
    /// </summary>
    public class ExecutionContext : IDisposable
    {
        /// <summary>
        /// Set once by CommonConstruct. Almost every method reads settings, prompts and server type
        /// from it.
        /// </summary>
        StoredProcess _storedProcess;
        Connection    _connection;
        Workspace     _wks;
        /// <summary>
        /// Either created by Connect2Server or copied from an existing session's context by
        /// CreateExecutionContext. In the copied case this context opens no connection of its own
        /// for it.
        /// </summary>
        GARRETRAStoredProcess.StoredProcessServer _stp;
        GARRETRAStoredProcess.StoredProcessContext _stpContext;
        bool _sessionGenerated;
        string _sessionId = "";
        ResultType _resultType = ResultType.Status;
        /// <summary>
        /// Cached macro dictionary. SetHints edits this same instance in place, so later reads of
        /// Prompts see the added hints.
        /// </summary>
        Dictionary<string, string> _prompts;
        /// <summary>
        /// These are filled by SetHints, depending on the result type chosen.
        /// </summary>
        internal string _archiveFullPath, _collectionURL, _httpProxyURL, _httpUser;
        internal SecureString _httpPassword;
        internal string _prCollectionPath;
        internal bool _publishToPR;
        /// <summary>
        /// Guards _connected so concurrent getters connect at most once.
        /// </summary>
        private readonly object _connectLock = new object();
        private bool _connected = false;
        private bool _keepConnectedAfterExecute;

        private ExecutionContext(StoredProcess storedProcess, string sessionId)
        {
            CommonConstruct(storedProcess, sessionId);
        }

        private void CommonConstruct(StoredProcess storedProcess, string sessionId)
        {
            // StoredProcess must be assigned before SetHints runs, because evaluating this.Prompts
            // reads StoredProcess.PromptValues. As a result, prompt validation errors surface at
            // construction time.
            StoredProcess = storedProcess;

            SessionId = sessionId;

            SetHints(this.Prompts);
        }

        static internal ExecutionContext CreateExecutionContext(StoredProcess storedProcess, string sessionId)
        {
            // Normal path, no bridging an existing stored process session...
            if (String.IsNullOrEmpty(sessionId))
            {
                // A null or empty session id builds a context that will open its own connection
                // when first needed.
                return new ExecutionContext(storedProcess, sessionId);
            }

            // Rebind an existing stored process session to an execution context...
            ExecutionContext outContext = new ExecutionContext(storedProcess, sessionId);
            // Looks up the context registered for the session, and the new context reuses its
            // server object. Because _stp is then non-null, Connect2Server skips creating a
            // connection for stored process servers.
            ExecutionContext inContext = SessionManager.ServerFromSessionId(sessionId);
            outContext._stp = inContext._stp;

            return outContext;
        }

        private void Connect2Server()
        {
            // Callers test _connection or _stp without the lock, so the _connected check inside
            // the lock is what actually prevents a second connection.
            lock (_connectLock)
            {
                // Only connect once...
                if (_connected)
                    return;

                if (StoredProcess.ServerType == StoredProcess.ServerTypes.Workspace)
                {
                    // Stored process "server" of type Workspace...
                    _connection = ConnectionService.CreateObjectByUserContext(null, StoredProcess.LogicalServer.Name, StoredProcess.UserContext);
                    // The connection's interface object is itself the workspace in this mode, so
                    // no STP context is involved.
                    _wks = (Workspace)_connection.Interface;
                }
                else if (StoredProcess.ServerType == StoredProcess.ServerTypes.StoredProcess)
                {
                    // Stored process "server" of type StoredProcess... A context rebound to a
                    // session already holds that session's server and opens no connection.
                    if (_stp == null)
                    {
                        _connection = ConnectionService.CreateObjectByUserContext(null, StoredProcess.LogicalServer.Name, StoredProcess.UserContext);
                        _stp = (GARRETRAStoredProcess.StoredProcessServer)_connection.Interface;
                    }
                }
                else
                {
                    // _connected stays false when this throws, so each later getter call tries
                    // again and throws again.
                    throw new NotSupportedException(Localize.Text("Unknown server GUID {0} found.", StoredProcess.LogicalServer.UnderlyingLogicalServer.ClassIdentifier));
                }

                _connected = true;
            }
        }

        static private string GetHintValue(Dictionary<string, string> dict, string key, string defaultValue)
        {
            // A key that is present but mapped to null is treated like a missing key. For example,
            // {"_RESULT": null} with default "" returns "".
            if (dict.ContainsKey(key))
            {
                return (dict[key] == null) ? defaultValue : dict[key];
            }
            else
            {
                return defaultValue;
            }
        }

        static private string ConcatCollectionNames(System.Collections.ICollection collection)
        {
            // The initial capacity is a guess of 64 characters per item. The builder grows past it
            // if needed.
            StringBuilder buf = new StringBuilder(collection.Count * 64);
            string listSeparator = "";
            foreach (var collval in collection)
            {
                buf.Append(listSeparator);
                // The separator is switched on after the first item, so none is written before it.
                // With a "," list separator, A, B, C becomes "A,B,C".
                if (string.IsNullOrEmpty(listSeparator))
                    listSeparator = CultureInfo.CurrentUICulture.TextInfo.ListSeparator;
                buf.Append(collval.ToString());
            }
            return buf.ToString();
        }

        private Dictionary<string, string> GetMacroValuesFromPrompts()
        {
            // Validate prompt group definitions...
            PromptGroupInterface promptGroup = StoredProcess.PromptValues.getPromptGroup();
            // Validation runs first: duplicate definitions, then required prompts without values,
            // then duplicate macro names. Each raises InvalidOperationException listing the
            // offending names.
            System.Collections.IDictionary dupDefinitions = PromptUtil.getDuplicateDefintionsByName(promptGroup);
            if (dupDefinitions.Count > 0)
            {
                throw new InvalidOperationException(Localize.Text("The PromptValues object contains the following duplicate definitions", ConcatCollectionNames(dupDefinitions.Keys)));
            }

            // Validate prompt group values...
            PromptValuesInterface promptValues = StoredProcess.PromptValues;
            System.Collections.IList missingRequiredValues = PromptUtil.getRequiredPromptsWithoutValues(promptValues);
            if (missingRequiredValues.Count > 0)
            {
                throw new InvalidOperationException(Localize.Text("The following required prompt do not have values", ConcatCollectionNames(missingRequiredValues)));
            }
            System.Collections.IDictionary dupMacros = PromptUtil.getDuplicateMacrosByName(promptValues, StoredProcess.Locale);
            if (dupMacros.Count > 0)
            {
                throw new InvalidOperationException(Localize.Text("The PromptValues object contains the following duplicate macro names", ConcatCollectionNames(dupMacros.Keys)));
            }

            // Convert to dictionary for easier lookups and always uppercase name while we're at it...
            Dictionary<string, string> prompts = new Dictionary<string, string>();
            System.Collections.IDictionary macroDict = PromptUtil.getMacroVariableValues(StoredProcess.PromptValues, null, StoredProcess.Locale);
            foreach (string paramName in macroDict.Keys)
            {
                // Names are uppercased with the invariant culture, so macros such as "x" and "X"
                // collide here and throw even if the earlier checks passed them.
                string name = paramName.ToUpper(Utils.InvariantCulture);
                if (prompts.ContainsKey(name))
                {
                    throw new InvalidOperationException(Localize.Text("The PromptValues object contains the duplicate name", name));
                }
                        
                prompts.Add(name, (string)macroDict[paramName]);
            }

            return prompts;
        }

        public ResultType ResultType
        {
            get
            {
                return _resultType;
            }

            private set
            {
                _resultType = value;
            }
        }

        static private void SetHintValue(Dictionary<string, string> dict, string key, string value)
        {
            if (dict.ContainsKey(key))
            {
                // Overrides are logged at info level, but the value is left out of the log when
                // the key is _HTTP_PASSWORD.
                if (key.Equals("_HTTP_PASSWORD"))
                {
                    Utils.Log.InfoFormat("Overriding prompt {0}, with new value", key);
                }
                else
                {
                    Utils.Log.InfoFormat("Overriding prompt {0}, setting value to {1}", key, value);
                }
                // An existing key is replaced and a missing key is added. Either way the
                // dictionary ends with exactly one entry for the key.
                dict[key] = value;
            }
            else
            {
                dict.Add(key, value);
            }
        }

        //
        // It is very important to understand that the output of this method must always
        // produce valid GARRETRA code at runtime per the logical STP server context!        
        //
        private void SetHints(Dictionary<string, string> prompts)
        {
            // Default if not specified...
            ResultType = ResultType.Status;

            // Normalized by trimming and invariant uppercasing, so " stream " and "STREAM" match
            // alike.
            string hintResult = GetHintValue(prompts, "_RESULT", "").Trim().ToUpper(Utils.InvariantCulture);

            // If result request is "" then it's done by request - use the servers default...
            if (String.IsNullOrEmpty(hintResult))
            {
                if (StoredProcess.ResultSupportsPackages)
                {
                    // When packages are supported but the class identifier matches neither branch,
                    // no _RESULT is set. hintResult then stays "" and ResultType keeps its Status
                    // default.
                    if (StoredProcess.LogicalServer.UnderlyingLogicalServer.ClassIdentifier == "440196D4-90F0-11D0-9F41-00A024BB830C")
                    {
                        // Workspace pooled/dedicated/object spawner...
                        SetHintValue(prompts, "_RESULT", "PACKAGE_TO_REQUESTER");
                    }
                    else if (StoredProcess.LogicalServer.UnderlyingLogicalServer.ClassIdentifier == "15931E31-667F-11D5-8804-00C04F35AC8C")
                    {
                        // Stored process "server"...
                        SetHintValue(prompts, "_RESULT", "PACKAGE_TO_ARCHIVE");
                        // Paired with PACKAGE_TO_ARCHIVE, this is what makes the check at 691
                        // choose TransientPackage for a defaulted stored process server.
                        SetHintValue(prompts, "_ARCHIVE_PATH", "TEMPFILE");
                    }
                }
                else if (StoredProcess.ResultSupportsStreams)
                {
                    SetHintValue(prompts, "_RESULT", "STREAM");
                }
                else
                {
                    SetHintValue(prompts, "_RESULT", "STATUS");
                }

                // Re-reads the hint so that a defaulted value goes through the same processing as
                // one the caller supplied.
                hintResult = GetHintValue(prompts, "_RESULT", "").Trim().ToUpper(Utils.InvariantCulture);
            }

            // Process the _RESULT hint into our object model...
            if (hintResult.StartsWith("PACKAGE_TO_") && StoredProcess.ResultSupportsPackages)
            {
                string hintNewPackage = GetHintValue(prompts, "_CREATE_NEW_PACKAGE_INSTANCE", "").Trim().ToUpper(Utils.InvariantCulture);
                string packageName = "";
                if (hintNewPackage == "TRUE")
                {
                    // A GUID string without its dashes is 32 hexadecimal characters. It becomes
                    // the archive name or a collection subfolder below.
                    packageName = System.Guid.NewGuid().ToString().Replace("-", "");
                }

                if (hintResult == "PACKAGE_TO_ARCHIVE")
                {
                    this.ResultType = ResultType.ArchivePackage;

                    if (!String.IsNullOrEmpty(packageName))
                    {
                        SetHintValue(prompts, "_ARCHIVE_NAME", packageName);
                    }

                    // This comparison is exact, with no trim or uppercasing, unlike _RESULT. Only
                    // the literal "TEMPFILE" yields TransientPackage.
                    if (GetHintValue(prompts, "_ARCHIVE_PATH", "") == "TEMPFILE")
                    {
                        this.ResultType = ResultType.TransientPackage;
                    }
                    else
                    {
                        this.ResultType = ResultType.ArchivePackage;
                    }
                }
                else if (hintResult == "PACKAGE_TO_REQUESTER") // aka transient package...
                {
                    this.ResultType = ResultType.TransientPackage;
                }
                else if (hintResult == "PACKAGE_TO_WEBDAV")
                {
                    string hintPublishToPR = GetHintValue(prompts, "_PUBLISH_TO_PR", "").Trim().ToUpper(Utils.InvariantCulture);
                    if (hintPublishToPR == "TRUE")
                    {
                        this.ResultType = ResultType.WebDAVPR;
                        _publishToPR = true;

                        _prCollectionPath = ("some private pr path that .net can't get to " + "/") + _collectionURL;

                        throw new NotSupportedException(Localize.Text("WebDAVPR results are not supported"));
                    }
                    else
                    {
                        this.ResultType = ResultType.WebDAV;
                        // WebDAV results require _COLLECTION_URL. It must also be an absolute URI,
                        // because new Uri throws UriFormatException on relative or invalid text.
                        _collectionURL = GetHintValue(prompts, "_COLLECTION_URL", "");
                        if (String.IsNullOrEmpty(_collectionURL))
                        {
                            throw new NotSupportedException("WebDAV result requested, but no collection URL was defined.");
                        }

                        //
                        // Look through each WebDAV server to figure out what it's admin knows about it.
                        // If it appears there is an http_proxy_url, username or password involved then
                        // make sure each of those do show up _IF_ available as prompts...
                        //
                        // Don't overwrite prompts if they already have values...
                        Collection<WebDavServer> servers = WebDavServers.GetWebDavServers(StoredProcess.UserContext);
                        Uri collectionUri = new Uri(_collectionURL);
                        WebDavServer webDavServer = null;
                        // The first configured server whose scheme, host and port all match is
                        // used. The path plays no part in the match.
                        foreach (WebDavServer server in servers)
                        {
                            // Assumes scheme+host+port combo is the qualifier for a collection to match a server...
                            if ((server.ServerUri.Scheme == collectionUri.Scheme) &&
                                (server.ServerUri.Host == collectionUri.Host) &&
                                (server.ServerUri.Port == collectionUri.Port))
                            {
                                webDavServer = server;
                                break;
                            }
                        }

                        if (!String.IsNullOrEmpty(packageName))
                        {
                            if (_collectionURL.EndsWith("/"))
                            {
                                _collectionURL = _collectionURL + packageName;
                            }
                            else
                            {
                                _collectionURL = _collectionURL + "/" + packageName;
                            }
                        }
                        SetHintValue(prompts, "_COLLECTION_URL", _collectionURL);

                        _httpProxyURL = GetHintValue(prompts, "_HTTP_PROXY_URL", "");
                        _httpUser = GetHintValue(prompts, "_HTTP_USER", "");
                        // Prompt-supplied proxy, user and password take priority. The server's
                        // settings below only fill in values that are still empty.
                        _httpPassword = GetHintValue(prompts, "_HTTP_PASSWORD", "").ConvertToSecureString();

                        if (webDavServer != null)
                        {
                            if (String.IsNullOrEmpty(_httpProxyURL) &&
                                (webDavServer.ProxyUri != null))
                            {
                                _httpProxyURL = webDavServer.ProxyUri.AbsoluteUri;
                                SetHintValue(prompts, "_HTTP_PROXY_URL", _httpProxyURL);
                            }

                            // The domain lookup runs only when the server lists domains and no
                            // user was supplied in the prompts.
                            if ((webDavServer.Domains.Count > 0) &&
                                (String.IsNullOrEmpty(_httpUser)))
                            {
                                GARRETRA.BI.AuthenticationService.ClientUserContext.Login login = null;

                                // Domains are tried in order. A UserContextException moves on to
                                // the next domain, and the first GetLogin call that does not throw
                                // ends the loop.
                                for (int i = 0; i < webDavServer.Domains.Count; i++)
                                {
                                    try
                                    {
                                        login = StoredProcess.UserContext.GetLogin(webDavServer.Domains[i]);
                                    }
                                    catch (GARRETRA.BI.AuthenticationService.ClientUserContext.UserContextException)
                                    {
                                        continue;
                                    }

                                    break;
                                }

                                // A found login replaces both the user and the password. It writes
                                // them into the instance fields and into the prompt dictionary
                                // sent to the server.
                                if (login != null)
                                {
                                    _httpUser = login.UserID;
                                    SetHintValue(prompts, "_HTTP_USER", _httpUser);

                                    _httpPassword = login.SecurePassword;
                                    SetHintValue(prompts, "_HTTP_PASSWORD", _httpPassword.ConvertToString());
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Any other PACKAGE_TO_ value leaves the package kind to the server and is
                    // recorded as Other.
                    this.ResultType = ResultType.Other;
                }
            }
            else if (hintResult.StartsWith("PACKAGE_TO_") && !StoredProcess.ResultSupportsPackages)
            {
                throw new NotSupportedException(Localize.Text("Prompts have _RESULT set to 'PACKAGE_TO_...', but"));
            }
            else if (hintResult == "STATUS")
            {
                // A _RESULT value that matches none of these branches, such as "FOO", leaves
                // ResultType at the Status default set at the top.
                this.ResultType = ResultType.Status;
            }
            else if (hintResult.StartsWith("STREAM") && StoredProcess.ResultSupportsStreams)
            {
                this.ResultType = ResultType.Stream;
            }
            else if (hintResult.StartsWith("STREAM") && !StoredProcess.ResultSupportsStreams)
            {
                throw new NotSupportedException(Localize.Text("Prompts have _RESULT set to 'STREAM...', but"));
            }

            // Enforce restrictions...
            if (StoredProcess.LogicalServer.UnderlyingLogicalServer.ClassIdentifier == "440196D4-90F0-11D0-9F41-00A024BB830C")
            {
                // Workspace...
                if (this.ResultType == ResultType.Stream)
                {
                    throw new NotSupportedException("Workspace servers do not support streams");
                }
                else if ((this.ResultType == ResultType.TransientPackage &&
                          GetHintValue(prompts, "_RESULT", "").Trim().ToUpper(Utils.InvariantCulture) != "PACKAGE_TO_REQUESTER"))
                {
                    throw new NotSupportedException("Internal Error: Invalid Result type for workspace");
                }
            }
            else if (StoredProcess.LogicalServer.UnderlyingLogicalServer.ClassIdentifier == "15931E31-667F-11D5-8804-00C04F35AC8C")
            {
                // STP server...
                if (GetHintValue(prompts, "_RESULT", "").Trim().ToUpper(Utils.InvariantCulture) == "PACKAGE_TO_REQUESTER")
                {
                    throw new NotSupportedException("'PACKAGE_TO_REQUESTER' is an invalid _RESULT setting for an STP server");
                }
            }

            //
            // Capture the metafolder and path...
            //
            string hintMetaFolder = "";
            if (StoredProcess.ParentFolder != null)
            {
                hintMetaFolder = StoredProcess.ParentFolder.Fullpath;

                // Ensure a trailing delimiter...
                if ((!hintMetaFolder.EndsWith("/")) &&
                    (!hintMetaFolder.EndsWith("\\")))
                {
                    hintMetaFolder = hintMetaFolder + "/";
                }
            }

            //
            // Capture the person and user identity...
            //
            string hintMetaPerson = (GARRETRA.BI.Metadata.Foundation.GetFoundation(StoredProcess.UserContext)).MetaPerson;
            string hintMetaUser = "";
            if (StoredProcess.UserContext != null)
            {
                hintMetaUser = StoredProcess.UserContext.ResolvedIdentity;
            }

            // These reserved hints overwrite any values the caller supplied under the same names.
            SetHintValue(prompts, "_METAFOLDER", hintMetaFolder);
            SetHintValue(prompts, "_METAPERSON", hintMetaPerson);
            SetHintValue(prompts, "_METAUSER", hintMetaUser);

            SetHintValue(prompts, "_PROGRAM", hintMetaFolder + StoredProcess.Name);

            //
            // Information about the originator's name, CLR version, and OS name...
            //
            string hintClient = StoredProcess.ClientName;
            // A non-empty _CLIENTNAME prompt takes precedence over the stored process's client
            // name.
            if (GetHintValue(prompts, "_CLIENTNAME", "").Length > 0)
            {
                hintClient = GetHintValue(prompts, "_CLIENTNAME", "");
            }

            // No clientname available; use default name as provided when session object was created...
            if (String.IsNullOrEmpty(hintClient))
            {
                hintClient = StoredProcess.ClientName;
            }

            string netVersion = System.Environment.Version.ToString();
            string netVersionNote = " ";
            if (netVersion.Length > 0)
            {
                netVersionNote = "CLR " + netVersion;
            }

            string osName = System.Environment.OSVersion.ToString();
            string osNameNote = " ";
            if (osName.Length > 0)
            {
                osNameNote = osName;
            }

            // The result has the form "name; CLR <version>; <OS string>", with each part separated
            // by "; ".
            SetHintValue(prompts, "_CLIENT", hintClient + "; " + netVersionNote + "; " + osNameNote);

            // A transient package needs a full path only on stored process servers, where it is
            // archived under _ARCHIVE_PATH. On a workspace server it goes back to the requester.
            if (ResultType == ResultType.ArchivePackage ||
                (ResultType == ResultType.TransientPackage && StoredProcess.ServerType == StoredProcess.ServerTypes.StoredProcess)
            )
            {
                // Path and name are joined with no delimiter added, so _ARCHIVE_PATH must already
                // end with one for the result to be a separate file name.
                _archiveFullPath = GetHintValue(prompts, "_ARCHIVE_PATH", "") + GetHintValue(prompts, "_ARCHIVE_NAME", "");
            }

            //
            // Show prompts as they would have been...
            //
            if (Utils.Log.IsDebugEnabled)
            {
                Utils.Log.DebugFormat("Prompt Values before execution ");
                // Sorting by key makes the debug dump stable and easy to scan. The password value
                // is masked in this dump.
                SortedList<string, string> sortedPrompts = new SortedList<string, string>(prompts);
                foreach (string key in sortedPrompts.Keys)
                {
                    string shownValue = key.Equals("_HTTP_PASSWORD") ? "********" : sortedPrompts[key];
                    Utils.Log.DebugFormat("  {0} = {1}", key, shownValue);
                }
            }
        }

        private void SetSTPContext()
        {
            if (StoredProcess.ServerType != StoredProcess.ServerTypes.StoredProcess)
            {
                throw new NotSupportedException(Localize.Text("Unappropriate use of internal method SetSTPContext") + StoredProcess.ServerType.ToString());
            }

            // Dictionary Keys and Values enumerate in matching order, so keys[i] and values[i]
            // form a pair. The two arrays are passed to CreateContext as parallel arrays.
            string[] keys = new string[Prompts.Keys.Count];
            Prompts.Keys.CopyTo(keys, 0);
            string[] values = new string[Prompts.Values.Count];
            Prompts.Values.CopyTo(values, 0);
            Array k = keys, v = values;
            // Reading StoredProcessServer here may open the connection first. The session id is
            // forwarded so the context can join that session.
            _stpContext = (GARRETRAStoredProcess.StoredProcessContext)StoredProcessServer.CreateContext(StoredProcess.SourceCodeDirectory.DirectoryName, StoredProcess.SourceCodeFileName, ref k, ref v, SessionId);
        }

        //
        // For STP type servers must then connect the context's workspace object to our WorkSpace property...
        //
        private void SetWorkspaceContext()
        {
            // In workspace mode, Connect2Server already set _wks, so there is nothing to do.
            if (StoredProcess.ServerType == StoredProcess.ServerTypes.Workspace)
            {
                return;
            }

            if (StoredProcess.ServerType == StoredProcess.ServerTypes.StoredProcess)
            {
                // The StoredProcessContext getter builds the context on first use, and the
                // workspace is then taken from that context.
                if (StoredProcessContext == null)
                    SetSTPContext();
                _wks = (Workspace)_stpContext.Workspace;
                return;
            }

            throw new NotSupportedException(Localize.Text("Unknown server GUID {0} found.", StoredProcess.LogicalServer.UnderlyingLogicalServer.ClassIdentifier));
        }

        #region IDisposable Members

        ~ExecutionContext()
        {
            // The finalizer runs the same cleanup as Dispose, including the COM releases, so STP
            // contexts are closed even if Dispose is never called.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The context is closed before the connection is disposed, because the context was
            // created through the connection's server.
            CloseStoredProcessContext();

            if (_connection != null)
            {
                try                        
                {
                    // Exceptions from disposal are swallowed so the field is still cleared and
                    // later calls see no connection.
                    _connection.Dispose();
                }
                catch { }
                _connection = null;
            }
        }

        /// <summary>
        /// Release or close just the StoredProcess context while still
        /// holding onto the connection. As a last resort (and part of the
        /// common dispose method) we release all COM runtime references
        /// to STP context object and internal workspace reference - which
        /// both tracks still-running state and performs actual cleanup per
        /// the COM runtime model.
        /// 
        /// If not closed explicitly and not finalized either (by being an
        /// overdue leak which is still trackable by the COM runtime to do
        /// this for us) then the server will never know the STP execution
        /// has ended, baffling what to do with a still-running COM instance
        /// of what the runtime still somehow thinks very much is still
        /// in use and needed. This has the effect of essentially degrading
        /// the server instance from its pool over time instead of because
        /// of use...
        /// </summary>
        internal void CloseStoredProcessContext()
        {
            // Only stored process mode owns a context and a workspace taken from it. The workspace
            // in workspace mode is left alone here.
            if (StoredProcess.ServerType == StoredProcess.ServerTypes.StoredProcess)
            {
                if (_wks != null)
                {
                    try
                    {
                        // The workspace reference is released before the context that handed it
                        // out. Each step has its own try block, so a failure in one does not skip
                        // the rest.
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_wks);
                    }
                    catch { }
                    _wks = null;
                }
                if (_stpContext != null)
                {
                    try
                    {
                        _stpContext.Close();
                    }
                    catch { }
                    try
                    {
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_stpContext);
                    }
                    catch { }
                    // Clearing the fields makes repeat calls no-ops. It also lets the
                    // StoredProcessContext and Workspace getters build a fresh context later.
                    _stpContext = null;
                }
            }
        }
        #endregion

        internal Connection Connection
        {
            get
            {
                // Connects lazily. For a context rebound to an existing session in stored process
                // mode, Connect2Server opens nothing, and this getter then returns null.
                if (_connection == null)
                {
                    Connect2Server();
                }

                return _connection;
            }

            private set
            {
                _connection = value;
            }
        }

        internal Dictionary<string, string> Prompts
        {
            get
            {
                if (_prompts == null)
                {
                    // Built on first access. Because CommonConstruct reads this property, the
                    // cache is in fact always filled during construction.
                    Prompts = GetMacroValuesFromPrompts();
                }

                return _prompts;
            }

            private set
            {
                _prompts = value;
            }
        }

        public string SessionId
        {
            get
            {
                return _sessionId;
            }

            internal set
            {
                _sessionId = value;
            }
        }

        public StoredProcess StoredProcess
        {
            get
            {
                return _storedProcess;
            }

            private set
            {
                _storedProcess = value;
            }
        }

        internal GARRETRAStoredProcess.StoredProcessServer StoredProcessServer
        {
            get
            {
                // Lazily connects. For rebound contexts the value was already copied in by
                // CreateExecutionContext.
                if (_stp == null)
                {
                    Connect2Server();
                }

                return _stp;
            }

            private set
            {
                _stp = value;
            }
        }

        internal GARRETRAStoredProcess.StoredProcessContext StoredProcessContext
        {
            get
            {
                if (_stpContext == null)
                {
                    // SetSTPContext throws NotSupportedException outside stored process mode, so
                    // this getter is usable only in that mode.
                    SetSTPContext();
                }

                return _stpContext;
            }

            private set
            {
                _stpContext = value;
            }
        }

        [CLSCompliant(false)]
        public GARRETRA.Workspace Workspace
        {
            get
            {
                // Connects first, then in stored process mode takes the workspace from the STP
                // context. In workspace mode the connection alone sets it.
                if (_wks == null)
                {
                    Connect2Server();
                    SetWorkspaceContext();
                }

                return _wks;
            }

            private set
            {
                _wks = value;
            }
        }

        internal bool SessionGenerated
        {
            get
            {
                return _sessionGenerated;
            }
            set
            {
                _sessionGenerated = value;
            }
        }

        public bool KeepConnectedAfterExecute
        {
            get
            {
                return _keepConnectedAfterExecute;
            }
            set
            {
                _keepConnectedAfterExecute = value;
            }
        }
    }
}
