/*
 * Unpacks a gzip-compressed tar archive into a destination folder, reading each 512-byte header
 * and then its file body in turn from one decompressing stream. Extract accepts only regular files
 * and directories that sit under a package/ prefix and resolve inside the destination, and it caps
 * each entry at 128 MiB. ReadExactly fills each buffer completely or fails on a truncated stream.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TelriTro.Desktop
{
    internal static class ModuleArchive
    {
        internal static void Extract(string archive, string destination)
        {
            Directory.CreateDirectory(destination);
            // The trailing separator stops a sibling folder such as C:\out2 from passing the
            // StartsWith check meant for C:\out.
            string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (FileStream raw = File.OpenRead(archive))
            using (GZipStream gzip = new GZipStream(raw, CompressionMode.Decompress))
            {
                byte[] header = new byte[512];
                byte[] data = new byte[8192];
                while (true)
                {
                    ReadExactly(gzip, header, 512);
                    // A header that starts with a zero byte marks the end-of-archive block, so the
                    // loop stops there.
                    if (header[0] == 0) break;

                    string name = Encoding.UTF8.GetString(header, 0, 100).TrimEnd('\0');
                    string prefix = Encoding.UTF8.GetString(header, 345, 155).TrimEnd('\0');
                    if (prefix.Length > 0) name = prefix + "/" + name;
                    // The size field is octal text, so "00000001750" gives 1000.
                    long length = Convert.ToInt64(Encoding.ASCII.GetString(header, 124, 12).Trim(' ', '\0'), 8);
                    string target = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
                    // GetFullPath collapses any .. segments before the containment check, so an
                    // escaping name resolves outside root and is rejected.
                    if (!name.StartsWith("package/", StringComparison.Ordinal) || !target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Caminho inválido no módulo: " + name);

                    byte type = header[156];
                    if (type == (byte)'5') Directory.CreateDirectory(target);
                    else if (type != 0 && type != (byte)'0') throw new InvalidDataException("Tipo TAR não suportado: " + name);
                    // 134217728 bytes is 128 MiB, and this check runs before any body bytes are
                    // read.
                    if (length < 0 || length > 134217728L) throw new InvalidDataException("Tamanho inválido: " + name);

                    if (type != (byte)'5')
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (FileStream output = File.Create(target))
                        {
                            long remaining = length;
                            while (remaining > 0)
                            {
                                int count = (int)Math.Min(data.Length, remaining);
                                ReadExactly(gzip, data, count);
                                output.Write(data, 0, count);
                                remaining -= count;
                            }
                        }
                    }
                    else if (length != 0)
                    {
                        throw new InvalidDataException("Diretório TAR inválido.");
                    }
                    // Bodies are padded to whole 512-byte blocks: 1000 % 512 = 488, so a 1000-byte
                    // file skips 24 bytes, while a 1024-byte file skips none.
                    int padding = (int)((512 - (length % 512)) % 512);
                    ReadExactly(gzip, data, padding);
                }
            }
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than requested, and a zero return means
        /// the stream ended early.
        /// </summary>
        private static void ReadExactly(Stream stream, byte[] buffer, int length)
        {
            int offset = 0;
            while (offset < length)
            {
                int count = stream.Read(buffer, offset, length - offset);
                if (count == 0) throw new InvalidDataException("Módulo TAR incompleto.");
                offset += count;
            }
        }
    }
}
