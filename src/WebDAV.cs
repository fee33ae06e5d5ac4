/*
 * Lists the WebDAV entries found under a base URI. The constructor keeps the URI and builds a
 * context from the given user id and password; Entries passes both to GetEntries, which asks the
 * collection helper for subcollections and files and wraps each one in an entry tagged with its
 * kind. Collections always come before files in the result.
 */
using System;
using System.Net;
using LoggingConfigurator;
using log4net;


using GARRETRA.BI.Utilities.WebDav;

namespace GARRETRA.BI.StoredProcessService
{
    /// <summary>
    /// Provides WebDAV services for a base URI using the given credentials.
    /// </summary>
    public class WebDAV
    {
        /// <summary>
        /// Holds the credentials that every listing request sends.
        /// </summary>
        DavContext m_davContext;
        String m_baseURI;

        #region WebDAV Constructors

        internal WebDAV(string baseURI, string userid, string password)
        {
            m_baseURI = baseURI;
            m_davContext = new DavContext(new System.Net.NetworkCredential(userid, password));
        }

        #endregion WebDAV Constructors

        #region Static Methods
        internal static WebDAVEntry[] GetEntries(String uri, DavContext context)
        {
            String[] collections = DavCollection.GetCollections(uri, context);
            String[] files = DavCollection.GetFiles(uri, context);
            // Sized to the sum of both lists; i runs through both loops, so with 2 collections and
            // 3 files the files land at indices 2, 3 and 4.
            WebDAVEntry[] entries = new WebDAVEntry[collections.Length + files.Length];
            int i = 0;
            for (int x = 0; x < collections.Length; x++)
            {
                entries[i++] = new WebDAVEntry(collections[x], context, WebDAVEntry.Type.Collection);
            }
            for (int x = 0; x < files.Length; x++)
            {
                entries[i++] = new WebDAVEntry(files[x], context, WebDAVEntry.Type.File);
            }
            return entries;
        }

        #endregion Static Methods

        /// <summary>
        /// Returns the entries at the base URI on WebDAV
        /// </summary>
        public WebDAVEntry[] Entries()
        {
            // Queries the server again on every call; nothing is cached between calls.
            return GetEntries(m_baseURI, m_davContext);
        }
    }
}
