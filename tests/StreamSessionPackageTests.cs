/*
 * Drives runs that move data through cache streams, keep state in sessions and return result
 * packages. Stored processes declare writer and reader streams before BeginExecute; the test then
 * writes input, closes it and reads output through the Execution. Session tests start a run that
 * returns a SessionId and then run again against it. Package tests read archived output from files
 * named by macros or prompts. The helpers read in small chunks and write from a non-zero offset so
 * that the partial-read and offset paths of the streams are exercised.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Threading;
using GARRETRA;
using GARRETRA.BI.StoredProcessService;
using GARRETRA.BI.StoredProcessService.Exec;
using GARRETRA.BI.StoredProcessService.IO;
using Xunit;
using Status = GARRETRA.BI.StoredProcessService.Exec.Execution.ExecutionStatusOptions;
using ExecutionContext = GARRETRA.BI.StoredProcessService.Exec.ExecutionContext;

namespace Tests
{
	public class StreamSessionPackageTests
	{
		/// <summary>
		/// The 5-byte buffer forces many partial reads, and the loop stops at the first read that
		/// returns 0.
		/// </summary>
		static string ReadToEnd(Stream s)
		{
			MemoryStream all = new MemoryStream();
			byte[] buffer = new byte[5];
			int n;
			while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
				all.Write(buffer, 0, n);
			return Encoding.UTF8.GetString(all.ToArray());
		}

		static void Write(Stream s, string text)
		{
			// The leading "." is skipped by starting at offset 1, so exactly the UTF-8 bytes of
			// text are written.
			byte[] bytes = Encoding.UTF8.GetBytes("." + text);
			s.Write(bytes, 1, bytes.Length - 1);
		}

		static string Macro(Execution run, string name)
		{
			string[] values;
			run.GetNamedMacroValues(new[] { name }, out values);
			return values[0];
		}

		[Fact]
		public void StreamsInputAndOutput()
		{
			StoredProcess sp = Repo.Load("Streamer");
			sp.SetPromptValue("_RESULT", "STREAM");
			sp.CreateStreamWriter("INPUT", false, "text/plain");
			// The reader is declared with true, and Rewind later works on it, while a _WEBOUT
			// reader that is not declared this way refuses Rewind.
			sp.CreateStreamReader("_WEBOUT", true);
			using (Execution run = sp.BeginExecute())
			{
				GARRETRACacheWriterStream input = run.SelectStreamWriter("INPUT");
				Write(input, "hello");
				input.SetHeaderValue("X-Test", "1");
				// One name with no values is refused by SetHeaders, whereas SetHeaderValue above
				// is accepted after the data.
				Assert.Throws<NotSupportedException>(() => input.SetHeaders(new[] { "B" }, new string[0]));
				input.Close();

				GARRETRACacheReaderStream output = run.SelectStreamReader("_WEBOUT");
				string text = ReadToEnd(output);
				// OTHER was never declared, so &OTHER stays unresolved, and REGION shows its
				// default of East.
				Assert.Equal("Input=hello Other=&OTHER\nRegion=East\n", text);
				Assert.Equal(Status.Finished, run.WaitForCompletion());
				Assert.Equal("text/plain", output.ContentType);
				// The header is found under "x-test" only when the second argument is true, so
				// that flag allows a match that ignores case.
				Assert.Null(output.GetHeaderValue("x-test", false));
				Assert.Equal("1", output.GetHeaderValue("x-test", true));
				// Rewind replays the same text in full.
				output.Rewind();
				Assert.Equal(text, ReadToEnd(output));
			}
		}

		[Fact]
		public void DeclaredStreamsReachTheRun()
		{
			StoredProcess sp = Repo.Load("Streamer");
			sp.SetPromptValue("_RESULT", "STREAM");
			sp.CreateStreamWriter("INPUT");
			StringDictionary headers = new StringDictionary();
			headers.Add("Content-Type", "text/html");
			// The Content-Type entry in the headers becomes the writer's ContentType.
			sp.CreateStreamWriter("OTHER", true, headers);
			sp.CreateStreamReader("COPY");
			using (Execution run = sp.BeginExecute())
			{
				Assert.Equal("text/html", run.SelectStreamWriter("OTHER").ContentType);
				Write(run.SelectStreamWriter("INPUT"), "in");
				run.SelectStreamWriter("INPUT").Close();
				Write(run.SelectStreamWriter("OTHER"), "other");
				run.SelectStreamWriter("OTHER").Close();
				// Both declared inputs are substituted into the copy that the reader returns.
				Assert.Equal("Input=in Other=other\nRegion=East\n", ReadToEnd(run.SelectStreamReader("COPY")));
				run.WaitForCompletion();
			}

			// An empty name is refused with ArgumentNullException.
			Assert.Throws<ArgumentNullException>(() => sp.CreateStreamReader(""));
		}

		[Fact]
		public void RefusesMisusedStreams()
		{
			StoredProcess sp = Repo.Load("Streamer");
			sp.SetPromptValue("_RESULT", "STREAM");
			sp.CreateStreamWriter("INPUT");
			using (Execution run = sp.BeginExecute())
			{
				// Undeclared names are refused with a message for each direction; _WEBOUT can
				// still be selected below although it was not created.
				Assert.Equal("NOPE not defined as a reader stream", Assert.Throws<NotSupportedException>(() => run.SelectStreamReader("NOPE")).Message);
				Assert.Equal("NOPE not defined as a writer stream", Assert.Throws<NotSupportedException>(() => run.SelectStreamWriter("NOPE")).Message);
				GARRETRACacheWriterStream input = run.SelectStreamWriter("INPUT");
				GARRETRACacheReaderStream output = run.SelectStreamReader("_WEBOUT");
				// An offset equal to the length is refused, and offset 1 plus count 2 gives 3,
				// which is past a 2-byte buffer.
				Assert.Equal("Buffer is too small for given offset (buffer length 2, offset 2)",
					Assert.Throws<NotSupportedException>(() => input.Write(new byte[2], 2, 1)).Message);
				Assert.Equal("Buffer is too small for given offset and count (buffer length 2, offset 1, count 2)",
					Assert.Throws<NotSupportedException>(() => output.Read(new byte[2], 1, 2)).Message);
				Assert.Equal("Rewinding is not supported unless the stream is multipass", Assert.Throws<NotSupportedException>(() => output.Rewind()).Message);
				input.Close();
				run.WaitForCompletion();
			}
		}

		/// <summary>
		/// The run is disposed, but KeepConnectedAfterExecute keeps its session available to the
		/// callers that use the returned id.
		/// </summary>
		static string StartSession(string timeout)
		{
			StoredProcess first = Repo.Load("Session");
			first.SetPromptValue("COUNTER", "0");
			first.SetPromptValue("TIMEOUT", timeout);
			using (Execution run = first.Execute())
			{
				Assert.False(string.IsNullOrEmpty(run.SessionId));
				Assert.True(run.ExecutionContext.KeepConnectedAfterExecute);
				return run.SessionId;
			}
		}

		[Fact]
		public void SessionsKeepTheirVariables()
		{
			string id = StartSession("600");
			StoredProcess again = Repo.Load("Session");
			// SessionId is set before ExecutionContext is read, so the context carries a Workspace
			// for that session.
			again.SessionId = id;
			ExecutionContext context = again.ExecutionContext;
			Assert.NotNull(context.Workspace);
			using (Execution run = again.Execute(context))
				Assert.Equal("011", Macro(run, "COUNTER"));
			StoredProcess.DeleteSession(id);
			// After DeleteSession, the string overload of Execute refuses the id.
			Assert.Equal("Invalid Session Id: " + id, Assert.Throws<NotSupportedException>(() => again.Execute(id)).Message);
		}

		[Fact]
		public void SessionsTimeOut()
		{
			string id = StartSession("1");
			// A TIMEOUT of "1" has expired after a 1.5 s sleep, so the run with this id is refused
			// as timed out.
			Thread.Sleep(1500);
			NotSupportedException e = Assert.Throws<NotSupportedException>(() => Repo.Load("Session").Execute(id));
			Assert.Equal("This session (" + id + ") has timed out", e.Message);
		}

		[Fact]
		public void ReturnsTheArchivedPackage()
		{
			StoredProcess sales = Repo.Load("Sales");
			using (Execution run = sales.BeginExecute())
			{
				Write(run.SelectStreamWriter("INDATA"), "a,b");
				run.SelectStreamWriter("INDATA").Close();
				// With no _RESULT, Sales gives a TransientPackage, and ResultPackage returns the
				// same instance each time it is read.
				Assert.Equal(ResultType.TransientPackage, run.ResultType);
				ResultPackage package = run.ResultPackage;
				Assert.Same(package, run.ResultPackage);
				// The _ARCHIVE_FULLPATH macro names the file that holds the package contents.
				Assert.Equal("Region=East Factor=1.5\na,b\n", File.ReadAllText(Macro(run, "_ARCHIVE_FULLPATH")));
			}

			string folder = Repo.NewFolder() + "/";
			StoredProcess named = Repo.Load("Status");
			named.SetPromptValue("_RESULT", "PACKAGE_TO_ARCHIVE");
			named.SetPromptValue("_ARCHIVE_PATH", folder);
			named.SetPromptValue("_ARCHIVE_NAME", "sales.pkg");
			// Status refuses package results even when archive settings are supplied.
			Assert.Equal("Prompts have _RESULT set to 'PACKAGE_TO_...', but the stored process does not return packages", Assert.Throws<NotSupportedException>(() => named.Execute()).Message);

			StoredProcess streamer = Repo.Load("Streamer");
			streamer.SetPromptValue("_RESULT", "PACKAGE_TO_ARCHIVE");
			streamer.SetPromptValue("_ARCHIVE_PATH", folder);
			streamer.SetPromptValue("_ARCHIVE_NAME", "sales.pkg");
			// No streams are declared here, so Execute runs synchronously and writes the package
			// to folder plus name, leaving &INPUT and &OTHER unresolved.
			Execution archived = streamer.Execute();
			Assert.Equal(ResultType.ArchivePackage, archived.ResultType);
			Assert.NotNull(archived.ResultPackage);
			Assert.Equal("Input=&INPUT Other=&OTHER\nRegion=East\n", File.ReadAllText(folder + "sales.pkg"));
			archived.Dispose();
			// A second Dispose is tolerated.
			archived.Dispose();
		}

		[Fact]
		public void OnlyPackageResultsHaveAPackage()
		{
			// Status returns a non-package result, so reading ResultPackage throws.
			using (Execution run = Repo.Load("Status").Execute())
				Assert.Equal("Result is not an Archive or Transient package, there is no results package to return",
					Assert.Throws<NotSupportedException>(() => run.ResultPackage).Message);        }
	}
}
