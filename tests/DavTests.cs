/*
 * Runs the Publisher stored process against the DavServer fixture, which xUnit builds once and
 * shares across this class's tests. Checks the resulting WebDAV package: order and type of
 * entries, file URI, content, content type, and the language set by the fixture's Lua hook. Also
 * checks the errors for a collection's stream and a deleted file, and that credentials and proxy
 * come from the repository when none are given. Further cases cover a wrong password and a new
 * package instance in a 32-hex-digit subcollection.
 */
using System;
using System.IO;
using System.Linq;
using GARRETRA.BI.AuthenticationService.ClientUserContext;
using GARRETRA.BI.StoredProcessService;
using GARRETRA.BI.StoredProcessService.Exec;
using Xunit;
using Status = GARRETRA.BI.StoredProcessService.Exec.Execution.ExecutionStatusOptions;

namespace Tests
{
	public class DavTests : IClassFixture<DavServer>
	{
		private readonly DavServer _dav;

		public DavTests(DavServer dav)
		{
			_dav = dav;
		}

		/// <summary>
		/// Extra prompts are read as name, value pairs, so an odd count throws at prompts[i + 1].
		/// The user "jdoe" is the name the published text reports back.
		/// </summary>
		Execution Publish(string collection, params string[] prompts)
		{
			StoredProcess sp = new StoredProcess(new UserContext(_dav.RepositoryFile, "jdoe"), "/Shared/Reports/Publisher");
			sp.SetPromptValue("_RESULT", "PACKAGE_TO_WEBDAV");
			sp.SetPromptValue("_COLLECTION_URL", collection);
			for (int i = 0; i < prompts.Length; i += 2)
				sp.SetPromptValue(prompts[i], prompts[i + 1]);
			return sp.Execute();
		}

		static string Read(Stream s)
		{
			using (StreamReader r = new StreamReader(s))
				return r.ReadToEnd();
		}

		[Fact]
		public void PublishesToWebDav()
		{
			using (Execution run = Publish(_dav.Url("reports/"), "_HTTP_USER", "davuser", "_HTTP_PASSWORD", "davpass"))
			{
				Assert.Equal(Status.Finished, run.ExecutionStatus);
				Assert.Equal(ResultType.WebDAV, run.ResultType);
				WebDAVEntry[] entries = run.WebDAVPackage.Entries();
				// The preloaded subcollection is expected ahead of the published file, so
				// entries[0] is the collection and entries[1] is the file.
				Assert.Equal(new[] { WebDAVEntry.Type.Collection, WebDAVEntry.Type.File }, entries.Select(e => e.EntryType).ToArray());

				WebDAVEntry file = entries[1];
				Assert.Equal(_dav.Url("reports/publish.txt"), file.URI);
				Assert.Equal("Published by jdoe\n", Read(file.GetStream));
				Assert.Equal("text/plain", file.ContentType);
				Assert.Equal("en", file.ContentLanguage);

				WebDAVEntry sub = entries[0];
				Assert.Equal(_dav.Url("reports/sub/old.txt"), sub.Entries().Single().URI);
				Assert.Equal("This entry (" + sub.URI + ") represents a collection, not a file",
					Assert.Throws<InvalidOperationException>(() => sub.GetStream).Message);

				// Removes the published file straight from the served folder on disk. The entry
				// still holds its URI, so the next GetStream must report it as not found.
				File.Delete(Path.Combine(_dav.Root, "reports", "publish.txt"));
				Assert.Equal("The file '" + file.URI + "' was not found.", Assert.Throws<IOException>(() => file.GetStream).Message);
			}
		}

		[Fact]
		public void TakesCredentialsFromTheRepository()
		{
			// No trailing slash and no credentials are given. The run must still finish and take
			// davuser from the repository entry for this server, which has no proxy.
			using (Execution run = Publish(_dav.Url("reports")))
			{
				Assert.Equal(Status.Finished, run.ExecutionStatus);
				string[] values;
				run.GetNamedMacroValues(new[] { "_HTTP_USER", "_HTTP_PROXY_URL" }, out values);
				Assert.Equal(new[] { "davuser", "" }, values);
				Assert.Equal("publish.txt", Path.GetFileName(run.WebDAVPackage.Entries().Last().URI));
			}

			// The second server is reached through its proxy, which is the first one.
			using (Execution run = Publish("http://localhost:" + _dav.Port + "/reports/"))
			{
				string[] values;
				run.GetNamedMacroValues(new[] { "_HTTP_PROXY_URL" }, out values);
				Assert.Equal(_dav.Url(""), values[0]);
				Assert.Equal(Status.Finished, run.ExecutionStatus);
			}

			// A wrong password ends the run in error, and the package then has no entries to list.
			using (Execution run = Publish(_dav.Url("reports/"), "_HTTP_USER", "davuser", "_HTTP_PASSWORD", "wrong"))
			{
				Assert.Equal(Status.Error, run.ExecutionStatus);
				Assert.ThrowsAny<Exception>(() => run.WebDAVPackage.Entries());
			}
		}

		[Fact]
		public void PublishesANewPackageInstance()
		{
			// With a new package instance, the single file lands in a subcollection named by 32
			// lowercase hex digits under reports/.
			using (Execution run = Publish(_dav.Url("reports"), "_CREATE_NEW_PACKAGE_INSTANCE", "TRUE"))
				Assert.Matches("^" + _dav.Url("reports/") + "[0-9a-f]{32}/publish.txt$", run.WebDAVPackage.Entries().Single().URI);
		}

		[Fact]
		public void OnlyWebDavResultsHaveAWebDavPackage()
		{
			using (Execution run = Repo.Load("Status").Execute())
				Assert.Equal("Result is not a WebDAV package", Assert.Throws<NotSupportedException>(() => run.WebDAVPackage).Message);
		}
	}
}
