/*
 * Finds the installer's own files and the package files it installs: the payload folder beside
 * the executable, files shipped beside it, archives and files below a folder, and zip extraction.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace TelriTro.Desktop
{
    internal static class InstallerLayout
    {
        /// <summary>
        /// The "payload" folder beside TelriTro.exe, which holds the packages to install.
        /// </summary>
        internal static string ResolvePayloadDirectory()
        {
            string payload = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "payload");
            if (!Directory.Exists(payload))
            {
                throw new DirectoryNotFoundException("A pasta de pacotes do instalador não foi encontrada: " + payload);
            }

            return payload;
        }

        internal static string ResolveInstallerFile(string name)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Arquivo do instalador não encontrado: " + path, path);
            }

            return path;
        }
    }

    internal static class ArtifactLocator
    {
        /// <summary>
        /// Exactly one file below root must start with prefix and end with extension.
        /// </summary>
        internal static string FindRequiredArchive(string root, string prefix, string extension)
        {
            string[] matches = Directory.Exists(root)
                ? Directory.GetFiles(root, prefix + "*" + extension, SearchOption.AllDirectories)
                    .Where(file => Path.GetFileName(file).StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                                   file.EndsWith(extension, StringComparison.OrdinalIgnoreCase)).ToArray()
                : new string[0];
            if (matches.Length == 0)
            {
                throw new FileNotFoundException("Pacote não encontrado: " + prefix + "*" + extension + " em " + root);
            }

            if (matches.Length > 1)
            {
                throw new InvalidOperationException("Mais de um pacote " + prefix + "*" + extension + " em " + root + ".");
            }

            return matches[0];
        }

        internal static string FindRequiredFile(string root, string name)
        {
            string file = FindOptionalFile(root, name);
            if (string.IsNullOrEmpty(file))
            {
                throw new FileNotFoundException("Arquivo " + name + " não encontrado em " + root + ".");
            }

            return file;
        }

        /// <summary>
        /// The match nearest to root wins; an empty string when there is none.
        /// </summary>
        internal static string FindOptionalFile(string root, string name)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return string.Empty;
            return Directory.GetFiles(root, name, SearchOption.AllDirectories)
                .Where(file => string.Equals(Path.GetFileName(file), name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(file => file.Count(character => character == Path.DirectorySeparatorChar))
                .FirstOrDefault() ?? string.Empty;
        }
    }

    internal static class ArchiveTools
    {
        internal static void ExtractZip(string archive, string destination)
        {
            Directory.CreateDirectory(destination);
            ZipFile.ExtractToDirectory(archive, destination);
        }
    }
}
