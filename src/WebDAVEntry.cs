using System;
using System.Globalization;
using System.IO;
using System.Net;
using GARRETRA.BI.Utilities;
using GARRETRA.BI.Utilities.WebDav;

namespace GARRETRA.BI.StoredProcessService
{
	// <summary>
	// Represents a WebDAV resource.  A resource is either a collection (ie. directory)
	// or a file.
	// 
	// This class mainly encapsulates two methods on DavResource, providing a more object
	// oriented interface to get the collection entries or the stream for an entry.
	// </summary>

	public class WebDAVEntry
	{
		public enum Type { File, Collection };

		private String m_uri;
		private DavContext m_davContext;
		private Type m_type;

		internal WebDAVEntry(String uri, DavContext context, Type type)
		{
			m_uri = uri;
			m_davContext = context;
			m_type = type;
		}

		/// <summary>
		/// Full Uri of the Local Path on the GARRETRA Server
		/// </summary>
		public string URI
		{
			get { return m_uri; }
		}
		/// <summary>
		/// Valid DavContext
		/// </summary>
		[CLSCompliant(false)]
		public DavContext DavContext
		{
			get { return m_davContext; }
		}
		/// <summary>
		/// Type of entry available at uri - can be collection (directory) or file
		/// </summary>
		public Type EntryType
		{
			get { return m_type; }
		}

		/// <summary>
		/// Entries at a collection (directory)
		/// </summary>
		public WebDAVEntry[] Entries()
		{
			if (m_type == WebDAVEntry.Type.Collection)
			{
				// Only collections are queried on the server; a file returns an empty array.
				return WebDAV.GetEntries(m_uri, m_davContext);
			}
			// File entry has no other entries
			return new WebDAVEntry[0];
		}

		/// <summary>
		/// Stream for a file
		/// </summary>
		public Stream GetStream
		{
			get
			{
				if (m_type == WebDAVEntry.Type.Collection)
				{
					throw new InvalidOperationException(Localize.Text("This entry ({0}) represents a collection, not a file", m_uri));
				}
				else
					return UriStream;

			}
		}

		private Stream UriStream
		{
			get
			{
				HttpWebRequest request = null;
				HttpWebResponse response = null;

				try
				{
					DavRequest davRequest = m_davContext.CreateRequest(m_uri, "GET");
					request = davRequest.Request;
					Utils.Log.Debug("WebDav Request Headers: " + request.Headers);
					response = (HttpWebResponse)request.GetResponse();
					Utils.Log.Debug("WebDav response Headers: " + response.Headers);
					// The caller owns the returned stream and must dispose it to release the
					// response.
					return response.GetResponseStream();
				}
				catch (WebException ex)
				{
					response = (HttpWebResponse)ex.Response;

					// Only a 404 becomes an IOException; other web errors are rethrown unchanged.
					if (response != null && response.StatusCode == HttpStatusCode.NotFound)
					{
						throw new IOException(
							String.Format(
							    CultureInfo.InvariantCulture,
							    DavStrings.GetString("DavException.ResourceNotFound"),
							    DavStrings.GetString("DavException.File"),
							    m_uri),
							ex);
					}
					throw;
				}
			}
		}

		/// <summary>
		/// Last modification of WebDAV object
		/// </summary>
		public DateTime LastModified
		{
			get
			{
				// MinValue means the property is absent or empty.
				DateTime result = DateTime.MinValue;
				string value = DavResource.GetNamedProperty(m_uri, m_davContext, "getlastmodified");
				if (!String.IsNullOrEmpty(value))
				{
					result = DateTime.Parse(value, DateTimeFormatInfo.InvariantInfo);
				}
				return result;
			}
		}

		/// <summary>
		/// Creation date of the WebDAV entry - if available
		/// </summary>
		public DateTime Created
		{
			get
			{
				DateTime result = DateTime.MinValue;
				string value = DavResource.GetNamedProperty(m_uri, m_davContext, "creationdate");
				if (!String.IsNullOrEmpty(value))
				{
					result = DateTime.Parse(value, DateTimeFormatInfo.InvariantInfo);
				}
				return result;
			}
		}

		/// <summary>
		/// Content type of the WebDAV entry
		/// </summary>
		public string ContentType
		{
			get
			{
				if (m_type == WebDAVEntry.Type.Collection)
				{
					return string.Empty;
				}
				string value = DavResource.GetNamedProperty(m_uri, m_davContext, "getcontenttype");
				return value;
			}
		}

		/// <summary>
		/// Content Length of the WebDAV entry
		/// </summary>
		public long ContentLength
		{
			get
			{
				long result = 0;
				if (m_type == WebDAVEntry.Type.File)
				{
					string value = DavResource.GetNamedProperty(m_uri, m_davContext, "getcontentlength");
					if (String.IsNullOrEmpty(value))
					{
						// -1 means the length is unknown; 0 is returned for collections.
						result = -1;
					}
					else
					{
						result = Int64.Parse(value, CultureInfo.InvariantCulture);
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Content Language 
		/// </summary>
		public string ContentLanguage
		{
			get
			{
				if (m_type == WebDAVEntry.Type.Collection)
				{
					return string.Empty;
				}
				string value = DavResource.GetNamedProperty(m_uri, m_davContext, "getcontentlanguage");
				return value;
			}
		}
	}
}
