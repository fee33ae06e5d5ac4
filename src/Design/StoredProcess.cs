/*
 * Reads a stored process definition out of a metadata repository, given the path of that
 * definition. The constructor checks its arguments and gives the three evented lists this object
 * as owner. It then calls Load while _updating is true. Load splits the path into folder and name
 * and queries for the node. From that node it fills the description, keywords, responsible
 * parties, logical server, source location, result flags, prompts, sources, targets and output
 * parameters. Argument and format failures while reading come out as MalformedDefinitionException
 * naming the path. Ordering, equality and hashing all go by the ordinal load path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using GARRETRA.BI.Metadata;
using GARRETRA.BI.Metadata.PrimaryTypes;
using GARRETRA.BI.AuthenticationService.ClientUserContext;
using GARRETRA.BI.StoredProcessService.Exceptions;
using com.garretra.prompts;
using com.garretra.prompts.definitions;
using com.garretra.prompts.groups;
using Folder = GARRETRA.BI.Metadata.PublicTypes.Folder;
using LogicalServer = GARRETRA.BI.Metadata.PublicTypes.LogicalServer;
using OutputParameterType = GARRETRA.BI.StoredProcessService.OutputParameters.OutputParameterType;

namespace GARRETRA.BI.StoredProcessService.Design
{
    /// <summary>
    /// The design-time definition of a stored process, loaded from metadata by its path. Its lists
    /// raise OnPropertyChanged with this object as sender, except while it is loading.
    /// </summary>
    public sealed class StoredProcess : IDisposable, IComparable
    {
        #region Constructors and Dispose

        /// <summary>
        /// Loads the stored process definition at the given metadata path.
        /// </summary>
        /// <param name="userContext">An authenticated user login connection to the BI Platform.</param>
        /// <param name="storedProcessPath">Metadata path to the stored process including its name, such as "/Shared/Reports/Sales"</param>
        /// <exception cref="StoredProcessNotFoundException">No stored process is defined at that path.</exception>
        /// <exception cref="MalformedDefinitionException">The metadata cannot be turned into a definition.</exception>
        public StoredProcess(UserContext userContext, string storedProcessPath)
        {
            #region arg checking
            // Every argument is checked before any field is set. A null or empty path never
            // reaches Load.
            if (userContext == null)
                throw new ArgumentNullException("userContext", Localize.Text("Argument cannot be null"));
            if (storedProcessPath == null)
                throw new ArgumentNullException("storedProcessPath", Localize.Text("Argument cannot be null"));
            if (storedProcessPath.Length == 0)
                throw new ArgumentOutOfRangeException("storedProcessPath", Localize.Text("Argument cannot be empty"));
            #endregion
            _userContext = userContext;
            _loadPath = storedProcessPath;
            // The lists get their owner before Load fills them, so items added during loading
            // already belong to this object.
            _dataSources.OwningSP = this;
            _dataTargets.OwningSP = this;
            _outputParameters.OwningSP = this;

            // No list events are raised while the definition is read.
            _updating = true;
            // The finally block clears _updating even when Load throws. The exception still leaves
            // the constructor.
            try
            {
                Load();
            }
            finally
            {
                _updating = false;
            }
        }

        /// <summary>
        /// Nothing is held open on the metadata server; once disposed the lists raise no more events.
        /// </summary>
        public void Dispose()
        {
            // Dispose only sets flags. Every property still returns its loaded value afterwards,
            // and calling it twice does no harm.
            _updating = true;
            // Dispose drops the caller's Tag reference.
            _tag = null;
        }
        #endregion

        #region Loading from metadata

        /// <summary>
        /// Load throws StoredProcessNotFoundException unwrapped, because the lookup happens before
        /// the try block. Errors raised while reading the node are rewrapped so that they name
        /// _loadPath.
        /// </summary>
        private void Load()
        {
            // "/Shared/Reports/Sales" is the stored process "Sales" in the folder "/Shared/Reports".
            int slash = _loadPath.LastIndexOf('/');
            // More cases: "/Sales" gives slash 0, folder "/" and name "Sales". "Sales" gives slash
            // -1, folder "" and name "Sales". A trailing slash, as in "/Shared/", leaves the name
            // empty.
            string folderPath = slash > 0 ? _loadPath.Substring(0, slash) : (slash == 0 ? "/" : "");
            _name = _loadPath.Substring(slash + 1);
            // For "/Shared/Reports/Sales" the query is
            // /Repository/Folder[@Path='/Shared/Reports']/StoredProcess[@Name='Sales']. It is kept
            // so QueryUsed can report it.
            _queryUsed = "/Repository/Folder[@Path=" + XPathLiteral(folderPath) + "]/StoredProcess[@Name=" + XPathLiteral(_name) + "]";

            Foundation foundation = Foundation.GetFoundation(_userContext);
            // Errors from this query are outside the try block, so they pass through unwrapped.
            XmlNodeList found = foundation.GetMetadataObjects(_queryUsed, MetadataFlags);
            if (found.Count == 0)
            {
                throw new StoredProcessNotFoundException("No stored process found at " + _loadPath);
            }
            // Only the first match is read. Any further matches are ignored.
            XmlNode sp = found[0];
            Utils.Log.DebugFormat("Loading stored process {0} with query {1}", _loadPath, _queryUsed);

            try
            {
                _description = Utils.GetOptionalAttributeValue(sp, "Description", "");
                // The folder comes from the path that was split, not from anything stored on the
                // node.
                _parentFolder = new Folder(folderPath);
                foreach (XmlNode keyword in sp.SelectNodes("Keyword"))
                {
                    // A keyword without a Name adds an empty string. Duplicates are kept in
                    // document order.
                    _keywords.Add(Utils.GetOptionalAttributeValue(keyword, "Name", ""));
                }
                foreach (XmlNode party in sp.SelectNodes("ResponsibleParty"))
                {
                    _responsibleParties.Add(new ResponsibleParty(Utils.GetOptionalAttributeValue(party, "Name", ""),
                        Utils.GetOptionalAttributeValue(party, "Role", "")));
                }

                string serverName = Utils.GetOptionalAttributeValue(sp, "LogicalServer", "");
                // A second query looks up the server by name. When the attribute is missing, the
                // name "" is looked up.
                XmlNodeList servers = foundation.GetMetadataObjects("/Repository/LogicalServer[@Name=" + XPathLiteral(serverName) + "]", MetadataFlags);
                if (servers.Count == 0)
                {
                    throw new MalformedDefinitionException("Unknown logical server " + serverName);
                }
                // Only the first matching server's ClassIdentifier is used.
                _logicalServer = new LogicalServer(serverName,
                    new Metadata.PrimaryTypes.LogicalServer(Utils.GetOptionalAttributeValue(servers[0], "ClassIdentifier", "")));

                _sourceCodeDirectory = new Directory(Utils.GetOptionalAttributeValue(sp, "SourceDirectory", ""));
                _sourceCodeFileName = Utils.GetOptionalAttributeValue(sp, "SourceFile", "");
                // bool.Parse takes "true" or "false" in any letter case. Any other text throws
                // FormatException, which Load rewraps as malformed.
                _resultSupportsPackages = bool.Parse(Utils.GetOptionalAttributeValue(sp, "Package", "false"));
                _resultSupportsStreams = bool.Parse(Utils.GetOptionalAttributeValue(sp, "Stream", "false"));

                // Prompts are read before sources and targets. An unknown prompt type stops the
                // whole load.
                LoadPrompts(sp);

                foreach (XmlNode source in sp.SelectNodes("DataSource"))
                {
                    // A fresh generic and a fresh XML object are made for each node.
                    // ReadSourceOrTarget keeps one of them and the other is discarded.
                    Data.GenericSourceOrTarget item = ReadSourceOrTarget(source, new Data.GenericSource(), new Data.XmlSource());
                    // Entries are keyed by Fileref, which is "" when the attribute is absent.
                    _dataSources.Add(item.Fileref, item);
                }
                foreach (XmlNode target in sp.SelectNodes("DataTarget"))
                {
                    Data.GenericSourceOrTarget item = ReadSourceOrTarget(target, new Data.GenericTarget(), new Data.XmlTarget());
                    _dataTargets.Add(item.Fileref, item);
                }

                foreach (XmlNode parameter in sp.SelectNodes("OutputParameter"))
                {
                    string typeName = Utils.GetOptionalAttributeValue(parameter, "Type", "String");
                    // Enum.IsDefined matches names exactly and case-sensitively. A missing Type
                    // counts as "String", and a number such as "2" is rejected here with a message
                    // that names the type.
                    if (!Enum.IsDefined(typeof(OutputParameterType), typeName))
                    {
                        throw new MalformedDefinitionException("Unknown output parameter type " + typeName);
                    }
                    _outputParameters.Add(new Design.OutputParameters.OutputParameterDefinition(
                        Utils.GetOptionalAttributeValue(parameter, "Name", ""),
                        Utils.GetOptionalAttributeValue(parameter, "Label", ""),
                        Utils.GetOptionalAttributeValue(parameter, "Description", ""),
                        (OutputParameterType)Enum.Parse(typeof(OutputParameterType), typeName)));
                }
            }
            catch (MalformedDefinitionException ex)
            {
                // The inner exception keeps the specific cause. The outer message names the path
                // of the stored process.
                throw new MalformedDefinitionException("The definition of " + _loadPath + " is malformed", ex);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException)
            {
                throw new MalformedDefinitionException("The definition of " + _loadPath + " is malformed", ex);
            }
        }

        /// <summary>
        /// Text and Double prompts; a Default attribute becomes the prompt's first value.
        /// </summary>
        private void LoadPrompts(XmlNode sp)
        {
            // Each call builds a new group and a new set of values. Definitions are added to the
            // group in document order.
            PromptGroupInterface group = new BasicPromptGroup();
            _promptValues = new BasicPromptValues(group);
            foreach (XmlNode prompt in sp.SelectNodes("Prompt"))
            {
                string name = Utils.GetOptionalAttributeValue(prompt, "Name", "");
                string type = Utils.GetOptionalAttributeValue(prompt, "Type", "Text");
                PromptDefinitionInterface definition;
                // Type names are compared exactly, so "text" is rejected. A missing Type means
                // Text.
                if (type == "Text")
                    definition = new TextDefinition(name);
                else if (type == "Double")
                    definition = new DoubleDefinition(name);
                else
                    throw new MalformedDefinitionException("Unknown prompt type " + type + " of prompt " + name);
                // Required defaults to false. A value other than true or false throws
                // FormatException, which Load rewraps.
                definition.setRequired(bool.Parse(Utils.GetOptionalAttributeValue(prompt, "Required", "false")));
                group.addPromptDefinition(definition);
                // null is the marker for an absent attribute. Default="" still sets an empty first
                // value, while a missing Default sets nothing.
                string defaultValue = Utils.GetOptionalAttributeValue(prompt, "Default", null);
                if (defaultValue != null)
                    _promptValues.setPromptValue(definition, defaultValue, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Fills the generic or the XML form of a source or target, as its Type attribute says.
        /// </summary>
        private static Data.GenericSourceOrTarget ReadSourceOrTarget(XmlNode node, Data.GenericSourceOrTarget generic, Data.XmlSourceOrTarget xml)
        {
            // A missing Type means GenericStream. Any name other than the two handled here throws
            // MalformedDefinitionException.
            string type = Utils.GetOptionalAttributeValue(node, "Type", "GenericStream");
            Data.GenericSourceOrTarget item;
            if (type == "GenericStream")
            {
                item = generic;
            }
            else if (type == "XmlStream")
            {
                item = xml;
                // The schema fields default to null, not "", so an absent attribute stays
                // distinguishable from an empty one.
                xml.SchemaTypeLocation.Namespace = Utils.GetOptionalAttributeValue(node, "SchemaNamespace", null);
                xml.SchemaTypeLocation.TypeName = Utils.GetOptionalAttributeValue(node, "SchemaTypeName", null);
                xml.SchemaTypeLocation.Uri = Utils.GetOptionalAttributeValue(node, "SchemaUri", null);
                xml.WsdlGenerationOptions.EmbedSchemaInWSDL = bool.Parse(Utils.GetOptionalAttributeValue(node, "EmbedSchemaInWSDL", "false"));
                // Enum.Parse is case-sensitive and defaults to the name "Type". An unknown name
                // throws ArgumentException, which Load rewraps.
                xml.WsdlGenerationOptions.WsdlReferenceType = (StoredProcessService.Data.WsdlReferenceType)Enum.Parse(
                    typeof(StoredProcessService.Data.WsdlReferenceType), Utils.GetOptionalAttributeValue(node, "WsdlReferenceType", "Type"));
            }
            else
            {
                throw new MalformedDefinitionException("Unknown source or target type " + type);
            }
            // These common fields are set on whichever object the branch chose.
            item.Fileref = Utils.GetOptionalAttributeValue(node, "Fileref", "");
            item.Label = Utils.GetOptionalAttributeValue(node, "Label", "");
            item.Description = Utils.GetOptionalAttributeValue(node, "Description", "");
            // The item's current ContentType is the fallback, so an absent attribute keeps the
            // value the object was constructed with.
            item.ContentType = Utils.GetOptionalAttributeValue(node, "ContentType", item.ContentType);
            item.Multipass = bool.Parse(Utils.GetOptionalAttributeValue(node, "Multipass", "false"));
            return item;
        }

        /// <summary>
        /// An XPath string literal for the value, in whichever quotes it does not contain.
        /// </summary>
        private static string XPathLiteral(string value)
        {
            // Example: O'Brien contains an apostrophe, so it becomes "O'Brien" in double quotes.
            // Sales becomes 'Sales'.
            return value.Contains("'") ? "\"" + value + "\"" : "'" + value + "'";
        }

        /// <summary>
        /// Both metadata queries in Load use this same pair of flags, cast to int.
        /// </summary>
        private const int MetadataFlags = (int)(Utils.InternalOmiFlags.OMI_DEPENDENCY_USES | Utils.InternalOmiFlags.OMI_TRUSTED_CLIENT);
        #endregion

        #region IComparable Members

        /// <summary>
        /// Stored processes are ordered by the path they were loaded from.
        /// </summary>
        public int CompareTo(object obj)
        {
            // Under this comparison null sorts before any stored process.
            if (obj == null)
            {
                return 1;
            }
            StoredProcess other = obj as StoredProcess;
            if (other == null)
            {
                throw new ArgumentException(Localize.Text("Argument type is incorrect for this comparison"));
            }
            // The comparison is ordinal and case-sensitive, so "/Shared/A" and "/shared/A" are
            // different and ordered by character code.
            return string.CompareOrdinal(_loadPath, other._loadPath);
        }

        public override bool Equals(object obj)
        {
            // The type test comes first so that comparing with any other type gives false instead
            // of the ArgumentException CompareTo would throw.
            return obj is StoredProcess && CompareTo(obj) == 0;
        }

        public override int GetHashCode()
        {
            // The hash uses the same ordinal comparer on the same field as CompareTo, so equal
            // objects hash alike.
            return StringComparer.Ordinal.GetHashCode(_loadPath);
        }

        public override string ToString()
        {
            return _loadPath;
        }
        #endregion

        #region Properties

        public Lists.EventedKeyedList<string, Data.IDataSource> DataSources
        {
            get { return _dataSources; }
        }

        public Lists.EventedKeyedList<string, Data.IDataTarget> DataTargets
        {
            get { return _dataTargets; }
        }

        public string Description
        {
            get { return _description; }
        }

        /// <summary>
        /// This is the live list, not a copy. Changes made through it are kept, and it is not one
        /// of the evented lists.
        /// </summary>
        public List<string> Keywords
        {
            get { return _keywords; }
        }

        public string LoadPath
        {
            get { return _loadPath; }
        }

        public LogicalServer LogicalServer
        {
            get { return _logicalServer; }
        }

        public string Name
        {
            get { return _name; }
        }

        public Design.OutputParameters.OutputParameterList OutputParameters
        {
            get { return _outputParameters; }
        }

        public Folder ParentFolder
        {
            get { return _parentFolder; }
        }

        [CLSCompliant(false)]
        public PromptValuesInterface PromptValues
        {
            get { return _promptValues; }
        }

        public string QueryUsed
        {
            // This is the XPath that located the definition in Load.
            get { return _queryUsed; }
        }

        public List<ResponsibleParty> ResponsibleParties
        {
            // This is the live list, and it is not evented.
            get { return _responsibleParties; }
        }

        public bool ResultSupportsPackages
        {
            get { return _resultSupportsPackages; }
        }

        public bool ResultSupportsStreams
        {
            get { return _resultSupportsStreams; }
        }

        public Directory SourceCodeDirectory
        {
            get { return _sourceCodeDirectory; }
        }

        public string SourceCodeFileName
        {
            get { return _sourceCodeFileName; }
        }

        /// <summary>
        /// Tag holds any object the caller wants to attach. Nothing here reads it, and Dispose sets
        /// it to null.
        /// </summary>
        public object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        public UserContext UserContext
        {
            get { return _userContext; }
        }
        #endregion

        // private members
        /// <summary>
        /// True while the definition is loading (and after Dispose), so the lists raise no events.
        /// </summary>
        internal bool _updating;
        private readonly UserContext _userContext;
        /// <summary>
        /// This path is the identity used by CompareTo, Equals, GetHashCode and ToString.
        /// </summary>
        private readonly string _loadPath;
        private string _name;
        private string _description;
        private string _queryUsed;
        private Folder _parentFolder;
        private LogicalServer _logicalServer;
        private Directory _sourceCodeDirectory;
        private string _sourceCodeFileName;
        private bool _resultSupportsPackages;
        private bool _resultSupportsStreams;
        private PromptValuesInterface _promptValues;
        private object _tag;
        private readonly List<string> _keywords = new List<string>();
        private readonly List<ResponsibleParty> _responsibleParties = new List<ResponsibleParty>();
        /// <summary>
        /// Each list is constructed with the name of the property that exposes it.
        /// </summary>
        private readonly Lists.EventedKeyedList<string, Data.IDataSource> _dataSources = new Lists.EventedKeyedList<string, Data.IDataSource>("DataSources");
        private readonly Lists.EventedKeyedList<string, Data.IDataTarget> _dataTargets = new Lists.EventedKeyedList<string, Data.IDataTarget>("DataTargets");
        private readonly Design.OutputParameters.OutputParameterList _outputParameters = new Design.OutputParameters.OutputParameterList("OutputParameters");
    }
}
