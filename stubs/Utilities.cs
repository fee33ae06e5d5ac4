// Stand-in for the products' utility library (namespaces GARRETRA.BI.Utilities and .WebDav). Not that
// product: the naming rule for variable names, and a small WebDAV client over HttpWebRequest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace GARRETRA.BI.Utilities
{
	public static class NamingUtilities
	{
		public static bool IsValidGARRETRAVariableName(string name)
		{
			if (string.IsNullOrEmpty(name) || name.Length > 32)
				return false;
			for (int i = 0; i < name.Length; i++)
			{
				char c = name[i];
				bool letter = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '_';
				if (!letter && (i == 0 || c < '0' || c > '9'))
					return false;
			}
			return true;
		}
	}
}

namespace GARRETRA.BI.Utilities.WebDav
{
	public class DavContext
	{
		private readonly NetworkCredential _credentials;

		public DavContext(NetworkCredential credentials)
		{
			_credentials = credentials;
		}

		public NetworkCredential Credentials
		{
			get { return _credentials; }
		}

		public DavRequest CreateRequest(string uri, string method)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
			request.Method = method;
			if (_credentials != null && !string.IsNullOrEmpty(_credentials.UserName))
			{
				string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(_credentials.UserName + ":" + _credentials.Password));
				request.Headers[HttpRequestHeader.Authorization] = "Basic " + token;
			}
			return new DavRequest(request);
		}

		internal XmlDocument PropFind(string uri, string depth, string body)
		{
			HttpWebRequest request = CreateRequest(uri, "PROPFIND").Request;
			request.Headers["Depth"] = depth;
			request.ContentType = "application/xml; charset=utf-8";
			byte[] content = Encoding.UTF8.GetBytes(body);
			request.ContentLength = content.Length;
			using (Stream s = request.GetRequestStream())
				s.Write(content, 0, content.Length);
			using (WebResponse response = request.GetResponse())
			using (Stream s = response.GetResponseStream())
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(s);
				return doc;
			}
		}

		internal static XmlNamespaceManager Namespaces(XmlDocument doc)
		{
			XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("D", "DAV:");
			return ns;
		}
	}

	public class DavRequest
	{
		private readonly HttpWebRequest _request;

		internal DavRequest(HttpWebRequest request)
		{
			_request = request;
		}

		public HttpWebRequest Request
		{
			get { return _request; }
		}
	}

	public static class DavCollection
	{
		public static string[] GetCollections(string uri, DavContext context)
		{
			return GetMembers(uri, context, true);
		}

		public static string[] GetFiles(string uri, DavContext context)
		{
			return GetMembers(uri, context, false);
		}

		private static string[] GetMembers(string uri, DavContext context, bool collections)
		{
			XmlDocument doc = context.PropFind(uri, "1",
				"<?xml version=\"1.0\" encoding=\"utf-8\"?><D:propfind xmlns:D=\"DAV:\"><D:prop><D:resourcetype/></D:prop></D:propfind>");
			XmlNamespaceManager ns = DavContext.Namespaces(doc);
			Uri self = new Uri(uri);
			List<string> members = new List<string>();
			foreach (XmlNode response in doc.SelectNodes("/D:multistatus/D:response", ns))
			{
				Uri member = new Uri(self, response.SelectSingleNode("D:href", ns).InnerText);
				if (member.AbsolutePath.TrimEnd('/') == self.AbsolutePath.TrimEnd('/'))
					continue;
				bool isCollection = response.SelectSingleNode("D:propstat/D:prop/D:resourcetype/D:collection", ns) != null;
				if (isCollection == collections)
					members.Add(member.AbsoluteUri);
			}
			return members.ToArray();
		}
	}

	public static class DavResource
	{
		public static string GetNamedProperty(string uri, DavContext context, string name)
		{
			XmlDocument doc = context.PropFind(uri, "0",
				"<?xml version=\"1.0\" encoding=\"utf-8\"?><D:propfind xmlns:D=\"DAV:\"><D:prop><D:" + name + "/></D:prop></D:propfind>");
			XmlNamespaceManager ns = DavContext.Namespaces(doc);
			foreach (XmlNode propstat in doc.SelectNodes("/D:multistatus/D:response/D:propstat", ns))
			{
				XmlNode status = propstat.SelectSingleNode("D:status", ns);
				XmlNode prop = propstat.SelectSingleNode("D:prop/D:" + name, ns);
				if (prop != null && status != null && status.InnerText.Contains(" 200 "))
					return prop.InnerText;
			}
			return null;
		}
	}

	public static class DavStrings
	{
		private static readonly Dictionary<string, string> _strings = new Dictionary<string, string>
		{
			{ "DavException.ResourceNotFound", "The {0} '{1}' was not found." },
			{ "DavException.File", "file" },
		};

		public static string GetString(string key)
		{
			string value;
			return _strings.TryGetValue(key, out value) ? value : null;
		}
	}
}
