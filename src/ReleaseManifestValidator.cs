/*
 * Validates release metadata in three stages, and every failed check throws InvalidDataException.
 * ValidateIndex checks the index document's schema, version, manifest and signature paths and the
 * format of the manifest hash. ValidateManifest then checks the manifest against the version the
 * index named, requires a notes path and a /health route, and checks each artifact's id, target,
 * file name, path, size and hash format. ValidateArtifactFile compares a file on disk with its
 * manifest entry by real size and SHA-256. RejectUnsafeKeys walks the raw parsed dictionaries at
 * any depth and refuses keys from one fixed set shared by all calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace TelriTro.Desktop
{
    internal static class ReleaseManifestValidator
    {
        /// <summary>
        /// Six to eight digits followed by exactly one letter: "123456b" passes, while "12345b"
        /// (five digits) and "123456" (no letter) fail.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex("^[0-9]{6,8}[A-Za-z]$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly 64 hex digits, the length of a SHA-256 in hex; either letter case is accepted,
        /// which matches the case-insensitive compare in ValidateArtifactFile.
        /// </summary>
        private static readonly Regex Sha256Pattern = new Regex("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matched case-insensitively, so "Script" or "INSTALLPATH" is refused the same as
        /// "script", at any nesting depth.
        /// </summary>
        private static readonly HashSet<string> UnsafeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "command", "commands", "execute", "script", "scripts", "destination",
            "installPath", "targetPath", "postInstall"
        };

        internal static void ValidateIndex(ReleaseIndexDocument index)
        {
            if (index == null || index.Raw == null)
            {
                throw new InvalidDataException("latest.json inválido.");
            }

            if (!string.Equals(index.Schema, "zenlania-release-index/v1", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Schema de latest.json não suportado.");
            }

            // The version is checked first because ValidateReleasePath builds its required prefix
            // from it.
            ValidateVersion(index.ReleaseVersion, "releaseVersion");
            ValidateReleasePath(index.ManifestPath, index.ReleaseVersion, "manifest");
            ValidateReleasePath(index.SignaturePath, index.ReleaseVersion, "signature");
            // Only the hash's format is checked here; this method compares it with no manifest
            // bytes. ComputeSha256(byte[]) yields uppercase hex that can be compared with it
            // case-insensitively.
            ValidateHash(index.ManifestSha256, "manifestSha256");
            // The raw scan runs after the typed checks, so a document with both a bad field and a
            // forbidden key reports the field error.
            RejectUnsafeKeys(index.Raw, "latest.json");
        }

        /// <summary>
        /// A null or empty expectedVersion skips the cross-check with the index; any other value
        /// must equal the manifest's version exactly, case included.
        /// </summary>
        internal static void ValidateManifest(ReleaseManifestDocument manifest, string expectedVersion)
        {
            if (manifest == null || manifest.Raw == null)
            {
                throw new InvalidDataException("manifest.json inválido.");
            }

            if (!string.Equals(manifest.Schema, "zenlania-release/v1", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Schema de manifest.json não suportado.");
            }

            ValidateVersion(manifest.ReleaseVersion, "releaseVersion");
            if (!string.IsNullOrEmpty(expectedVersion) &&
                !string.Equals(manifest.ReleaseVersion, expectedVersion, StringComparison.Ordinal))
            {
                throw new InvalidDataException("O manifesto não corresponde ao release indicado por latest.json.");
            }

            if (string.IsNullOrEmpty(manifest.NotesPath))
            {
                throw new InvalidDataException("Manifesto sem RELEASE-NOTES.md.");
            }

            ValidateReleasePath(manifest.NotesPath, manifest.ReleaseVersion, "notes");
            // A route must equal "/health" exactly: "/Health" or "/health/" does not count.
            if (!manifest.Routes.Any(item => string.Equals(item, "/health", StringComparison.Ordinal)))
            {
                throw new InvalidDataException("Manifesto sem a rota obrigatória /health.");
            }

            // Only one or two artifacts get past this point; which combination is valid is decided
            // below, once the ids are known.
            if (manifest.Artifacts == null || manifest.Artifacts.Count == 0 || manifest.Artifacts.Count > 2)
            {
                throw new InvalidDataException(
                    "O release precisa conter um pacote seletivo ou os dois pacotes legados Web e API.");
            }

            // Both sets ignore case, so "Pkg.zip" and "pkg.zip" count as duplicates.
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ReleaseArtifactInfo artifact in manifest.Artifacts)
            {
                // ValidateArtifact runs before the duplicate checks, so every id that reaches the
                // set is already one of the three allowed ids, spelled exactly.
                ValidateArtifact(artifact, manifest.ReleaseVersion);
                if (!ids.Add(artifact.Id))
                {
                    throw new InvalidDataException("Artefato duplicado no manifesto: " + artifact.Id);
                }

                if (!fileNames.Add(artifact.FileName))
                {
                    throw new InvalidDataException("Nome de arquivo duplicado no manifesto: " +
                                                   artifact.FileName);
                }
            }

            // The presence of the app id selects the selective layout; otherwise the two-package
            // legacy layout applies. For example, ids {web, app} are selective with a count of 2
            // and are rejected, while ids {web, api} are legacy with a count of 2 and pass the
            // loop below.
            bool selective = ids.Contains("zenlania-app");
            if (selective)
            {
                if (manifest.Artifacts.Count != 1 || !ids.Contains("zenlania-app"))
                {
                    throw new InvalidDataException(
                        "O release seletivo deve conter somente o artefato zenlania-app.");
                }
            }
            else if (manifest.Artifacts.Count != 2)
            {
                throw new InvalidDataException(
                    "O release legado precisa conter exatamente os pacotes Web e API.");
            }

            // A legacy release has two distinct allowed ids and no app id, so this loop confirms
            // the pair is exactly web and api.
            string[] requiredArtifacts = selective ? new string[0] : new[] { "zenlania-web", "zenlania-api" };
            foreach (string requiredId in requiredArtifacts)
            {
                if (!ids.Contains(requiredId))
                {
                    throw new InvalidDataException("Manifesto sem o artefato obrigatório " + requiredId + ".");
                }
            }

            // Components is read only for selective releases; a legacy manifest may declare none.
            if (selective && manifest.Components.Count == 0)
            {
                throw new InvalidDataException("Manifesto seletivo sem componentes declarados.");
            }

            RejectUnsafeKeys(manifest.Raw, "manifest.json");
        }

        /// <summary>
        /// Size is compared first because it is cheap and avoids hashing a file of the wrong
        /// length. A null artifact is reported with the same "not found" message as a missing file.
        /// </summary>
        internal static void ValidateArtifactFile(string file, ReleaseArtifactInfo artifact)
        {
            if (artifact == null || !File.Exists(file))
            {
                throw new InvalidDataException("Artefato não encontrado: " + file);
            }

            long actualSize = new FileInfo(file).Length;
            if (actualSize != artifact.Size)
            {
                throw new InvalidDataException("Tamanho divergente no artefato " + artifact.FileName + ".");
            }

            string actualHash = ComputeSha256(file);
            // ComputeSha256 returns uppercase hex while the manifest may use lowercase, so the
            // comparison ignores case.
            if (!string.Equals(actualHash, artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("SHA-256 divergente no artefato " + artifact.FileName + ".");
            }
        }

        /// <summary>
        /// Streams the file through the hash, so packages of up to 4 GiB are never loaded into
        /// memory whole. BitConverter produces "AB-01-…"; removing the dashes leaves 64 uppercase
        /// hex characters.
        /// </summary>
        internal static string ComputeSha256(string file)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(file))
            {
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Produces the same hex format as the file overload. Null throws ArgumentNullException
        /// before any hashing.
        /// </summary>
        internal static string ComputeSha256(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }

            using (SHA256 sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", string.Empty);
            }
        }

        private static void ValidateArtifact(ReleaseArtifactInfo artifact, string version)
        {
            if (artifact == null || artifact.Raw == null)
            {
                throw new InvalidDataException("Artefato inválido no manifesto.");
            }

            // An ordinal comparison, so ids must match in case exactly, unlike the duplicate sets
            // above.
            if (artifact.Id != "zenlania-web" && artifact.Id != "zenlania-api" && artifact.Id != "zenlania-app")
            {
                throw new InvalidDataException("Artefato não autorizado: " + artifact.Id);
            }

            // Each id maps to exactly one logical target, so an entry cannot point its package at
            // another component's target.
            string expectedTarget = artifact.Id == "zenlania-web" ? "ZENLANIAWeb" :
                                    artifact.Id == "zenlania-api" ? "ZENLANIAApi" : "ZENLANIAApp";
            if (!string.Equals(artifact.Target, expectedTarget, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Destino lógico divergente no artefato " + artifact.Id + ".");
            }

            ValidateVersion(artifact.ComponentVersion, artifact.Id + ".componentVersion");
            // The name must be bare. Path.GetFileName strips any directory, so "x/pkg.zip" differs
            // from its result and fails; separators, colon, asterisk, ".." and a suffix other than
            // .zip are refused. "pkg.zip" passes and "..pkg.zip" fails.
            if (string.IsNullOrEmpty(artifact.FileName) ||
                artifact.FileName != Path.GetFileName(artifact.FileName) ||
                artifact.FileName.IndexOfAny(new[] { '/', '\\', ':', '*' }) >= 0 ||
                artifact.FileName.Contains("..") ||
                !artifact.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Nome de arquivo inválido no artefato " + artifact.Id + ".");
            }

            ValidateReleasePath(artifact.Path, version, artifact.Id);
            // ValidateReleasePath has already required a "releases/<version>/" prefix, so a '/'
            // exists. "releases/123456b/pkg.zip" yields "pkg.zip", which must equal FileName
            // exactly.
            string fileNameFromPath = artifact.Path.Substring(artifact.Path.LastIndexOf('/') + 1);
            if (!string.Equals(fileNameFromPath, artifact.FileName, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Caminho e nome divergentes no artefato " + artifact.Id + ".");
            }

            // Size must be between 1 byte and 4 GiB (4294967296 bytes), inclusive.
            if (artifact.Size <= 0L || artifact.Size > 4294967296L)
            {
                throw new InvalidDataException("Tamanho inválido no artefato " + artifact.Id + ".");
            }

            ValidateHash(artifact.Sha256, artifact.Id + ".sha256");
            RejectUnsafeKeys(artifact.Raw, artifact.Id);
        }

        private static void ValidateVersion(string value, string field)
        {
            if (string.IsNullOrEmpty(value) || !VersionPattern.IsMatch(value))
            {
                throw new InvalidDataException("Versão inválida em " + field + ".");
            }
        }

        private static void ValidateHash(string value, string field)
        {
            if (string.IsNullOrEmpty(value) || !Sha256Pattern.IsMatch(value))
            {
                throw new InvalidDataException("SHA-256 inválido em " + field + ".");
            }
        }

        /// <summary>
        /// Accepts only relative, forward-slash paths under the release's own folder. With version
        /// "123456b", "releases/123456b/manifest.json" passes. "releases/123456b/../x" fails on
        /// "..", "/releases/…" fails on the leading slash, and a path under another version fails
        /// the prefix test.
        /// </summary>
        internal static void ValidateReleasePath(string value, string version, string field)
        {
            string prefix = "releases/" + version + "/";
            if (string.IsNullOrEmpty(value) ||
                value.IndexOfAny(new[] { '\\' }) >= 0 || value.StartsWith("/", StringComparison.Ordinal) ||
                value.Contains("..") || value.Contains("://") || value.Contains("//") ||
                !Regex.IsMatch(value, "^[A-Za-z0-9._/-]+$", RegexOptions.CultureInvariant) ||
                !value.StartsWith(prefix, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Caminho inválido em " + field + ".");
            }
        }

        /// <summary>
        /// Recurses into nested dictionaries and into lists of dictionaries, extending context by
        /// each key so the message names where the key sits, for example "manifest.json.artifacts".
        /// </summary>
        private static void RejectUnsafeKeys(Dictionary<string, object> values, string context)
        {
            foreach (KeyValuePair<string, object> item in values)
            {
                if (UnsafeKeys.Contains(item.Key))
                {
                    throw new InvalidDataException("Campo não permitido em " + context + ": " + item.Key);
                }

                Dictionary<string, object> child = item.Value as Dictionary<string, object>;
                if (child != null)
                {
                    RejectUnsafeKeys(child, context + "." + item.Key);
                }

                IEnumerable collection = item.Value as IEnumerable;
                // A string is excluded because it is also IEnumerable (of chars), and its
                // characters can hold no keys.
                if (collection != null && !(item.Value is string))
                {
                    foreach (object element in collection)
                    {
                        Dictionary<string, object> nested = element as Dictionary<string, object>;
                        if (nested != null)
                        {
                            RejectUnsafeKeys(nested, context + "." + item.Key);
                        }
                    }
                }
            }
        }
    }
}
