/*
 * Reads the release index (latest.json) and the release manifest from their downloaded bytes into
 * typed documents. Each document also keeps the parsed dictionary in Raw, which
 * ReleaseManifestValidator scans for forbidden keys. Bytes that are no JSON object throw
 * InvalidDataException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace TelriTro.Desktop
{
    internal sealed class ReleaseIndexDocument
    {
        public Dictionary<string, object> Raw;
        public string Schema;
        public string ReleaseVersion;
        public string ManifestPath;
        public string SignaturePath;
        public string ManifestSha256;
    }

    internal sealed class ReleaseManifestDocument
    {
        public Dictionary<string, object> Raw;
        public string Schema;
        public string ReleaseVersion;
        public string NotesPath;
        public List<string> Routes = new List<string>();
        public List<string> Components = new List<string>();
        public List<ReleaseArtifactInfo> Artifacts = new List<ReleaseArtifactInfo>();
    }

    internal sealed class ReleaseArtifactInfo
    {
        public Dictionary<string, object> Raw;
        public string Id;
        public string Target;
        public string ComponentVersion;
        public string FileName;
        public string Path;
        public long Size;
        public string Sha256;
    }

    internal static class ReleaseManifestCodec
    {
        internal static ReleaseIndexDocument ParseIndex(byte[] bytes)
        {
            Dictionary<string, object> raw = ParseObject(bytes, "latest.json");
            return new ReleaseIndexDocument
            {
                Raw = raw,
                Schema = ReadString(raw, "schema"),
                ReleaseVersion = ReadString(raw, "releaseVersion"),
                ManifestPath = ReadString(raw, "manifest"),
                SignaturePath = ReadString(raw, "signature"),
                ManifestSha256 = ReadString(raw, "manifestSha256")
            };
        }

        internal static ReleaseManifestDocument ParseManifest(byte[] bytes)
        {
            Dictionary<string, object> raw = ParseObject(bytes, "manifest.json");
            ReleaseManifestDocument manifest = new ReleaseManifestDocument
            {
                Raw = raw,
                Schema = ReadString(raw, "schema"),
                ReleaseVersion = ReadString(raw, "releaseVersion"),
                NotesPath = ReadString(raw, "notes"),
                Routes = ReadStrings(raw, "routes"),
                Components = ReadStrings(raw, "components")
            };
            object artifacts;
            if (raw.TryGetValue("artifacts", out artifacts) && artifacts is IEnumerable && !(artifacts is string))
            {
                foreach (object item in (IEnumerable)artifacts)
                {
                    // An element that is no object becomes a null entry, which the validator refuses.
                    Dictionary<string, object> entry = item as Dictionary<string, object>;
                    manifest.Artifacts.Add(entry == null ? null : new ReleaseArtifactInfo
                    {
                        Raw = entry,
                        Id = ReadString(entry, "id"),
                        Target = ReadString(entry, "target"),
                        ComponentVersion = ReadString(entry, "componentVersion"),
                        FileName = ReadString(entry, "fileName"),
                        Path = ReadString(entry, "path"),
                        Size = ReadLong(entry, "size"),
                        Sha256 = ReadString(entry, "sha256")
                    });
                }
            }

            return manifest;
        }

        private static Dictionary<string, object> ParseObject(byte[] bytes, string name)
        {
            if (bytes == null)
            {
                throw new InvalidDataException(name + " inválido.");
            }

            object parsed;
            try
            {
                string json = new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
                parsed = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }.DeserializeObject(json);
            }
            catch (Exception exception)
            {
                throw new InvalidDataException(name + " não é um JSON válido.", exception);
            }

            Dictionary<string, object> result = parsed as Dictionary<string, object>;
            if (result == null)
            {
                throw new InvalidDataException(name + " não é um objeto JSON.");
            }

            return result;
        }

        private static string ReadString(Dictionary<string, object> values, string key)
        {
            object value;
            return values.TryGetValue(key, out value) ? value as string : null;
        }

        /// <summary>
        /// A size that is missing, not a whole number or out of range reads as 0, which the
        /// validator rejects.
        /// </summary>
        private static long ReadLong(Dictionary<string, object> values, string key)
        {
            object value;
            if (!values.TryGetValue(key, out value) || !(value is int || value is long || value is decimal))
            {
                return 0L;
            }

            decimal number = Convert.ToDecimal(value);
            return number == decimal.Truncate(number) && number >= long.MinValue && number <= long.MaxValue ? (long)number : 0L;
        }

        private static List<string> ReadStrings(Dictionary<string, object> values, string key)
        {
            List<string> result = new List<string>();
            object value;
            if (values.TryGetValue(key, out value) && value is IEnumerable && !(value is string))
            {
                foreach (object item in (IEnumerable)value)
                {
                    string text = item as string;
                    if (!string.IsNullOrEmpty(text)) result.Add(text);
                }
            }

            return result;
        }
    }
}
