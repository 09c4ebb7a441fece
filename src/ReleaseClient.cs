/*
 * Finds, downloads and checks a release from the configured HTTPS source before anything is
 * installed. Check reads latest.json, then the manifest, and compares the manifest's SHA-256 with
 * the index. It then verifies the manifest's RSA signature against the configured public key,
 * parses the manifest and reads optional notes. DownloadAndValidate runs Check first, then streams
 * each artifact into a fresh temp folder and checks its size and hash. It then checks the zip
 * contents and returns a ReleasePackage, which owns that folder. Every request goes through
 * CreateRequest and ResolveReleaseUri, so release files can only be fetched over HTTPS from the
 * configured host without following redirects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;

namespace TelriTro.Desktop
{
    internal static class ReleaseClient
    {
        /// <summary>
        /// Cap for latest.json and manifest.json bodies (4 MiB), enforced both on the declared
        /// Content-Length and while reading the stream.
        /// </summary>
        private const int MaxMetadataBytes = 4 * 1024 * 1024;

        internal static ReleaseCheckResult Check(UpdateAgentConfiguration config)
        {
            return Check(config, null, null);
        }

        /// <summary>
        /// The order is what makes the result trustworthy. The index fixes the manifest hash, the
        /// hash pins the exact manifest bytes, and the signature is checked on those same bytes
        /// before ParseManifest interprets them. progress and log may be null; Report and the null
        /// checks below skip them.
        /// </summary>
        internal static ReleaseCheckResult Check(UpdateAgentConfiguration config, Action<int, string> progress, Action<string> log)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            // Remote settings are validated before any URI is built, so GetBaseUri and the public
            // key used below come from a checked configuration.
            config.ValidateForRemote();
            Uri baseUri = config.GetBaseUri();
            Report(progress, 3, "Consultando latest.json...");

            byte[] indexBytes = DownloadBytes(new Uri(baseUri, "latest.json"), MaxMetadataBytes);
            ReleaseIndexDocument index = ReleaseManifestCodec.ParseIndex(indexBytes);
            ReleaseManifestValidator.ValidateIndex(index);

            Report(progress, 8, "Baixando manifesto do release " + index.ReleaseVersion + "...");
            // Both paths come from the still-unsigned index, so they pass through
            // ResolveReleaseUri's path, scheme and host checks before any request is made.
            Uri manifestUri = ResolveReleaseUri(baseUri, index.ManifestPath, index.ReleaseVersion);
            Uri signatureUri = ResolveReleaseUri(baseUri, index.SignaturePath, index.ReleaseVersion);
            byte[] manifestBytes = DownloadBytes(manifestUri, MaxMetadataBytes);
            string sha = ReleaseManifestValidator.ComputeSha256(manifestBytes);
            // Case-insensitive because hex digests may arrive in either case; a mismatch stops
            // before the signature is even downloaded.
            if (!String.Equals(sha, index.ManifestSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("SHA-256 divergente no manifest.json.");
            }

            // Signatures are capped at 128 KiB and read as UTF-8 text for ReleaseSignature.Verify.
            string signature = Encoding.UTF8.GetString(DownloadBytes(signatureUri, 128 * 1024));
            Report(progress, 13, "Validando assinatura RSA do manifesto...");
            ReleaseSignature.Verify(manifestBytes, signature, config.ManifestPublicKeyXml);

            ReleaseManifestDocument manifest = ReleaseManifestCodec.ParseManifest(manifestBytes);
            // Passing index.ReleaseVersion ties the signed manifest to the version the index
            // announced, so a validly signed manifest of another release is rejected there.
            ReleaseManifestValidator.ValidateManifest(manifest, index.ReleaseVersion);

            string notes = String.Empty;
            // Notes are optional. Only WebException is absorbed, which covers an HTTP 404 or a
            // timeout, and notes then stay empty. A notes path that fails ResolveReleaseUri, or a
            // body over 1 MiB, throws InvalidDataException, which escapes and fails the whole
            // check.
            try
            {
                Uri notesUri = ResolveReleaseUri(baseUri, manifest.NotesPath, manifest.ReleaseVersion);
                notes = Encoding.UTF8.GetString(DownloadBytes(notesUri, 1024 * 1024));
            }
            catch (WebException)
            {
                if (log != null)
                {
                    log("Release sem texto de notas disponível.");
                }
            }

            if (log != null)
            {
                log("Manifesto assinado e validado: " + manifest.ReleaseVersion);
            }

            // Sum of the manifest's declared sizes, not of bytes actually received; nothing is
            // downloaded in Check.
            long totalBytes = manifest.Artifacts.Sum(delegate(ReleaseArtifactInfo item) { return item.Size; });
            return new ReleaseCheckResult
            {
                Index = index,
                Manifest = manifest,
                ManifestBytes = manifestBytes,
                BaseUri = baseUri,
                Notes = notes,
                TotalArtifactBytes = totalBytes
            };
        }

        /// <summary>
        /// On success the temp folder with all downloaded files passes to the returned
        /// ReleasePackage, and the caller must dispose it. On any failure the folder is deleted
        /// here before the exception is rethrown.
        /// </summary>
        internal static ReleasePackage DownloadAndValidate(UpdateAgentConfiguration config, Action<int, string> progress, Action<string> log)
        {
            ReleaseCheckResult check = Check(config, progress, log);
            // A new GUID per call keeps concurrent or repeated runs from sharing or overwriting
            // each other's files.
            string tempRoot = Path.Combine(Path.GetTempPath(), "ZENLANIARelease-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);

            try
            {
                new InstallerArtifacts();
                // Maps artifact id to its local file, case-insensitively; if the manifest repeats
                // an id, the later download overwrites the earlier entry.
                Dictionary<string, string> downloadedById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                int index = 0;
                foreach (ReleaseArtifactInfo artifact in check.Manifest.Artifacts)
                {
                    index++;
                    string destination = Path.Combine(tempRoot, artifact.FileName);
                    // Each artifact gets a 30-point progress band, with 35 points between band
                    // starts: the first covers 15–45, the second 50–80 and the third 85–115.
                    // Report clamps the third to 100.
                    int start = 15 + ((index - 1) * 35);
                    int finish = start + 30;
                    Report(progress, start, "Baixando " + artifact.FileName + "...");
                    DownloadFile(
                        ResolveReleaseUri(check.BaseUri, artifact.Path, check.Manifest.ReleaseVersion),
                        destination,
                        artifact.Size,
                        delegate(long received, long total)
                        {
                            // Scales received bytes into the band. For example, 50 of 100 bytes in
                            // the first band gives 15 + 50*30/100 = 30. A zero or negative
                            // expected size stays at the band start, which avoids dividing by
                            // zero.
                            int local = total > 0 ? start + (int)((received * (finish - start)) / total) : start;
                            Report(progress, Math.Min(finish, local), "Baixando " + artifact.FileName + "...");
                        });
                    // DownloadFile has already enforced the exact size; this applies the remaining
                    // per-artifact checks from the manifest before the file is recorded as
                    // downloaded.
                    ReleaseManifestValidator.ValidateArtifactFile(destination, artifact);
                    downloadedById[artifact.Id] = destination;
                    Report(progress, finish, "SHA-256 conferido: " + artifact.FileName);
                }

                // An artifact with id "zenlania-app" switches to the selective single-archive layout,
                // and any other artifacts are then ignored for installation.
                ReleaseArtifactInfo releaseArchiveArtifact = check.Manifest.Artifacts.FirstOrDefault(
                    delegate(ReleaseArtifactInfo item)
                    {
                        return String.Equals(item.Id, "zenlania-app", StringComparison.OrdinalIgnoreCase);
                    });
                if (releaseArchiveArtifact != null)
                {
                    string releaseArchivePath = downloadedById[releaseArchiveArtifact.Id];
                    ValidateReleaseArchive(releaseArchivePath);
                    Report(progress, 95, "Pacote seletivo validado: " + String.Join(", ", check.Manifest.Components.ToArray()) + ".");
                    return new ReleasePackage(tempRoot, check, new InstallerArtifacts { ReleaseArchive = releaseArchivePath });
                }

                // Without "zenlania-app" the manifest must contain both "zenlania-api" and "zenlania-web". A
                // missing id throws KeyNotFoundException, which the catch below turns into folder
                // cleanup and a rethrow.
                string apiArchive = downloadedById["zenlania-api"];
                string webArchive = downloadedById["zenlania-web"];

                ValidateApiArchive(apiArchive);
                ValidateWebArchive(webArchive);
                string webValidated = Path.Combine(tempRoot, "web-validated");
                // The web zip is extracted into the temp folder so the paths of ZENLANIAWeb.exe and
                // ZENLANIAWeb.xml inside it can be handed to the installer.
                ArchiveTools.ExtractZip(webArchive, webValidated);
                string webExecutable = ArtifactLocator.FindRequiredFile(webValidated, "ZENLANIAWeb.exe");
                string webXml = ArtifactLocator.FindRequiredFile(webValidated, "ZENLANIAWeb.xml");
                Report(progress, 95, "Conteúdo dos pacotes Web e API validado.");
                return new ReleasePackage(
                    tempRoot,
                    check,
                    new InstallerArtifacts
                    {
                        ApiArchive = apiArchive,
                        WebArchive = webArchive,
                        ModuleArchive = null,
                        ZenlaniaWebExecutable = webExecutable,
                        ZenlaniaWebXml = webXml
                    });
            }
            catch
            {
                try
                {
                    if (Directory.Exists(tempRoot))
                    {
                        Directory.Delete(tempRoot, true);
                    }
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Accepts an archive only if it contains at least one recognised part and every entry
        /// falls under ZENLANIAApi/, Web/, or is ZENLANIAWeb.exe or ZENLANIAWeb.xml at the root. For example,
        /// "docs/readme.txt" is rejected.
        /// </summary>
        private static void ValidateReleaseArchive(string file)
        {
            using (ZipArchive archive = ZipFile.OpenRead(file))
            {
                // Backslashes become slashes and leading slashes are removed, so
                // "\ZENLANIAApi\ZENLANIAApi.exe" and "/ZENLANIAApi/ZENLANIAApi.exe" are compared as
                // "ZENLANIAApi/ZENLANIAApi.exe".
                List<string> names = archive.Entries.Select(delegate(ZipArchiveEntry entry)
                {
                    return entry.FullName.Replace('\\', '/').TrimStart('/');
                }).ToList();

                bool hasApi = names.Any(delegate(string name)
                {
                    return String.Equals(name, "ZENLANIAApi/ZENLANIAApi.exe", StringComparison.OrdinalIgnoreCase)
                        || name.EndsWith("/ZENLANIAApi/ZENLANIAApi.exe", StringComparison.OrdinalIgnoreCase);
                });
                bool hasWeb = names.Any(delegate(string name)
                {
                    return String.Equals(name, "Web", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("Web/", StringComparison.OrdinalIgnoreCase)
                        || name.EndsWith("/Web/", StringComparison.OrdinalIgnoreCase);
                });
                bool hasZenlania = names.Any(delegate(string name)
                {
                    return String.Equals(name, "ZENLANIAWeb.exe", StringComparison.OrdinalIgnoreCase)
                        || String.Equals(name, "ZENLANIAWeb.xml", StringComparison.OrdinalIgnoreCase);
                });

                if (!hasApi && !hasWeb && !hasZenlania)
                {
                    throw new InvalidDataException("O pacote ZENLANIAApp não contém ZENLANIAApi, Web ou ZENLANIAWeb.");
                }

                // hasZenlania is true for either file. Only ZENLANIAWeb.exe without ZENLANIAWeb.xml is rejected;
                // ZENLANIAWeb.xml alone passes.
                if (hasZenlania)
                {
                    bool hasZenlaniaConfiguration = names.Any(delegate(string name)
                    {
                        return String.Equals(name, "ZENLANIAWeb.xml", StringComparison.OrdinalIgnoreCase);
                    });
                    if (!hasZenlaniaConfiguration)
                    {
                        throw new InvalidDataException("O pacote ZENLANIAApp contém ZENLANIAWeb.exe sem ZENLANIAWeb.xml.");
                    }
                }

                foreach (string name in names)
                {
                    // Because of the earlier normalisation, a "..\" segment is also caught here as
                    // "../".
                    if (name.Contains("../") || name.StartsWith("../", StringComparison.Ordinal) || name.IndexOf('\0') >= 0 || Path.IsPathRooted(name))
                    {
                        throw new InvalidDataException("O pacote ZENLANIAApp contém caminho inseguro.");
                    }

                    // An empty name, such as an entry that was only "/" before trimming, is let
                    // through instead of rejected.
                    if (!name.StartsWith("ZENLANIAApi/", StringComparison.OrdinalIgnoreCase)
                        && !name.StartsWith("Web/", StringComparison.OrdinalIgnoreCase)
                        && !String.Equals(name, "ZENLANIAWeb.exe", StringComparison.OrdinalIgnoreCase)
                        && !String.Equals(name, "ZENLANIAWeb.xml", StringComparison.OrdinalIgnoreCase)
                        && !String.IsNullOrEmpty(name))
                    {
                        throw new InvalidDataException("Entrada não autorizada no pacote ZENLANIAApp: " + name);
                    }
                }
            }
        }

        /// <summary>
        /// Required files may sit at the zip root or under any folder, because ValidateZipEntries
        /// also accepts a "/"-prefixed suffix match.
        /// </summary>
        private static void ValidateApiArchive(string file)
        {
            ValidateZipEntries(
                file,
                "ZENLANIAApi",
                new[]
                {
                    "ZENLANIAApi.exe",
                    "ZENLANIAApi.xml",
                    "src/server.js",
                    "node/node.exe",
                    "node_modules/@zenlania/contagem-api/package.json",
                    "node_modules/@zenlania/contagem-api/src/index.js"
                });
        }

        private static void ValidateWebArchive(string file)
        {
            ValidateZipEntries(
                file,
                "ZENLANIA Web",
                new[]
                {
                    "static-server.js",
                    "web/ZENLANIA/index.html",
                    "web/ZENLANIAContagem/index.html",
                    "ZENLANIAWeb.exe",
                    "ZENLANIAWeb.xml"
                });
        }

        /// <summary>
        /// Unsafe paths are checked across all entries first, then each required item must match an
        /// entry exactly or as a suffix after "/". For example, "pkg/node/node.exe" satisfies
        /// "node/node.exe", but "xnode/node.exe" does not.
        /// </summary>
        private static void ValidateZipEntries(string file, string description, string[] required)
        {
            using (ZipArchive archive = ZipFile.OpenRead(file))
            {
                List<string> names = archive.Entries.Select(delegate(ZipArchiveEntry entry)
                {
                    return entry.FullName.Replace('\\', '/').TrimStart('/');
                }).ToList();

                foreach (string name in names)
                {
                    if (name.Contains("../") || name.StartsWith("../", StringComparison.Ordinal) || name.IndexOf('\0') >= 0 || Path.IsPathRooted(name))
                    {
                        throw new InvalidDataException("O pacote " + description + " contém caminho inseguro.");
                    }
                }

                foreach (string item in required)
                {
                    bool exists = names.Any(delegate(string name)
                    {
                        return String.Equals(name, item, StringComparison.OrdinalIgnoreCase)
                            || name.EndsWith("/" + item, StringComparison.OrdinalIgnoreCase);
                    });
                    if (!exists)
                    {
                        throw new InvalidDataException("O pacote " + description + " não contém " + item + ".");
                    }
                }
            }
        }

        /// <summary>
        /// The relative path is checked against the release version first. The resolved absolute
        /// URI must then keep HTTPS and the base host and carry no query or fragment, which blocks
        /// a path that resolves to an absolute URL elsewhere.
        /// </summary>
        private static Uri ResolveReleaseUri(Uri baseUri, string path, string version)
        {
            ReleaseManifestValidator.ValidateReleasePath(path, version, "URL do release");
            Uri uri = new Uri(baseUri, path);
            if (!String.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || !String.Equals(uri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase)
                || !String.IsNullOrEmpty(uri.Query)
                || !String.IsNullOrEmpty(uri.Fragment))
            {
                throw new InvalidDataException("A URL do release não pertence à fonte HTTPS configurada.");
            }
            return uri;
        }

        private static byte[] DownloadBytes(Uri uri, int maxBytes)
        {
            HttpWebRequest request = CreateRequest(uri);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                EnsureSuccess(response, uri);
                // ContentLength is -1 when the server sends no length, so this only rejects a
                // declared oversize. CopyWithLimit enforces the cap on the bytes actually read.
                if (response.ContentLength > maxBytes)
                {
                    throw new InvalidDataException("Resposta remota excede o limite permitido.");
                }

                using (Stream input = response.GetResponseStream())
                using (MemoryStream output = new MemoryStream())
                {
                    CopyWithLimit(input, output, maxBytes, null);
                    return output.ToArray();
                }
            }
        }

        private static void DownloadFile(Uri uri, string destination, long expectedSize, Action<long, long> progress)
        {
            // Data goes to a ".partial" file and is renamed only after the size check, so the
            // destination name never holds a truncated or oversized download.
            string partial = destination + ".partial";
            try
            {
                HttpWebRequest request = CreateRequest(uri);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    EnsureSuccess(response, uri);
                    // Artifacts are capped at 4 GiB, both on the declared length here and while
                    // streaming below.
                    if (response.ContentLength > 4L * 1024L * 1024L * 1024L)
                    {
                        throw new InvalidDataException("Artefato remoto excede o limite permitido.");
                    }
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        CopyWithLimit(input, output, 4L * 1024L * 1024L * 1024L, delegate(long received)
                        {
                            if (progress != null)
                            {
                                progress(received, expectedSize);
                            }
                        });
                    }
                }

                // The manifest's size must match exactly. On a mismatch the exception skips the
                // rename, and the finally block deletes the partial file.
                if (new FileInfo(partial).Length != expectedSize)
                {
                    throw new InvalidDataException("Tamanho divergente no download de " + Path.GetFileName(destination) + ".");
                }

                // File.Move on .NET Framework fails if the target exists, so an old file is
                // removed first.
                if (File.Exists(destination))
                {
                    File.Delete(destination);
                }
                File.Move(partial, destination);
            }
            finally
            {
                // After a successful move the partial file no longer exists, so this deletion only
                // acts on failure paths. Its own errors are ignored so they cannot hide the
                // original exception.
                try
                {
                    if (File.Exists(partial))
                    {
                        File.Delete(partial);
                    }
                }
                catch
                {
                }
            }
        }

        private static void CopyWithLimit(Stream input, Stream output, long maxBytes, Action<long> progress)
        {
            byte[] buffer = new byte[65536];
            long total = 0;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The limit is checked before writing, so a chunk that would cross it is never
                // written to output.
                total += read;
                if (total > maxBytes)
                {
                    throw new InvalidDataException("Resposta remota excede o limite permitido.");
                }
                output.Write(buffer, 0, read);
                if (progress != null)
                {
                    progress(total);
                }
            }
        }

        private static HttpWebRequest CreateRequest(Uri uri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            // With redirects off, a 3xx comes back as a response and EnsureSuccess rejects it, so
            // a server cannot redirect a download past ResolveReleaseUri's host check. Error codes
            // of 400 and above already throw WebException from GetResponse.
            request.AllowAutoRedirect = false;
            // 30-second limits apply to connecting and to each read, not to the whole download.
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.UserAgent = "TelriTro";
            return request;
        }

        private static void EnsureSuccess(HttpWebResponse response, Uri uri)
        {
            int code = (int)response.StatusCode;
            // Rejects anything outside 2xx, which in practice means the 3xx responses left by
            // disabled redirects.
            if (code < 200 || code >= 300)
            {
                throw new InvalidOperationException(
                    "A fonte de atualização respondeu HTTP " + code + " para " + uri.AbsolutePath + ".");
            }
        }

        private static void Report(Action<int, string> progress, int percentage, string message)
        {
            if (progress != null)
            {
                // Clamps to 0–100, which matters for the artifact bands that can compute values
                // above 100.
                progress(Math.Max(0, Math.Min(100, percentage)), message);
            }
        }
    }
}
