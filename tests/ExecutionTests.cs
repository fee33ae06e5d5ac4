/*
 * Tests runs of stored processes loaded through Repo, covering synchronous Execute, threaded
 * BeginExecute with WaitForCompletion and the ExecutionComplete event, failure and abort paths,
 * typed output parameters, log formats, condition codes and disposal. Each test loads a fresh
 * StoredProcess, starts an Execution and reads results back through macros, the log or output
 * parameters. Most runs sit in using blocks so that Dispose ends them. Runs of Sales declare an
 * INDATA source, so the tests start them with BeginExecute and close the INDATA writer before
 * waiting for Finished.
 */
using System;
using System.Linq;
using System.Threading;
using GARRETRA.BI.StoredProcessService;
using GARRETRA.BI.StoredProcessService.Exec;
using GARRETRA.BI.StoredProcessService.IO;
using GARRETRA.BI.StoredProcessService.OutputParameters;
using Xunit;
using Status = GARRETRA.BI.StoredProcessService.Exec.Execution.ExecutionStatusOptions;
using ExecutionContext = GARRETRA.BI.StoredProcessService.Exec.ExecutionContext;
using LogFormat = GARRETRA.BI.StoredProcessService.Exec.Execution.GARRETRALogFormatOptions;

namespace Tests
{
	public class ExecutionTests
	{
		/// <summary>
		/// Wraps the out-parameter form of GetNamedMacroValues so a test can compare values inline;
		/// the assertions rely on values coming back in the same order as the names.
		/// </summary>
		static string[] Macros(Execution run, params string[] names)
		{
			string[] values;
			run.GetNamedMacroValues(names, out values);
			return values;
		}

		[Fact]
		public void RunsSynchronously()
		{
			StoredProcess sp = Repo.Load("Status");
			sp.SetPromptValue("REGION", "West");
			// Status declares no writer streams, so Execute runs it to the end before returning
			// and the status is already Finished inside the block.
			using (Execution run = sp.Execute())
			{
				Assert.Equal(Status.Finished, run.ExecutionStatus);
				// The REGION prompt set above flows into TEXT, while no prompt here sets
				// _METAPERSON.
				Assert.Equal(new[] { "done for West", "Jane Doe" }, Macros(run, "TEXT", "_METAPERSON"));
			}
			// ClientName is set before the ExecutionContext is taken, which makes _CLIENT begin
			// with "Reports; "; the text after the separator is not checked.
			sp.ClientName = "Reports";
			using (Execution run = sp.Execute(sp.ExecutionContext))
				Assert.StartsWith("Reports; ", Macros(run, "_CLIENT")[0]);
			// The cast selects the ExecutionContext overload, because a bare null would be
			// ambiguous with Execute(string), the session overload.
			Assert.Throws<ArgumentNullException>(() => sp.Execute((ExecutionContext)null));

			StoredProcess withInput = Repo.Load("Sales");
			// Sales has an INDATA data source, so a synchronous Execute is refused even when an
			// explicit context is passed.
			Assert.Equal("It is invalid to attempt a synchronous Execute",
				Assert.Throws<InvalidOperationException>(() => withInput.Execute(withInput.ExecutionContext)).Message);
		}

		[Fact]
		public void RunsOnAThread()
		{
			StoredProcess sp = Repo.Load("Sales");
			using (Execution run = sp.BeginExecute())
			{
				Status? completed = null;
				string totalInHandler = null;
				// The handler is attached after BeginExecute and still fires, because the run
				// cannot finish until INDATA is closed below; reading TOTAL inside it checks that
				// macros are readable when the event is raised.
				run.ExecutionComplete += (s, e) => { completed = e.ExecutionStatus; totalInHandler = Macros(run, "TOTAL")[0]; };
				// The 50 ms wait times out and returns the current status, which is still Running
				// while no input has been closed.
				Assert.Equal(Status.Running, run.WaitForCompletion(50));
				run.SelectStreamWriter("INDATA").Close();
				Assert.Equal(Status.Finished, run.WaitForCompletion(TimeSpan.FromSeconds(30)));
				Assert.Equal(Status.Finished, completed);
				Assert.Equal("42", totalInHandler);
				// TOTAL stays readable after completion and matches the value seen in the handler.
				Assert.Equal("42", Macros(run, "TOTAL")[0]);
			}
		}

		[Fact]
		public void AMissingProgramEndsInError()
		{
			using (Execution run = Repo.Load("Missing").BeginExecute())
			{
				// A missing program does not make BeginExecute throw; the run ends in Error
				// instead.
				Assert.Equal(Status.Error, run.WaitForCompletion());
				Assert.NotNull(run.Error);
				// Asking for the log of a failed run throws the very exception stored in Error.
				Assert.Same(run.Error, Assert.ThrowsAny<Exception>(() => run.GetGARRETRALog(10, LogFormat.PlainText)));
			}
		}

		[Fact]
		public void AbortEndsARunWaitingForItsInput()
		{
			// Disposing a running run aborts it and waits for its thread (a few times: it is a race).
			for (int i = 0; i < 5; i++)
			{
				// Streamer gets an INDATA writer that is never written or closed, so the run stays
				// blocked on its input until it is disposed.
				StoredProcess streamer = Repo.Load("Streamer");
				streamer.CreateStreamWriter("INDATA");
				Execution disposed = streamer.BeginExecute();
				// NotStarted is the starting value, so the assertion can tell a missing event
				// apart from one that reported Error.
				Status completed = Status.NotStarted;
				disposed.ExecutionComplete += (s, e) => completed = e.ExecutionStatus;
				Thread.Sleep(100);
				// Dispose returns only after the thread has ended and the handler has run, so
				// completed is read without any further wait.
				disposed.Dispose();
				Assert.Equal(Status.Error, completed);
			}

			Execution run = Repo.Load("Sales").BeginExecute();
			Thread.Sleep(100);
			// An explicit Abort on a run that is waiting for INDATA ends it in Error with Error
			// set, just as Dispose does above.
			run.Abort();
			Assert.Equal(Status.Error, run.WaitForCompletion(TimeSpan.FromSeconds(30)));
			Assert.NotNull(run.Error);
			run.Dispose();
		}

		[Fact]
		public void ReadsTypedOutputParameters()
		{
			using (Execution run = Repo.Load("Status").Execute())
			{
				// The mixed-case name "Count" still finds the value 42, and the cast gives access
				// to the typed view.
				Assert.Equal(42, ((OutputParameter<int>)run.GetOutputParameter("Count")).TypedValue);
				Assert.Equal(new DateTime(2020, 1, 1, 10, 30, 0), ((OutputParameter<DateTime>)run.GetOutputParameter("STAMP")).TypedValue);
				// BADCOUNT exists but its value does not convert, so TypedValueValid is false and
				// nothing is thrown; an undefined name returns null.
				Assert.False(run.GetOutputParameter("BADCOUNT").TypedValueValid);
				Assert.Null(run.GetOutputParameter("NOPE"));
			}
		}

		[Fact]
		public void FormatsTheLog()
		{
			using (Execution run = Repo.Load("Status").Execute())
			{
				string[] html = run.GetGARRETRALog(100, LogFormat.HTML);
				// HTML escapes markup, and an "&amp;" already present in the log is escaped a
				// second time into "&amp;amp;".
				Assert.Equal("&lt;b&gt;&amp;amp; done&lt;/b&gt;\n", html[10]);
				// PlainText lines end with Environment.NewLine, while the HTML and column-tagged
				// lines keep "\n".
				Assert.Equal("%let COUNT=42;" + Environment.NewLine, run.GetGARRETRALog(2, LogFormat.PlainText)[1]);
				// Column-tagged output prefixes each line with a tag column ("d " here) and keeps
				// the source text with &REGION unresolved.
				Assert.Equal("d %let TEXT=done for &REGION;\n", run.GetGARRETRALog(1, LogFormat.GARRETRAColumnTagged).Single());
				// A value outside the enum is refused with NotSupportedException.
				Assert.Throws<NotSupportedException>(() => run.GetGARRETRALog(1, (LogFormat)9));
			}
		}

		[Fact]
		public void ReportsTheConditionCode()
		{
			using (Execution run = Repo.Load("Status").Execute())
				Assert.Equal(4, run.GARRETRAConditionCode);
			using (Execution run = Repo.Load("Sales").BeginExecute())
			{
				run.SelectStreamWriter("INDATA").Close();
				// The code is read right after INDATA is closed, with no explicit wait, and is 0
				// here against the 4 that Status reports.
				Assert.Equal(0, run.GARRETRAConditionCode);
			}
		}

		[Fact]
		public void DisposeClosesStreamsAndContext()
		{
			Execution run = Repo.Load("Sales").BeginExecute();
			GARRETRACacheWriterStream input = run.SelectStreamWriter("INDATA");
			GARRETRACacheReaderStream output = run.SelectStreamReader("_WEBOUT");
			input.Close();
			run.WaitForCompletion();
			run.Dispose();
			// Streams taken from a run become unusable after Dispose, each with its own message;
			// the second Dispose below must not throw.
			Assert.Equal("The writer has been closed.", Assert.Throws<NotSupportedException>(() => input.Write(new byte[1], 0, 1)).Message);
			Assert.Equal("The reader has been closed.", Assert.Throws<NotSupportedException>(() => output.Read(new byte[1], 0, 1)).Message);
			run.Dispose();
		}
	}
}
