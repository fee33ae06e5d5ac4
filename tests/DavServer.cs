/*
 * Builds a throwaway Apache WebDAV server for one test class. A temporary folder holds the served
 * tree with reports/sub/old.txt already in it, a lock folder, a basic-auth password file for
 * davuser, a Lua fixup that sets Content-Language to en on responses, and a generated httpd.conf.
 * The constructor picks a free loopback port, starts httpd, polls until it accepts TCP
 * connections, and then writes dav-repository.xml into the test data folder with two WebDavServer
 * entries added. Dispose stops httpd and deletes the temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
	/// <summary>
	/// Debian's Apache httpd with mod_dav on 127.0.0.1 and a free port, for the WebDAV tests; a
	/// repository file beside the test repository names it (with itself as proxy for a second host name).
	/// NO_DETACH keeps it in the foreground in a session of its own, as its shutdown signals its whole group.
	/// </summary>
	public sealed class DavServer : IDisposable
	{
		internal readonly int Port;
		internal readonly string Root;
		internal readonly string RepositoryFile;
		private readonly string _folder;
		private readonly Process _httpd;

		public DavServer()
		{
			// A GUID in the folder name keeps fixtures from separate runs apart, since each one
			// deletes its whole folder on Dispose.
			_folder = Path.Combine(Path.GetTempPath(), "dav" + Guid.NewGuid().ToString("N"));
			Root = Path.Combine(_folder, "dav");
			Directory.CreateDirectory(Path.Combine(Root, "reports", "sub"));
			File.WriteAllText(Path.Combine(Root, "reports", "sub", "old.txt"), "old");
			Directory.CreateDirectory(Path.Combine(_folder, "lock"));
			// The config runs httpd as User nobody, so the served tree and the DavLockDB folder
			// must belong to that user or PUT, MKCOL and locking fail.
			Run("chown", "-R nobody \"" + Root + "\" \"" + Path.Combine(_folder, "lock") + "\"");
			// openssl passwd -apr1 prints an Apache MD5 hash. Trim drops its newline, which gives
			// the "user:hash" line that AuthUserFile reads.
			File.WriteAllText(Path.Combine(_folder, "passwd"), "davuser:" + Run("openssl", "passwd -apr1 davpass").Trim() + "\n");
			File.WriteAllText(Path.Combine(_folder, "language.lua"),
				"function fixup(r)\n  r.headers_out['Content-Language'] = 'en'\n  return apache2.DECLINED\nend\n");

			// Binding to port 0 lets the OS pick a free port. The listener is stopped again at
			// once so httpd can bind the same port.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			string modules = "/usr/lib/apache2/modules/";
			string conf = Path.Combine(_folder, "httpd.conf");
			File.WriteAllText(conf, string.Join("\n", new[]
			{
				"ServerRoot \"" + _folder + "\"",
				"DefaultRuntimeDir \"" + _folder + "\"",
				"PidFile \"" + _folder + "/httpd.pid\"",
				"Listen 127.0.0.1:" + Port,
				"ServerName 127.0.0.1",
				"User nobody",
				"Group nogroup",
				"ErrorLog \"" + _folder + "/error.log\"",
				"LoadModule mpm_prefork_module " + modules + "mod_mpm_prefork.so",
				"LoadModule authz_core_module " + modules + "mod_authz_core.so",
				"LoadModule authz_user_module " + modules + "mod_authz_user.so",
				"LoadModule authn_core_module " + modules + "mod_authn_core.so",
				"LoadModule authn_file_module " + modules + "mod_authn_file.so",
				"LoadModule auth_basic_module " + modules + "mod_auth_basic.so",
				"LoadModule mime_module " + modules + "mod_mime.so",
				"LoadModule dav_module " + modules + "mod_dav.so",
				"LoadModule dav_fs_module " + modules + "mod_dav_fs.so",
				"LoadModule lua_module " + modules + "mod_lua.so",
				"TypesConfig /etc/mime.types",
				"DocumentRoot \"" + Root + "\"",
				"DavLockDB \"" + _folder + "/lock/DavLock\"",
				"LuaHookFixups \"" + _folder + "/language.lua\" fixup",
				"<Directory \"" + Root + "\">",
				"  Dav On",
				"  AuthType Basic",
				"  AuthName dav",
				"  AuthBasicProvider file",
				"  AuthUserFile \"" + _folder + "/passwd\"",
				"  Require valid-user",
				"</Directory>",
				""
			}));
			_httpd = Process.Start(new ProcessStartInfo("/usr/sbin/apache2", "-f \"" + conf + "\" -DNO_DETACH") { UseShellExecute = false });
			// Polls every 100 ms, giving up after 100 tries (about ten seconds) or as soon as
			// httpd has exited. The failure message carries error.log so a bad config shows its
			// cause.
			for (int i = 0; !Accepts(); i++)
			{
				if (i == 100 || _httpd.HasExited)
					throw new InvalidOperationException("httpd did not start: " + File.ReadAllText(Path.Combine(_folder, "error.log")));
				Thread.Sleep(100);
			}

			string repository = File.ReadAllText(Path.Combine(Repo.Data, "repository.xml")).Replace("  <Folder Path=\"/Shared/Reports\">",
				"  <WebDavServer Uri=\"" + Url("") + "\" ProxyUri=\"\" Domain=\"NoLogins DavAuth\"/>\n" +
				"  <WebDavServer Uri=\"http://localhost:" + Port + "/\" ProxyUri=\"" + Url("") + "\" Domain=\"DavAuth\"/>\n" +
				"  <Folder Path=\"/Shared/Reports\">");
			RepositoryFile = Path.Combine(Repo.Data, "dav-repository.xml");
			File.WriteAllText(RepositoryFile, repository);
		}

		internal string Url(string path)
		{
			return "http://127.0.0.1:" + Port + "/" + path;
		}

		/// <summary>
		/// Any SocketException, such as a refused connection while httpd is still starting, counts
		/// as not ready yet.
		/// </summary>
		private bool Accepts()
		{
			try
			{
				using (TcpClient client = new TcpClient())
				{
					client.Connect(IPAddress.Loopback, Port);
					return true;
				}
			}
			catch (SocketException)
			{
				return false;
			}
		}

		private static string Run(string file, string arguments)
		{
			using (Process p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
			{
				// Reading all of standard output before WaitForExit keeps a child that writes a
				// lot from blocking on a full pipe.
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return output;
			}
		}

		public void Dispose()
		{
			if (!_httpd.HasExited)
			{
				// SIGTERM is sent through the kill command. The wait is capped at ten seconds, and
				// the folder is deleted whether or not httpd has exited by then.
				Run("kill", "-TERM " + _httpd.Id);
				_httpd.WaitForExit(10000);
			}
			Directory.Delete(_folder, true);
		}
	}
}
