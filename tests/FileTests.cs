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
        [Theory]
        [InlineData("WksReport")]
        [InlineData("Sales")]
        public void HandlesFilesOnAServer(string storedProcess)
        {
            StoredProcess sp = Repo.Load(storedProcess);
            string root = Repo.NewFolder();
            using (Server server = new Server(sp.UserContext, sp.LogicalServer))
            {
                Assert.Equal(Environment.OSVersion.Platform.ToString(), server.OsName);
                Assert.Equal(Environment.OSVersion.VersionString, server.OsVersion);
                Assert.Equal(Environment.Version.ToString(), server.GarretraVersion);
                Assert.False(string.IsNullOrEmpty(server.Uuid));

                Assert.Empty(server.GetDirectories(root));
                Assert.Empty(server.GetFiles(root));
                DirectoryInfo made = server.CreateDirectory(root + "/code");
                Assert.Equal("code", made.Name);
                Assert.Equal(root, made.ParentPath);

                server.SaveGARRETRACode(root + "/code/a.sas", "line1\nline2\r\nline3", false);
                Assert.Equal("line1\r\nline2\r\nline3", File.ReadAllText(root + "/code/a.sas"));
                Assert.Equal("line1\nline2\nline3\n".Replace("\n", Environment.NewLine), server.LoadGARRETRACode(root + "/code/a.sas"));
                Assert.Equal("Source code file named: a.sas already exists.",
                    Assert.Throws<IOException>(() => server.SaveGARRETRACode(root + "/code/a.sas", "x", false)).Message);
                server.CaseSensitiveNames = false;
                Assert.Throws<IOException>(() => server.SaveGARRETRACode(root + "/code/A.SAS", "x", false));
                server.SaveGARRETRACode(root + "/code/a.sas", null, true);
                Assert.Equal("", server.LoadGARRETRACode(root + "/code/a.sas"));
                server.SaveGARRETRACode("", "ignored", true);
                COMException e = Assert.Throws<COMException>(() => server.SaveGARRETRACode(root + "/nowhere/b.sas", "x", true));
                Assert.Contains("nowhere", e.Message);

                Assert.True(server.Exists(root + "/CODE"));
                Assert.True(server.Exists(root + "/code/A.sas"));
                Assert.False(server.Exists(root, "code"));
                Assert.True(server.Exists(root + "/code", "A.SAS"));
                server.CaseSensitiveNames = true;
                Assert.False(server.Exists(root + "/code/A.sas"));
                Assert.False(server.Exists(root + "/code", "A.sas"));
                Assert.False(server.Exists(root + "/missing/a.sas"));
                Assert.False(server.Exists(root + "/missing", "a.sas"));

                server.Move(root + "/code/a.sas", root + "/b.sas");
                FileInfo file = server.GetFiles(root).Single();
                Assert.Equal("b.sas", file.Name);
                Assert.Equal("sas", file.TypeName);
                Assert.Equal(0, file.Size);
                Assert.Equal("code", server.GetDirectories(root).Single().Name);
                server.Delete(root + "/b.sas");
                server.Delete(root + "/code");
                Assert.Empty(server.GetDirectories(root));
                Assert.Empty(server.GetFiles(root));
            }
            Assert.Throws<ArgumentNullException>(() => new Server(null, sp.LogicalServer));
        }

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
            Assert.True(writer.CanWrite && !writer.CanRead && !writer.CanSeek);
            writer.Separator = "\r\n";
            Assert.Equal("\r\n", writer.Separator);
            Assert.Equal(80, writer.TruncationLength);
            byte[] text = Encoding.Default.GetBytes("héllo\nworld");
            writer.Write(text, 0, text.Length);
            Assert.Equal(text.Length, writer.Position);
            Assert.Equal("Buffer is too small for given offset and count (buffer length 12, offset 1, count 12)", Assert.Throws<NotSupportedException>(() => writer.Write(text, 1, text.Length)).Message);
            Assert.Equal("Read is not supported", Assert.Throws<NotSupportedException>(() => writer.Read(text, 0, 1)).Message);
            writer.Close();
            writer.Close();
            Assert.Equal("The writer has been closed.", Assert.Throws<NotSupportedException>(() => writer.Write(text, 0, 1)).Message);

            GARRETRATextReaderStream reader = new GARRETRATextReaderStream(Assign(path, "").OpenTextStream(StreamOpenMode.StreamOpenModeForReading, 80));
            byte[] buffer = new byte[64];
            Assert.Equal("Buffer is too small for given offset (buffer length 64, offset 64)", Assert.Throws<NotSupportedException>(() => reader.Read(buffer, 64, 1)).Message);
            int n = reader.Read(buffer, 2, 40);
            Assert.Equal("héllo\nworld", Encoding.Default.GetString(buffer, 2, n));
            Assert.Equal(n, reader.Position);
            Assert.Equal(0, reader.Read(buffer, 0, 10));
            Assert.Equal("Setting the Position is not supported", Assert.Throws<NotSupportedException>(() => reader.Position = 0).Message);
            Assert.Equal("Length is not supported", Assert.Throws<NotSupportedException>(() => reader.Length).Message);
            Assert.Equal("SetLength is not supported", Assert.Throws<NotSupportedException>(() => reader.SetLength(0)).Message);
            Assert.Equal("Write is not supported", Assert.Throws<NotSupportedException>(() => reader.Write(buffer, 0, 1)).Message);
            reader.Flush();
            reader.Close();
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
            Assert.Equal(4, reader.Read(buffer, 1, 4));
            Assert.Equal(0, buffer[5]);
            using (StreamReader rest = new StreamReader(reader, Encoding.Default))
                Assert.Equal(text, Encoding.Default.GetString(buffer, 1, 4) + rest.ReadToEnd());
        }

        [Fact]
        public void WrapsBinaryStreams()
        {
            string path = Path.Combine(Repo.NewFolder(), "data.bin");
            GARRETRABinaryWriterStream writer = new GARRETRABinaryWriterStream(Assign(path, "encoding=latin1").OpenBinaryStream(StreamOpenMode.StreamOpenModeForWriting));
            Assert.Equal("iso-8859-1", writer.StreamEncoding);
            Assert.Equal(Encoding.Default.WebName, writer.CallerEncoding);
            byte[] bytes = { 0, 1, 2, 250, 251 };
            writer.Write(bytes, 1, 4);
            Assert.Equal(4, writer.Position);
            writer.Close();
            writer.Close();
            Assert.Equal("The writer has been closed.", Assert.Throws<NotSupportedException>(() => writer.Write(bytes, 0, 1)).Message);
            Assert.Equal(new byte[] { 1, 2, 250, 251 }, File.ReadAllBytes(path));

            GARRETRABinaryReaderStream reader = new GARRETRABinaryReaderStream(Assign(path, "").OpenBinaryStream(StreamOpenMode.StreamOpenModeForReading));
            Assert.Equal("utf-8", reader.StreamEncoding);
            byte[] buffer = new byte[8];
            Assert.Equal(2, reader.Read(buffer, 0, 2));
            Assert.Equal(2, reader.Read(buffer, 2, 6));
            Assert.Equal(new byte[] { 1, 2, 250, 251 }, buffer.Take(4).ToArray());
            Assert.Equal(0, reader.Read(buffer, 0, 8));
            reader.Close();
            Assert.Equal(0, reader.Read(buffer, 0, 8));
            GARRETRABinaryReaderStream other = new GARRETRABinaryReaderStream(Assign(path, "").OpenBinaryStream(StreamOpenMode.StreamOpenModeForReading));
            other.Close();
            Assert.Equal("The reader has been closed.", Assert.Throws<NotSupportedException>(() => other.Read(buffer, 0, 1)).Message);
        }
    }
}
