/*
 * ModuleArchive.Extract unpacks padded tar bodies under package/ and refuses, writing nothing
 * outside the destination, an entry outside package/, one escaping the destination, an
 * unsupported type, an oversized entry and a truncated archive.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace TelriTro.Desktop.Tests
{
    public class ModuleArchiveTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "telritro-tar-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        /// <summary>
        /// Writes a .tgz of (name, type, declared size, body) entries, padding each full body to
        /// 512 bytes; a body shorter than its size, or end false, leaves the archive cut short.
        /// </summary>
        private string Tgz(bool end, params Tuple<string, char, long, byte[]>[] entries)
        {
            Directory.CreateDirectory(root);
            string file = Path.Combine(root, "module.tgz");
            using (GZipStream gzip = new GZipStream(File.Create(file), CompressionMode.Compress))
            {
                foreach (var entry in entries)
                {
                    byte[] header = new byte[512];
                    Encoding.UTF8.GetBytes(entry.Item1).CopyTo(header, 0);
                    Encoding.ASCII.GetBytes(Convert.ToString(entry.Item3, 8).PadLeft(11, '0')).CopyTo(header, 124);
                    header[156] = (byte)entry.Item2;
                    gzip.Write(header, 0, 512);
                    gzip.Write(entry.Item4, 0, entry.Item4.Length);
                    if (entry.Item4.Length == entry.Item3) gzip.Write(new byte[512], 0, (512 - entry.Item4.Length % 512) % 512);
                }

                if (end) gzip.Write(new byte[1024], 0, 1024);
            }

            return file;
        }

        private static Tuple<string, char, long, byte[]> Entry(string name, char type, byte[] body, long size = -1)
        {
            return Tuple.Create(name, type, size < 0 ? body.Length : size, body);
        }

        private static byte[] Bytes(int count, byte seed)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++) data[i] = (byte)(seed + i);
            return data;
        }

        [Fact]
        public void FilesAndFoldersUnderPackageAreExtractedAcrossPadding()
        {
            string archive = Tgz(true, Entry("package/a.bin", '0', Bytes(1000, 1)), Entry("package/lib", '5', new byte[0]),
                Entry("package/lib/b.bin", '\0', Bytes(1024, 7)), Entry("package/c.txt", '0', Bytes(1, 9)));
            string destination = Path.Combine(root, "out");
            ModuleArchive.Extract(archive, destination);

            Assert.Equal(Bytes(1000, 1), File.ReadAllBytes(Path.Combine(destination, "package", "a.bin")));
            Assert.Equal(Bytes(1024, 7), File.ReadAllBytes(Path.Combine(destination, "package", "lib", "b.bin")));
            Assert.Equal(Bytes(1, 9), File.ReadAllBytes(Path.Combine(destination, "package", "c.txt")));
        }

        // Each archive holds a good entry, then a bad one; "written" is where the bad one would land
        // if accepted, and null marks an archive cut short, whose partial file may remain.
        [Theory]
        [InlineData("outside", "out/other/x.txt")]
        [InlineData("escape", "x.txt")]
        [InlineData("sibling", "out2/x.txt")]
        [InlineData("symlink", "out/package/x.txt")]
        [InlineData("oversize", "out/package/x.txt")]
        [InlineData("truncated", null)]
        [InlineData("no end block", null)]
        public void BadEntriesAreRefusedAndNotWritten(string kind, string written)
        {
            Tuple<string, char, long, byte[]> bad =
                kind == "outside" ? Entry("other/x.txt", '0', Bytes(10, 0)) :
                kind == "escape" ? Entry("package/../../x.txt", '0', Bytes(10, 0)) :
                kind == "sibling" ? Entry("package/../../out2/x.txt", '0', Bytes(10, 0)) :
                kind == "symlink" ? Entry("package/x.txt", '2', new byte[0]) :
                kind == "oversize" ? Entry("package/x.txt", '0', new byte[0], 134217729L) :
                kind == "truncated" ? Entry("package/x.txt", '0', Bytes(100, 0), 1000) :
                Entry("package/y.txt", '0', Bytes(600, 0));
            string archive = Tgz(written != null, Entry("package/ok.txt", '0', Bytes(10, 0)), bad);
            string destination = Path.Combine(root, "out");

            Assert.Throws<InvalidDataException>(() => ModuleArchive.Extract(archive, destination));
            Assert.True(File.Exists(Path.Combine(destination, "package", "ok.txt")));
            if (written != null) Assert.False(File.Exists(Path.Combine(root, written)));
        }
    }
}
