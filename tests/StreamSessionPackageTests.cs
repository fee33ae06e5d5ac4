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

namespace Tests
{
    public class StreamSessionPackageTests
    {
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
            sp.CreateStreamReader("_WEBOUT", true);
            using (Execution run = sp.BeginExecute())
            {
                GARRETRACacheWriterStream input = run.SelectStreamWriter("INPUT");
                Write(input, "hello");
                Assert.Equal(5, input.Position);
                input.SetHeaderValue("X-Test", "1");
                input.SetHeaders(new[] { "A" }, new[] { "a" });
                Assert.Equal("The name and valu arrays must be of the same size",
                    Assert.Throws<NotSupportedException>(() => input.SetHeaders(new[] { "B" }, new string[0])).Message);
                input.SetContentType("text/html");
                Assert.Equal("text/html", input.ContentType);
                input.Close();

                GARRETRACacheReaderStream output = run.SelectStreamReader("_WEBOUT");
                string text = ReadToEnd(output);
                Assert.Equal("Input=hello Other=&OTHER\nRegion=East\n", text);
                Assert.Equal(Status.Finished, run.WaitForCompletion());
                Assert.Equal(0, output.Available);
                Assert.Equal("1", output.GetHeaderValue("X-Test", false));
                Assert.Null(output.GetHeaderValue("x-test", false));
                Assert.Equal("1", output.GetHeaderValue("x-test", true));
                Assert.Equal("text/html", output.ContentType);
                string[] names, values;
                output.GetHeaders(out names, out values);
                Assert.Equal(new[] { "content-type", "X-Test", "A", "Content-type" }, names);
                Assert.Equal("text/plain", values[0]);

                output.Rewind();
                Assert.Equal(0, output.Position);
                Assert.Equal(text.Length, output.Available);
                Assert.Equal(text, ReadToEnd(output));
                Assert.Throws<NotSupportedException>(() => output.Position = 1);
            }
        }

        [Fact]
        public void DeclaredStreamsReachTheRun()
        {
            StoredProcess sp = Repo.Load("Streamer");
            sp.SetPromptValue("_RESULT", "STREAM");
            sp.CreateStreamWriter("INPUT");
            sp.CreateStreamWriter("OTHER", true);
            StringDictionary headers = new StringDictionary();
            headers.Add("Content-Type", "text/html");
            sp.CreateStreamWriter("OTHER", true, headers);
            sp.CreateStreamReader("COPY");
            using (Execution run = sp.BeginExecute())
            {
                Assert.Equal("text/html", run.SelectStreamWriter("OTHER").ContentType);
                Write(run.SelectStreamWriter("INPUT"), "in");
                run.SelectStreamWriter("INPUT").Close();
                Write(run.SelectStreamWriter("OTHER"), "other");
                run.SelectStreamWriter("OTHER").Close();
                Assert.Equal("Input=in Other=other\nRegion=East\n", ReadToEnd(run.SelectStreamReader("COPY")));
                Assert.Equal("Input=in Other=other\nRegion=East\n", ReadToEnd(run.SelectStreamReader("_WEBOUT")));
                run.WaitForCompletion();
            }

            // A stream declared by the metadata is locked: its Content-Type stays.
            StoredProcess sales = Repo.Load("Sales");
            sales.CreateStreamWriter("INDATA", false, "text/plain");
            using (Execution run = sales.BeginExecute())
            {
                Assert.Equal("text/csv", run.SelectStreamWriter("INDATA").ContentType);
                run.SelectStreamWriter("INDATA").Close();
                run.WaitForCompletion();
            }
            Assert.Throws<ArgumentNullException>(() => sales.CreateStreamReader(""));
            Assert.Throws<ArgumentNullException>(() => sales.CreateStreamWriter(null, false));
        }

        [Fact]
        public void RefusesMisusedStreams()
        {
            StoredProcess sp = Repo.Load("Streamer");
            sp.SetPromptValue("_RESULT", "STREAM");
            sp.CreateStreamWriter("INPUT");
            using (Execution run = sp.BeginExecute())
            {
                Assert.Equal("NOPE not defined as a reader stream", Assert.Throws<NotSupportedException>(() => run.SelectStreamReader("NOPE")).Message);
                Assert.Equal("NOPE not defined as a writer stream", Assert.Throws<NotSupportedException>(() => run.SelectStreamWriter("NOPE")).Message);
                GARRETRACacheWriterStream input = run.SelectStreamWriter("INPUT");
                GARRETRACacheReaderStream output = run.SelectStreamReader("_WEBOUT");
                Assert.Equal("Buffer is too small for given offset (buffer length 2, offset 2)",
                    Assert.Throws<NotSupportedException>(() => input.Write(new byte[2], 2, 1)).Message);
                Assert.Equal("Buffer is too small for given offset and count (buffer length 2, offset 1, count 2)",
                    Assert.Throws<NotSupportedException>(() => output.Read(new byte[2], 1, 2)).Message);
                Assert.Equal("Rewinding is not supported unless the stream is multipass", Assert.Throws<NotSupportedException>(() => output.Rewind()).Message);
                Assert.Equal("Read is not supported", Assert.Throws<NotSupportedException>(() => input.Read(new byte[1], 0, 1)).Message);
                Assert.Equal("Seek is not supported", Assert.Throws<NotSupportedException>(() => output.Seek(0, SeekOrigin.Begin)).Message);
                input.Close();
                input.Close();
                output.Close();
                run.WaitForCompletion();
                Assert.Equal("The reader has been closed.", Assert.Throws<NotSupportedException>(() => output.Read(new byte[1], 0, 1)).Message);
            }
        }

        /// <summary>
        /// Runs the session program, which makes a session with that timeout, and returns the session's id.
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
            using (Execution run = again.Execute(id))
                Assert.Equal("011", Macro(run, "COUNTER"));
            using (Execution run = again.BeginExecute(id))
            {
                Assert.Equal(Status.Finished, run.WaitForCompletion());
                Assert.Equal("0111", Macro(run, "COUNTER"));
            }
            StoredProcess.DeleteSession(id);
            Assert.Equal("Invalid Session Id: " + id, Assert.Throws<NotSupportedException>(() => again.Execute(id)).Message);

            // A run outside a session that sets no timeout makes none.
            using (Execution run = Repo.Load("Status").Execute())
                Assert.False(run.ExecutionContext.KeepConnectedAfterExecute);
        }

        [Fact]
        public void SessionsTimeOut()
        {
            string id = StartSession("1");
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
                Assert.Equal(ResultType.TransientPackage, run.ResultType);
                ResultPackage package = run.ResultPackage;
                Assert.Same(package, run.ResultPackage);
                Assert.Equal("Region=East Factor=1.5\na,b\n", File.ReadAllText(Macro(run, "_ARCHIVE_FULLPATH")));
            }

            string folder = Repo.NewFolder() + "/";
            StoredProcess named = Repo.Load("Status");
            named.SetPromptValue("_RESULT", "PACKAGE_TO_ARCHIVE");
            named.SetPromptValue("_ARCHIVE_PATH", folder);
            named.SetPromptValue("_ARCHIVE_NAME", "sales.pkg");
            Assert.Equal("Prompts have _RESULT set to 'PACKAGE_TO_...', but the stored process does not return packages", Assert.Throws<NotSupportedException>(() => named.Execute()).Message);

            StoredProcess streamer = Repo.Load("Streamer");
            streamer.SetPromptValue("_RESULT", "PACKAGE_TO_ARCHIVE");
            streamer.SetPromptValue("_ARCHIVE_PATH", folder);
            streamer.SetPromptValue("_ARCHIVE_NAME", "sales.pkg");
            Execution archived = streamer.Execute();
            Assert.Equal(ResultType.ArchivePackage, archived.ResultType);
            Assert.NotNull(archived.ResultPackage);
            Assert.Equal(folder + "sales.pkg", Macro(archived, "_ARCHIVE_FULLPATH"));
            Assert.Equal("Input=&INPUT Other=&OTHER\nRegion=East\n", File.ReadAllText(folder + "sales.pkg"));
            archived.Dispose();
            archived.Dispose();

            streamer.SetPromptValue("_CREATE_NEW_PACKAGE_INSTANCE", "true");
            using (Execution run = streamer.Execute())
            {
                Assert.NotNull(run.ResultPackage);
                string name = Path.GetFileName(Macro(run, "_ARCHIVE_FULLPATH"));
                Assert.Matches("^[0-9a-f]{32}$", name);
                Assert.True(File.Exists(folder + name));
            }
        }

        [Fact]
        public void OnlyPackageResultsHaveAPackage()
        {
            using (Execution run = Repo.Load("Status").Execute())
                Assert.Equal("Result is not an Archive or Transient package, there is no results package to return",
                    Assert.Throws<NotSupportedException>(() => run.ResultPackage).Message);
            StoredProcess streamer = Repo.Load("Streamer");
            streamer.SetPromptValue("_RESULT", "STREAM");
            using (Execution run = streamer.Execute())
                Assert.Throws<NotSupportedException>(() => run.ResultPackage);
        }
    }
}
