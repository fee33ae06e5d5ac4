// Stand-in for running a program on the servers. Not that product: no language is run. A program is a
// text file; "%let NAME=VALUE;" lines set macro variables, every other line is output text with
// &NAME references replaced, and each line is logged as written (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace StandIns
{
	internal sealed class ProgramRun
	{
		private static readonly Regex _let = new Regex(@"^\s*%let\s+([A-Za-z_][A-Za-z0-9_]*)\s*=(.*);\s*$", RegexOptions.IgnoreCase);
		private static readonly Regex _reference = new Regex(@"&([A-Za-z_][A-Za-z0-9_]*)\.?");

		internal readonly Dictionary<string, string> Variables;
		internal readonly List<string> Log = new List<string>();
		internal string Output = "";

		internal ProgramRun(IDictionary<string, string> startVariables)
		{
			Variables = new Dictionary<string, string>(startVariables);
		}

		internal void Set(string name, string value)
		{
			lock (Variables)
				Variables[name.ToUpperInvariant()] = value;
		}

		internal string Get(string name)
		{
			string value;
			lock (Variables)
				return Variables.TryGetValue(name.ToUpperInvariant(), out value) ? value : null;
		}

		internal int ConditionCode
		{
			get
			{
				int cc;
				return int.TryParse(Get("SYSCC"), out cc) ? cc : 0;
			}
		}

		internal static string Locate(string repositoryFolder, string directory, string file)
		{
			return Path.Combine(Path.IsPathRooted(directory) ? directory : Path.Combine(repositoryFolder, directory), file);
		}

		internal void Run(string programPath, WaitHandle cancelled)
		{
			StringBuilder output = new StringBuilder();
			foreach (string line in File.ReadAllLines(programPath))
			{
				if (cancelled.WaitOne(0))
					throw new OperationCanceledException("The run was cancelled.");
				lock (Log)
					Log.Add(line);
				Match let = _let.Match(line);
				if (let.Success)
					Set(let.Groups[1].Value, Resolve(let.Groups[2].Value.Trim()));
				else
					output.Append(Resolve(line)).Append('\n');
			}
			Output = output.ToString();
			if (string.Equals(Get("_RESULT"), "PACKAGE_TO_WEBDAV", StringComparison.OrdinalIgnoreCase))
				PublishToWebDav(Path.GetFileNameWithoutExtension(programPath) + ".txt");
		}

		private string Resolve(string text)
		{
			return _reference.Replace(text, m => Get(m.Groups[1].Value) ?? m.Value);
		}

		private void PublishToWebDav(string fileName)
		{
			string collection = Get("_COLLECTION_URL");
			if (string.IsNullOrEmpty(collection))
				throw new InvalidOperationException("PACKAGE_TO_WEBDAV needs _COLLECTION_URL.");
			if (!collection.EndsWith("/"))
				collection += "/";
			Send(collection, "MKCOL", null, HttpStatusCode.MethodNotAllowed);
			Send(collection + fileName, "PUT", Encoding.UTF8.GetBytes(Output), HttpStatusCode.Created);
		}

		private void Send(string uri, string method, byte[] body, HttpStatusCode alsoAccepted)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
			request.Method = method;
			// A connection of its own: under Mono, one that an earlier answer (such as MKCOL's 405)
			// leaves behind can be closed under the next request's write.
			request.ConnectionGroupName = Guid.NewGuid().ToString("N");
			string user = Get("_HTTP_USER");
			if (!string.IsNullOrEmpty(user))
			{
				string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + Get("_HTTP_PASSWORD")));
				request.Headers[HttpRequestHeader.Authorization] = "Basic " + token;
			}
			string proxy = Get("_HTTP_PROXY_URL");
			if (!string.IsNullOrEmpty(proxy))
				request.Proxy = new WebProxy(proxy);
			if (body != null)
			{
				request.ContentType = "text/plain";
				request.ContentLength = body.Length;
				using (Stream s = request.GetRequestStream())
					s.Write(body, 0, body.Length);
			}
			try
			{
				using (request.GetResponse())
				{
				}
			}
			catch (WebException e)
			{
				HttpWebResponse response = e.Response as HttpWebResponse;
				if (response == null || response.StatusCode != alsoAccepted)
					throw;
				response.Close();
			}
		}
	}
}
