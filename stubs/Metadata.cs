// Stand-in for the metadata server's client library (namespaces GARRETRA.BI.Metadata, .PrimaryTypes,
// .PublicTypes). Not that product: the repository is an XML file on this machine (see README), read
// with XmlDocument and XPath; the types here are plain holders of its values.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using GARRETRA.BI.AuthenticationService.ClientUserContext;

namespace GARRETRA.BI.Metadata
{
	public class KeyedList<K, V>
	{
		private readonly List<K> _keys = new List<K>();
		private readonly Dictionary<K, V> _values;

		public KeyedList()
		{
			_values = new Dictionary<K, V>();
		}

		public KeyedList(IEqualityComparer<K> comparer)
		{
			_values = new Dictionary<K, V>(comparer);
		}

		public int Count
		{
			get { return _keys.Count; }
		}

		public V this[K key]
		{
			get { return _values[key]; }
			set
			{
				if (!_values.ContainsKey(key))
					_keys.Add(key);
				_values[key] = value;
			}
		}

		public ReadOnlyCollection<K> Keys
		{
			get { return _keys.AsReadOnly(); }
		}

		public ReadOnlyCollection<V> Values
		{
			get { return _keys.ConvertAll(k => _values[k]).AsReadOnly(); }
		}

		public ReadOnlyKeyedList<K, V> AsReadOnlyKeyedList
		{
			get { return new ReadOnlyKeyedList<K, V>(this); }
		}

		public void Add(K key, V value)
		{
			_values.Add(key, value);
			_keys.Add(key);
		}

		public bool ContainsKey(K key)
		{
			return _values.ContainsKey(key);
		}

		public bool TryGetValue(K key, out V value)
		{
			return _values.TryGetValue(key, out value);
		}

		public void Clear()
		{
			_values.Clear();
			_keys.Clear();
		}

		public bool Remove(K key)
		{
			if (!_values.Remove(key))
				return false;
			_keys.RemoveAll(k => _values.Comparer.Equals(k, key));
			return true;
		}

		public void RemoveAt(int index)
		{
			_values.Remove(_keys[index]);
			_keys.RemoveAt(index);
		}
	}

	public class ReadOnlyKeyedList<K, V>
	{
		private readonly KeyedList<K, V> _list;

		internal ReadOnlyKeyedList(KeyedList<K, V> list)
		{
			_list = list;
		}

		public int Count
		{
			get { return _list.Count; }
		}

		public V this[K key]
		{
			get { return _list[key]; }
		}

		public ReadOnlyCollection<V> Values
		{
			get { return _list.Values; }
		}
	}

	public sealed class Foundation
	{
		private readonly UserContext _userContext;

		private Foundation(UserContext userContext)
		{
			_userContext = userContext;
		}

		public static Foundation GetFoundation(UserContext userContext)
		{
			if (userContext == null)
				throw new ArgumentNullException("userContext");
			return new Foundation(userContext);
		}

		public string MetaPerson
		{
			get { return _userContext.Person.GetAttribute("Name"); }
		}

		public XmlNodeList GetMetadataObjects(string query, int flags)
		{
			return _userContext.Repository.SelectNodes(query);
		}
	}
}

namespace GARRETRA.BI.Metadata.PrimaryTypes
{
	public class SoftwareComponent
	{
		private readonly string _classIdentifier;

		public SoftwareComponent(string classIdentifier)
		{
			_classIdentifier = classIdentifier;
		}

		public string ClassIdentifier
		{
			get { return _classIdentifier; }
		}
	}

	public class LogicalServer : SoftwareComponent
	{
		public LogicalServer(string classIdentifier)
			: base(classIdentifier)
		{
		}
	}

	public class Directory
	{
		private readonly string _directoryName;

		public Directory(string directoryName)
		{
			_directoryName = directoryName;
		}

		public string DirectoryName
		{
			get { return _directoryName; }
		}
	}

	public class ResponsibleParty
	{
		private readonly string _name;
		private readonly string _role;

		public ResponsibleParty(string name, string role)
		{
			_name = name;
			_role = role;
		}

		public string Name
		{
			get { return _name; }
		}

		public string Role
		{
			get { return _role; }
		}
	}
}

namespace GARRETRA.BI.Metadata.PublicTypes
{
	public class LogicalServer
	{
		private readonly string _name;
		private readonly PrimaryTypes.LogicalServer _underlying;

		public LogicalServer(string name, PrimaryTypes.LogicalServer underlyingLogicalServer)
		{
			_name = name;
			_underlying = underlyingLogicalServer;
		}

		public string Name
		{
			get { return _name; }
		}

		public PrimaryTypes.LogicalServer UnderlyingLogicalServer
		{
			get { return _underlying; }
		}
	}

	public class Folder
	{
		private readonly string _fullpath;

		public Folder(string fullpath)
		{
			_fullpath = fullpath;
		}

		public string Fullpath
		{
			get { return _fullpath; }
		}
	}

	public class WebDavServer
	{
		private readonly Uri _serverUri;
		private readonly Uri _proxyUri;
		private readonly IList<string> _domains;

		internal WebDavServer(Uri serverUri, Uri proxyUri, IList<string> domains)
		{
			_serverUri = serverUri;
			_proxyUri = proxyUri;
			_domains = domains;
		}

		public Uri ServerUri
		{
			get { return _serverUri; }
		}

		public Uri ProxyUri
		{
			get { return _proxyUri; }
		}

		public IList<string> Domains
		{
			get { return _domains; }
		}
	}

	public static class WebDavServers
	{
		public static Collection<WebDavServer> GetWebDavServers(UserContext userContext)
		{
			Collection<WebDavServer> servers = new Collection<WebDavServer>();
			foreach (XmlElement e in userContext.Repository.SelectNodes("/Repository/WebDavServer"))
			{
				string proxy = e.GetAttribute("ProxyUri");
				servers.Add(new WebDavServer(new Uri(e.GetAttribute("Uri")),
					proxy.Length == 0 ? null : new Uri(proxy),
					e.GetAttribute("Domain").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
			}
			return servers;
		}
	}
}
