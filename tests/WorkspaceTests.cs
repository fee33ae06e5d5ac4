/*
 * Runs stored processes hosted on workspace servers and checks how prompt text is quoted into
 * macros, archived and transient packages, a spawned run and the OlderWks variant. It also covers
 * reading the log in its three formats and aborting a long program. Archive runs write their
 * package into a fresh temporary folder, and the tests compare the file contents.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using GARRETRA;
using GARRETRA.BI.StoredProcessService;
using GARRETRA.BI.StoredProcessService.Exec;
using Xunit;
using Status = GARRETRA.BI.StoredProcessService.Exec.Execution.ExecutionStatusOptions;
using LogFormat = GARRETRA.BI.StoredProcessService.Exec.Execution.GARRETRALogFormatOptions;

namespace Tests
{
	public class WorkspaceTests
	{
		[Fact]
		public void RunsOnAWorkspaceServerWithQuotedPrompts()
		{
			string folder = Repo.NewFolder() + "/";
			StoredProcess sp = Repo.Load("WksReport");
			// NOTE holds %, &, ;, both quote kinds and a CRLF; the expected file shows each
			// special character wrapped in %nrstr, with % added before % and the quotes, and the
			// CRLF turned into a space.
			sp.SetPromptValue("NOTE", "50% & more; it's \"x\"\r\nnext");
			sp.SetPromptValue("_RESULT", "PACKAGE_TO_ARCHIVE");
			sp.SetPromptValue("_ARCHIVE_PATH", folder);
			sp.SetPromptValue("_ARCHIVE_NAME", "wks.pkg");
			using (Execution run = sp.Execute())
			{
				Assert.Equal(Status.Finished, run.ExecutionStatus);
				Assert.Equal(ResultType.ArchivePackage, run.ResultType);
				Assert.NotNull(run.ResultPackage);
				// A workspace run offers no _WEBOUT reader.
				Assert.Throws<NotSupportedException>(() => run.SelectStreamReader("_WEBOUT"));
			}
			Assert.Equal("Note=50%nrstr(%%) %nrstr(&) more%nrstr(;) it%nrstr(%')s %nrstr(%\")x%nrstr(%\") next\nProgram=/Shared/Reports/WksReport\n",
				File.ReadAllText(folder + "wks.pkg"));

			using (Execution run = Repo.Load("Spawned").BeginExecute())
				Assert.Equal(Status.Finished, run.WaitForCompletion());

			StoredProcess older = Repo.Load("OlderWks");
			older.SetPromptValue("NOTE", "West and East");
			older.SetPromptValue("_RESULT", "PACKAGE_TO_ARCHIVE");
			older.SetPromptValue("_ARCHIVE_PATH", folder);
			older.SetPromptValue("_ARCHIVE_NAME", "older.pkg");
			// The OlderWks run is disposed at once, and plain text without special characters
			// reaches the package unchanged.
			older.Execute().Dispose();
			Assert.Equal("Note=West and East\nProgram=/Shared/Reports/OlderWks\n", File.ReadAllText(folder + "older.pkg"));
		}

		[Fact]
		public void ReturnsThePackageTheRunHandedBack()
		{
			using (Execution run = Repo.Load("WksReport").BeginExecute())
			{
				// With no _RESULT, WksReport gives a TransientPackage that is returned as the same
				// instance each time.
				Assert.Equal(ResultType.TransientPackage, run.ResultType);
				ResultPackage package = run.ResultPackage;
				Assert.NotNull(package);
				Assert.Same(package, run.ResultPackage);
			}
		}

		[Fact]
		public void FlushesTheWorkspaceLog()
		{
			using (Execution run = Repo.Load("WksReport").Execute())
			{
				// A request for 1 line in HTML returns that line wrapped in opening and closing
				// lines, with & escaped.
				Assert.Equal(new[] { "<body bgcolor=white><font color=black><pre>", "Note=&amp;NOTE\n", "</pre></font></body>" },
					run.GetGARRETRALog(1, LogFormat.HTML));
				// The test expects each call to continue after the lines the previous call
				// returned, so the plain-text call finds nothing left.
				Assert.Equal(new[] { "d Program=&_PROGRAM\n" }, run.GetGARRETRALog(100, LogFormat.GARRETRAColumnTagged));
				Assert.Empty(run.GetGARRETRALog(100, LogFormat.PlainText));
			}
		}

		[Fact]
		public void AbortsAWorkspaceRun()
		{
			// A million-line program keeps the run Running after 200 ms, which gives Abort
			// something to end.
			File.WriteAllText(Path.Combine(Repo.Data, "programs", "long.sas"),
				string.Concat(Enumerable.Repeat("line &NOTE\n", 1000000)));
			Execution run = Repo.Load("Long").BeginExecute();
			System.Threading.Thread.Sleep(200);
			Assert.Equal(Status.Running, run.ExecutionStatus);
			run.Abort();
			Assert.Equal(Status.Error, run.WaitForCompletion());
			Assert.NotNull(run.Error);
			run.Dispose();
		}
	}
}
