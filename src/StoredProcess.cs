using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Threading;
using GARRETRA.BI.Metadata.PublicTypes;
using GARRETRA.BI.Metadata.PrimaryTypes;
using GARRETRA.BI.Metadata;
using GARRETRA.BI.AuthenticationService.ClientUserContext;
using GARRETRA.BI.StoredProcessService.Design;
using GARRETRA.BI.StoredProcessService.Data;
using GARRETRA.BI.StoredProcessService.Exec;
using GARRETRA.BI.StoredProcessService.OutputParameters;
using com.garretra.prompts;
using com.garretra.prompts.definitions;
using GARRETRA.BI.Utilities;
using design = GARRETRA.BI.StoredProcessService.Design;
using ExecutionContext = GARRETRA.BI.StoredProcessService.Exec.ExecutionContext;
using LogicalServer = GARRETRA.BI.Metadata.PublicTypes.LogicalServer;

namespace GARRETRA.BI.StoredProcessService
{
	#region Public Class StoredProcess
	/// <summary>
	/// Describes an object that uses a Stored Process to communicate with the GARRETRA servers.
	/// </summary>
	public sealed class StoredProcess : IDisposable, IComparable
	{
		#region Constructors and Destructor

		private const string DefaultClientName = "StoredProcessService 9.2";
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="userContext">Represents an authenticated user login connection to the BI Platform.
		///	 *A UserContext object is required.</param>
		/// <param name="storedProcessPath">Metadata path to the stored process including the stored process name</param>
		public StoredProcess(UserContext userContext, string storedProcessPath)
		{
			// The design-time object owns the metadata lookup; everything below is built from its
			// collections, so this must run first.
			_base = new design.StoredProcess(userContext, storedProcessPath);
			foreach (String name in _base.DataSources.Keys)
			{
				// Each source is converted from its design form and immediately registered as a
				// writer stream under the same name.
				Data.DataSourceOrTarget ds = Data.DataSourceOrTarget.ConvertFromDesign((design.Data.DataSourceOrTarget)_base.DataSources[name]);
				_dataSources.Add(name, ds);
				// create a stream writer for each data source
				CreateStreamWriter((GenericSourceOrTarget)ds);
			}
			foreach (String name in _base.DataTargets.Keys)
			{
				// Targets go to reader streams under the same name and are locked the same way.
				Data.DataSourceOrTarget dt = Data.DataSourceOrTarget.ConvertFromDesign((design.Data.DataSourceOrTarget)_base.DataTargets[name]);
				_dataTargets.Add(name, dt);
				// Both IN and OUT targets need stream readers to retrieve the data
				CreateStreamReader((GenericSourceOrTarget)dt);
			}
			foreach (String name in _base.OutputParameters.Keys)
			{
				// Output parameters are copied by name; later changes to the design collection are
				// not seen here.
				_outputParms.Add(name, (OutputParameterDefinition)_base.OutputParameters[name]);
			}
		}
		/// <summary>
		/// Provide a friendly cleanup method in case this isn't used in a using() block
		/// </summary>
		public void Dispose()
		{
			// Only the design object is disposed; the stream tables and keyed lists are left as
			// they are.
			if (_base != null)
			{
				_base.Dispose();
			}
		}
		#endregion
		
		#region access to prompt values by prompt name

		/// <summary>
		/// Get the value of a prompt based on the prompt name
		/// </summary>
		/// <param name="name">
		/// The name of the prompt to be read.
		/// </param>
		/// <returns>
		/// The value of the prompt, or null if no prompt with that name is defined
		/// </returns>
		public object GetPromptValue(string name)
		{
			object result = null;
			PromptDefinitionInterface prompt =
				PromptUtil.findPromptDefinitionByName(this.PromptValues, name, true, true, true);
			if (prompt != null)
			{
				result = this.PromptValues.getPromptValue(prompt);
			}
			return result;
		}

		/// <summary>
		/// Set the value of a prompt based on the prompt name
		/// </summary>
		/// <param name="name">
		/// The name of the prompt to be set.
		/// </param>
		/// <param name="value">
		/// The new value of the prompt
		/// </param>
		public void SetPromptValue(string name, string value)
		{
			PromptDefinitionInterface prompt = 
				PromptUtil.findPromptDefinitionByName(this.PromptValues, name, true, true, true);
			// An unknown name is not an error here: a new prompt is added to the group, so a typo
			// silently creates an extra prompt.
			if (prompt == null)
			{
				// It isn't defined - create a text prompt since that is true for all
				// stored process prompt types
				TextDefinition text = new TextDefinition(name);
				this.PromptValues.getPromptGroup().addPromptDefinition(text);
				prompt = text;
			}
			// And set the value
			this.PromptValues.setPromptValue(prompt, value);
		}
		
		/// <summary>
		/// Set the value of a prompt based on the prompt name
		/// </summary>
		/// <param name="name">
		/// The name of the prompt to be set.
		/// </param>
		/// <param name="value">
		/// The new value of the prompt
		/// </param>
		public void SetPromptValue(string name, double value)
		{
			PromptDefinitionInterface prompt = 
				PromptUtil.findPromptDefinitionByName(this.PromptValues, name, true, true, true);
			// Unknown names get a new double prompt rather than a text prompt.
			if (prompt == null)
			{
				// It isn't defined - create a double prompt
				DoubleDefinition number = new DoubleDefinition(name);
				this.PromptValues.getPromptGroup().addPromptDefinition(number);
				prompt = number;
			}
			// And set the value
			this.PromptValues.setPromptValue(prompt, value);
		}
		
		/// <summary>
		/// Set the value of a prompt based on the prompt name
		/// </summary>
		/// <param name="name">
		/// The name of the prompt to be set.
		/// </param>
		/// <param name="value">
		/// The new value of the prompt
		/// </param>
		/// <returns>
		/// True if the value was set properly, false otherwise.
		/// </returns>
		public bool SetPromptValue(string name, object value)
		{
			// Unlike the typed overloads, this one never creates a prompt; an unknown name just
			// returns false.
			bool returnValue = false;
			PromptDefinitionInterface prompt = 
				PromptUtil.findPromptDefinitionByName(this.PromptValues, name, true, true, true);
			if (prompt != null)
			{
				// The value is interpreted in the current culture, so a string such as "1,5"
				// parses differently per locale.
				this.PromptValues.setPromptValue(prompt, value, System.Globalization.CultureInfo.CurrentCulture);
				returnValue = true;
			}
			return returnValue;
		}

		#region validating prompts

		/// <summary>
		/// Validate the value of the prompt with respect to the values of the other prompts
		/// and dynamic prompt logic.
		/// </summary>
		/// <exception cref="ApplicationException">
		/// If the value provided for any prompt is not valid or the code to determine the
		/// value or item list throws an exception.
		/// </exception>
		/// <exception cref="PromptRuleException">
		/// If any prompt throws an exception in this route
		/// </exception>
		public void ValidatePromptValues()
		{
			// If we have a UserContext object in the UserContext.ObjectKeeper - see if the
			// key is set to a data provider
			// If not - don't bother setting the data provider for testing
			if (this.UserContext.ObjectKeeper.ContainsKey("com.garretra.prompts.dataProviderKey"))
			{
				// Then set if it is a data provider
				DataProviderInterface dataProvider = (DataProviderInterface)this.UserContext.ObjectKeeper["com.garretra.prompts.dataProviderKey"];
				// create a dynamic prompt value context based on this information
				DynamicPromptValueContext validationContext = 
					new DynamicPromptValueContext(this.PromptValues,
					this.PromptValues.getPromptGroup(),
					null,
					dataProvider);
				// We have a validator so let's do the validation
				DynamicPromptValueValidator validator = new DynamicPromptValueValidator(validationContext, CultureInfo.CurrentCulture);
				// Do the actual validation and pass back any exceptions
				PromptUtil.validatePromptValues(this.PromptValues, validator);
			}
		}

		/// <summary>
		/// Validate the value of the prompt with respect to the values of the other prompts
		/// and dynamic prompt logic.
		/// </summary>
		/// <exception cref="ApplicationException">
		/// If the value provided for any prompt is not valid or the code to determine the
		/// value or item list throws an exception.
		/// </exception>
		/// <exception cref="PromptRuleException">
		/// If any prompt throws an exception in this route
		/// </exception>
		[CLSCompliant(false)]
		public void ValidatePromptValues(DataProviderInterface dataProvider)
		{
			// create a dynamic prompt value context based on this information
			DynamicPromptValueContext validationContext = 
				new DynamicPromptValueContext(this.PromptValues,
				this.PromptValues.getPromptGroup(),
				null,
				dataProvider);
			// We have a validator so let's do the validation
			DynamicPromptValueValidator validator = new DynamicPromptValueValidator(validationContext, CultureInfo.CurrentCulture);
			// Do the actual validation and pass back any exceptions
			PromptUtil.validatePromptValues(this.PromptValues, validator);
		}
		#endregion
		#endregion
		
		#region Source, target, and output parameters

		internal Dictionary<String, StreamInfo> ReaderStreams
		{
			get { return _readerStreams; }
		}

		public void CreateStreamReader(String streamName, bool multipass)
		{
			CreateStreamReader(streamName, multipass, null);
		}

		public void CreateStreamReader(String streamName)
		{
			CreateStreamReader(streamName, false, null);
		}

		private void CreateStreamReader(String streamName, bool multipass, StringDictionary headers)
		{
			// Empty names are rejected too, though the exception type names only null.
			if (String.IsNullOrEmpty(streamName))
			{
				throw new ArgumentNullException();
			}
			StreamInfo streamInfo;
			if (ReaderStreams.ContainsKey(streamName))
			{
				streamInfo = ReaderStreams[streamName];
			}
			else
			{
				streamInfo = new StreamInfo();
				ReaderStreams.Add(streamName, streamInfo);
			}
			// Multipass is always overwritten, even on a locked stream.
			streamInfo.MultiPass = multipass;
			if (headers != null)
			{
				// A locked stream only gains headers it lacks, so an existing Content-Type
				// survives; an unlocked one has its whole header set replaced.
				if (streamInfo.Locked)
				{
					foreach (String key in headers.Keys)
					{
						if (!streamInfo.Headers.ContainsKey(key))
						{
							streamInfo.Headers.Add(key, headers[key]);
						}
					}
				}
				else
				{
					streamInfo.Headers = headers;
				}
			}
		}

		internal void CreateStreamReader(GenericSourceOrTarget target)
		{
			#region arg checking
			if (target == null)
			{
				throw new ArgumentNullException("target", Localize.Text("Argument cannot be null"));
			}
			#endregion
			StringDictionary headers = null;
			bool multipass = false;
			if (!String.IsNullOrEmpty(target.ContentType))
			{
				headers = new StringDictionary();
				headers.Add("Content-Type", target.ContentType);
			}
			// Headers stay null when the target has no content type, which leaves existing headers
			// untouched.
			multipass = target.Multipass;
			CreateStreamReader(target.Name, multipass, headers);
			if (ReaderStreams.ContainsKey(target.Name))
			{
				// Lock the headers for future requests. This is for a synchronous execute
				// where WebDAV doesn't have a Content-Type, so we can both address the issue
				// of no content-type once we get the feed, and ensure that the content-type
				// wasn't overwritten.
				ReaderStreams[target.Name].Locked = true;
			}
		}
		#region Stream Writer Methods

		internal Dictionary<String, StreamInfo> WriterStreams
		{
			get { return _writerStreams; }
		}

		public void CreateStreamWriter(String streamName, bool multipass)
		{
			// The cast picks the StringDictionary overload; a bare null would be ambiguous with
			// the string overload.
			CreateStreamWriter(streamName, multipass, (StringDictionary)null);
		}

		public void CreateStreamWriter(String streamName)
		{
			CreateStreamWriter(streamName, false, (StringDictionary)null);
		}

		public void CreateStreamWriter(String streamName, bool multipass, String contentType)
		{
			StringDictionary headers = null;
			if (!String.IsNullOrEmpty(contentType))
			{
				headers = new StringDictionary();
				headers.Add("Content-Type", contentType);
			}
			CreateStreamWriter(streamName, multipass, headers);
		}

		/// <summary>
		/// Public entry point; it follows the same lock rules as the reader version.
		/// </summary>
		public void CreateStreamWriter(String streamName, bool multipass, StringDictionary headers)
		{
			if (String.IsNullOrEmpty(streamName))
			{
				throw new ArgumentNullException();
			}

			StreamInfo streamInfo;
			if (WriterStreams.ContainsKey(streamName))
			{
				streamInfo = WriterStreams[streamName];
			}
			else
			{
				streamInfo = new StreamInfo();
				WriterStreams.Add(streamName, streamInfo);
			}

			streamInfo.MultiPass = multipass;

			if (headers != null)
			{
				if (streamInfo.Locked)
				{
					foreach (String key in headers.Keys)
					{
						if (!streamInfo.Headers.ContainsKey(key))
						{
							streamInfo.Headers.Add(key, headers[key]);
						}
					}
				}
				else
				{
					streamInfo.Headers = headers;
				}
			}
		}

		internal void CreateStreamWriter(GenericSourceOrTarget source)
		{
			#region arg checking
			if (source == null)
			{
				throw new ArgumentNullException("source", Localize.Text("Argument cannot be null"));
			}
			#endregion
			StringDictionary headers = null;
			bool multipass = false;

			if (!String.IsNullOrEmpty(source.ContentType))
			{
				headers = new StringDictionary();
				headers.Add("Content-Type", source.ContentType);
			}

			multipass = source.Multipass;

			// Same pattern as the reader: apply headers first, then lock.
			CreateStreamWriter(source.Name, multipass, headers);
			if (WriterStreams.ContainsKey(source.Name))
			{
				// Lock the headers for future requests. This is for a synchronous execute
				// where WebDAV doesn't have a Content-Type, so we can both address the issue
				// of no content-type once we get the feed, and ensure that the content-type
				// wasn't overwritten.
				WriterStreams[source.Name].Locked = true;
			}
		}
		#endregion

		#endregion
		#region Execute Methods
		/// <summary>
		/// Executes the stored process in a thread
		/// </summary>
		/// <param name="sessionId">Session identifier string to maintain stateful state if
		/// the sessionId is associated with an open session
		/// </param>
		/// <returns>An Execution object to determine the status of threaded execution</returns>
		public Execution BeginExecute(string sessionId)
		{
			Execution execute = new Execution(this, sessionId);
			ExecuteOnThread(execute);
			return execute;
		}

		public Execution BeginExecute()
		{
			// Uses the session id stored on this object, which starts as an empty string.
			return BeginExecute(this.SessionId);
		}

		public Execution BeginExecute(ExecutionContext executionContext)
		{
			#region arg checking
			if (executionContext == null)
			{
				throw new ArgumentNullException("executionContext", Localize.Text("Argument cannot be null"));
			}
			#endregion
			Execution execute = new Execution(executionContext);
			ExecuteOnThread(execute);
			return execute;
		}

		static void ExecuteOnThread(Execution execution)
		{
			// Background thread, so a pending execution never keeps the process alive on exit.
			execution.ExecutionThread = new Thread(new ThreadStart(execution.Execute));
			execution.ExecutionThread.IsBackground = true;
			execution.ExecutionThread.Start();
		}

		/// <summary>
		/// Executes the stored process - synchronously (on the same calling thread)
		/// </summary>
		/// <param name="sessionId">Session identifier string to maintain stateful state if
		/// the sessionId is associated with an open session
		/// </param>
		/// <returns>An Execution object to determine the status of a synchronous execution.</returns>
		public Execution Execute(String sessionId)
		{
			// Any registered writer stream blocks synchronous execution. Every data source already
			// gets one in the constructor, so a process with inputs can only use BeginExecute.
			if (WriterStreams.Count > 0)
			{
				throw new InvalidOperationException(Localize.Text("It is invalid to attempt a synchronous Execute"));
			}
			Execution execute = new Execution(this, sessionId);
			execute.Execute();
			return execute;
		}

		public Execution Execute()
		{
			return Execute(this.SessionId);
		}

		public Execution Execute(ExecutionContext executionContext)
		{
			#region arg checking
			if (executionContext == null)
			{
				throw new ArgumentNullException("executionContext", Localize.Text("Argument cannot be null"));
			}
			// Same rule as the session-id overload.
			if (WriterStreams.Count > 0)
			{
				throw new InvalidOperationException(Localize.Text("It is invalid to attempt a synchronous Execute"));
			}
			#endregion
			Execution execute = new Execution(executionContext);
			execute.Execute();
			return execute;
		}

		public ExecutionContext ExecutionContext
		{
			get
			{
				// A new context is built on every read of this property.
				return ExecutionContext.CreateExecutionContext(this, this.SessionId);
			}
		}
		#endregion

		#region IComparable Members

		public int CompareTo(Object obj)
		{
			#region arg checking
			if (obj == null)
			{
				// Null sorts before any instance, as IComparable requires.
				return 1;
			}

			StoredProcess otherSP = obj as StoredProcess;
			if (otherSP == null)
			{
				throw new ArgumentException(Localize.Text("Argument type is incorrect for this comparison"));
			}
			#endregion
			// Ordering and equality both defer to the design object's comparison.
			return _base.CompareTo(otherSP._base);
		}
		#endregion

		#region Static Methods and Overloaded Operators

		#region Equals and hash code methods

		public override bool Equals(object obj)
		{
			if (obj is StoredProcess)
			{
				return this.CompareTo(obj) == 0;
			}
			return false;
		}

		public override int GetHashCode()
		{
			return _base.GetHashCode();
		}
		#endregion
		#region Overloaded Operators

		public static bool operator ==(StoredProcess sp1, StoredProcess sp2)
		{
			// The casts force reference comparison; without them this operator would call itself.
			if (sp1 == (Object) sp2)
				return true;
			if (sp1 == (Object) null)
				return false;
			return sp1.Equals((Object)sp2);
		}

		public static bool operator !=(StoredProcess sp1,StoredProcess sp2)
		{
			return !(sp1 == sp2);
		}


		public static bool operator <(StoredProcess sp1, StoredProcess sp2)
		{
			// Null sorts lowest: null < x is true, and null < null is false.
			if (sp1 == (Object)null)
			{
				if (sp2 == (Object)null)
				{
					return false;
				}
				else
				{
					return true;
				}
			}
			return sp1.CompareTo(sp2) < 0;
		}


		public static bool operator >(StoredProcess sp1, StoredProcess sp2)
		{
			// Null is never greater than anything.
			if (sp1 == (Object)null)
			{
				return false;
			}

			return sp1.CompareTo(sp2) > 0;
		}
		#endregion

		#endregion
		#region Properties

		public String ClientName
		{
			get
			{
				return _clientname;
			}
			set
			{
				_clientname = value;
			}
		}

		public ReadOnlyKeyedList<String, Data.IDataSource> DataSources
		{
			get { return _dataSources.AsReadOnlyKeyedList; }
		}

		public ReadOnlyKeyedList<String, Data.IDataTarget> DataTargets
		{
			get { return _dataTargets.AsReadOnlyKeyedList; }
		}

		public String Description
		{
			get
			{
				return _base.Description;
			}
		}

		public ReadOnlyCollection<String> Keywords
		{
			get
			{
				return _base.Keywords.AsReadOnly();
			}
		}

		public CultureInfo Locale
		{
			get
			{
				return _locale;
			}
			set
			{
				_locale = value;
			}
		}

		public String LoadPath
		{
			get
			{
				return _base.LoadPath;
			}
		}

		public LogicalServer LogicalServer
		{
			get
			{
				return _base.LogicalServer;
			}
		}

		public String Name
		{
			get
			{
				return _base.Name;
			}
		}

		public ReadOnlyKeyedList<String, OutputParameterDefinition> OutputParameters
		{
			get { return _outputParms.AsReadOnlyKeyedList; }
		}

		public Folder ParentFolder
		{
			get
			{
				return _base.ParentFolder;
			}
		}

		[CLSCompliant(false)]
		public PromptValuesInterface PromptValues
		{
			get
			{
				return _base.PromptValues;
			}
		}

		public string QueryUsed
		{
			get { return _base.QueryUsed; }
		}

		public ReadOnlyCollection<ResponsibleParty> ResponsibleParties
		{
			get { return _base.ResponsibleParties.AsReadOnly(); }
		}

		public bool ResultSupportsPackages
		{
			get { return _base.ResultSupportsPackages; }
		}

		public bool ResultSupportsStreams
		{
			get { return _base.ResultSupportsStreams; }
		}

		public String SessionId
		{
			get
			{
				return _sessionId;
			}
			set
			{
				_sessionId = value;
			}
		}

		public ServerTypes ServerType
		{
			get
			{
				#region Uses Table Enum
				// The result is cached, so the server's class identifier is read only until it
				// maps to a known type; unknown identifiers leave it Undefined and are looked up
				// again next time.
				if (_serverType == ServerTypes.Undefined)
				{
					// Assumes the logical server's underlying object is a SoftwareComponent; any
					// other type throws an InvalidCastException.
					string classID = ((SoftwareComponent)this.LogicalServer.UnderlyingLogicalServer).ClassIdentifier;
					if (classID == "620963ee-32bf-4128-bf5f-4b0df8ff90eb" || classID == "440196D4-90F0-11D0-9F41-00A024BB830C")
						_serverType = ServerTypes.Workspace;
					else if (classID == "15931E31-667F-11D5-8804-00C04F35AC8C")
						_serverType = ServerTypes.StoredProcess;
				}
				#endregion
				return _serverType;
			}
		}

		public Directory SourceCodeDirectory
		{
			get
			{
				return _base.SourceCodeDirectory;
			}
		}

		public String SourceCodeFileName
		{
			get
			{
				return _base.SourceCodeFileName;
			}
		}

		public Object Tag
		{
			get
			{
				return _tag;
			}
			set
			{
				// Kept in step with the design object's tag so both report the same value.
				_tag = value;
				_base.Tag = value;
			}
		}

		public UserContext UserContext
		{
			get
			{
				return _base.UserContext;
			}
		}

		#endregion

		#region Static Methods

		public static void DeleteSession(string sessionId)
		{
			// Waits for any in-progress execution on this session before removing it.
			SessionManager.RemoveSession(sessionId);
		}
		#endregion

		#region toString

		public override string ToString()
		{
			return _base.ToString();
		}

		public enum ServerTypes
		{
			Undefined, 
			StoredProcess, 
			Workspace
		}
		#endregion

		// private members
		private object _tag;
		private ServerTypes _serverType;
		internal design.StoredProcess _base;
		private String _clientname = DefaultClientName;
		/// <summary>
		/// An empty session id means no shared session; RemoveSession ignores it.
		/// </summary>
		private String _sessionId = "";
		private Dictionary<String, StreamInfo> _readerStreams = new Dictionary<String, StreamInfo>();
		private Dictionary<String, StreamInfo> _writerStreams = new Dictionary<String, StreamInfo>();
		private KeyedList<String, OutputParameterDefinition> _outputParms = new KeyedList<String, OutputParameterDefinition>();
		private KeyedList<String, Data.IDataSource> _dataSources = new KeyedList<string, Data.IDataSource>();
		private KeyedList<String, Data.IDataTarget> _dataTargets = new KeyedList<string, Data.IDataTarget>();
		private System.Globalization.CultureInfo _locale = CultureInfo.CurrentCulture;

		internal class StreamInfo
		{
			public bool MultiPass;
			public bool Locked;
			public StringDictionary Headers = new StringDictionary();
		}
	}
	#endregion
}
