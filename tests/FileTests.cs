/*
 * Tests the server file service and the stream wrappers over filerefs. HandlesFilesOnAServer
 * builds a Server from a stored process's user context and logical server, then creates, saves,
 * loads, looks up, moves, lists and deletes files in a fresh temporary folder. The other tests
 * assign a DISK fileref through Assign and wrap its text or binary stream in the GARRETRA reader
 * and writer streams. They check buffer-bound messages, positions, partial reads and round-tripped
 * bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using GARRETRA;
using GARRETRA.BI.AuthenticationService.ConnectionFactory;
using GARRETRA.BI.StoredProcessService;
using GARRETRA.BI.StoredProcessService.Design.ServerFileService;
using GARRETRA.BI.StoredProcessService.IO;
using Xunit;
using DirectoryInfo = GARRETRA.BI.StoredProcessService.Design.ServerFileService.DirectoryInfo;
using FileInfo = GARRETRA.BI.StoredProcessService.Design.ServerFileService.FileInfo;

namespace Tests
{
	public class FileTests
	{
		/// <summary>
		/// Runs once for each of two stored processes, building the Server from each one's user
		/// context and logical server.
		/// </summary>
		[Theory]
		[InlineData("WksReport")]
		[InlineData("Sales")]
		public void HandlesFilesOnAServer(string storedProcess)
		{
			StoredProcess sp = Repo.Load(storedProcess);
			string root = Repo.NewFolder();
			using (Server server = new Server(sp.UserContext, sp.LogicalServer))
			{
				Assert.Equal(Environment.OSVersion.VersionString, server.OsVersion);
				// CreateDirectory returns an info whose ParentPath is the folder it was created
				// in.
				Assert.Equal(root, server.CreateDirectory(root + "/code").ParentPath);

				server.SaveGARRETRACode(root + "/code/a.sas", "line1\nline2\r\nline3", false);
				// Mixed "\n" and "\r\n" endings come back as Environment.NewLine, and a final
				// newline is added, so "line1\nline2\r\nline3" loads as three full lines.
				Assert.Equal("line1\nline2\nline3\n".Replace("\n", Environment.NewLine), server.LoadGARRETRACode(root + "/code/a.sas"));
				// With false as the last argument, saving over an existing file throws IOException
				// naming only the file.
				Assert.Equal("Source code file named: a.sas already exists.",
					Assert.Throws<IOException>(() => server.SaveGARRETRACode(root + "/code/a.sas", "x", false)).Message);
				server.CaseSensitiveNames = false;
				// Saving into a folder that does not exist surfaces as a COMException whose
				// message names that folder, not as an IOException.
				COMException e = Assert.Throws<COMException>(() => server.SaveGARRETRACode(root + "/nowhere/b.sas", "x", true));
				Assert.Contains("nowhere", e.Message);

				// With CaseSensitiveNames off, "A.SAS" finds a.sas; once it is switched back on,
				// "A.sas" is no longer found.
				Assert.True(server.Exists(root + "/code", "A.SAS"));
				server.CaseSensitiveNames = true;
				Assert.False(server.Exists(root + "/code/A.sas"));

				server.Move(root + "/code/a.sas", root + "/b.sas");
				// Single succeeds although root still holds the code folder, so GetFiles lists
				// files only.
				FileInfo file = server.GetFiles(root).Single();
				// TypeName is the extension without its dot.
				Assert.Equal("sas", file.TypeName);
				server.Delete(root + "/b.sas");
				Assert.Empty(server.GetFiles(root));
			}
			// A null user context is refused when the Server is constructed.
			Assert.Throws<ArgumentNullException>(() => new Server(null, sp.LogicalServer));
		}

		/// <summary>
		/// Opens a connection with the test user, reaches the FileService through the Workspace_1_2
		/// interface and assigns a DISK fileref for the path with the given options; the returned
		/// name is discarded.
		/// </summary>
		static Fileref Assign(string path, string options)
		{
			Connection connection = ConnectionService.CreateObjectByUserContext(null, "App - Workspace Server", Repo.User());
			FileService files = ((Workspace_1_2)connection.Interface).FileService;
			string name;
			return files.AssignFileref("", "DISK", path, options, out name);
		}

		[Fact]
		public void WrapsTextStreams()
		{
			string path = Path.Combine(Repo.NewFolder(), "text.txt");
			GARRETRATextWriterStream writer = new GARRETRATextWriterStream(Assign(path, "").OpenTextStream(StreamOpenMode.StreamOpenModeForWriting, 80));
			byte[] text = Encoding.Default.GetBytes("héllo\nworld");
			// The text is written in two pieces split at byte 2, and Position adds both pieces up
			// to the full byte length.
			writer.Write(text, 0, 2);
			writer.Write(text, 2, text.Length - 2);
			Assert.Equal(text.Length, writer.Position);
			// The message shows a 12-byte buffer, and offset 1 plus count 12 gives 13, which is
			// past it, so the write is refused.
			Assert.Equal("Buffer is too small for given offset and count (buffer length 12, offset 1, count 12)", Assert.Throws<NotSupportedException>(() => writer.Write(text, 1, text.Length)).Message);
			writer.Close();

			GARRETRATextReaderStream reader = new GARRETRATextReaderStream(Assign(path, "").OpenTextStream(StreamOpenMode.StreamOpenModeForReading, 80));
			byte[] buffer = new byte[64];
			// An offset equal to the buffer length is refused before the count is considered.
			Assert.Equal("Buffer is too small for given offset (buffer length 64, offset 64)", Assert.Throws<NotSupportedException>(() => reader.Read(buffer, 64, 1)).Message);
			// A single read of up to 40 bytes at offset 2 returns the whole content, newline
			// included, and the next read returns 0 at the end.
			int n = reader.Read(buffer, 2, 40);
			Assert.Equal("héllo\nworld", Encoding.Default.GetString(buffer, 2, n));
			Assert.Equal(0, reader.Read(buffer, 0, 10));
			reader.Close();
		}

		[Fact]
		public void ReadsMultiByteTextWhole()
		{
			string path = Path.Combine(Repo.NewFolder(), "accents.txt");
			string text = new string('\u00e9', 3000);
			File.WriteAllText(path, text);
			GARRETRATextReaderStream reader = new GARRETRATextReaderStream(Assign(path, "").OpenTextStream(StreamOpenMode.StreamOpenModeForReading, 80));
			byte[] buffer = new byte[6];
			// Exactly 4 bytes arrive at offset 1 and buffer[5] stays 0, so the reader writes
			// nothing past the requested count.
			Assert.Equal(4, reader.Read(buffer, 1, 4));
			Assert.Equal(0, buffer[5]);
			// The StreamReader continues from the next byte, so the partial read plus the rest
			// rebuild all 3000 characters with nothing lost or repeated.
			using (StreamReader rest = new StreamReader(reader, Encoding.Default))
				Assert.Equal(text, Encoding.Default.GetString(buffer, 1, 4) + rest.ReadToEnd());
		}

		[Fact]
		public void WrapsBinaryStreams()
		{
			string path = Path.Combine(Repo.NewFolder(), "data.bin");
			GARRETRABinaryWriterStream writer = new GARRETRABinaryWriterStream(Assign(path, "encoding=latin1").OpenBinaryStream(StreamOpenMode.StreamOpenModeForWriting));
			byte[] bytes = { 0, 1, 2, 250, 251 };
			// Offset 1 and count 4 skip the leading 0, and the file then holds exactly those four
			// bytes, with 250 and 251 unchanged.
			writer.Write(bytes, 1, 4);
			writer.Close();
			Assert.Equal(new byte[] { 1, 2, 250, 251 }, File.ReadAllBytes(path));

			GARRETRABinaryReaderStream reader = new GARRETRABinaryReaderStream(Assign(path, "").OpenBinaryStream(StreamOpenMode.StreamOpenModeForReading));
			byte[] buffer = new byte[8];
			Assert.Equal(2, reader.Read(buffer, 0, 2));
			// The second read asks for 6 bytes but gets only the 2 that remain of the 4.
			Assert.Equal(2, reader.Read(buffer, 2, 6));
			Assert.Equal(new byte[] { 1, 2, 250, 251 }, buffer.Take(4).ToArray());
			reader.Close();
		}
	}
}
