/*
 * Carries the outcome of a release check: the parsed index and manifest, the raw manifest bytes,
 * the base address, the notes and the total package size. ReleasePackage pairs that check with a
 * temporary folder holding the release and deletes the folder when disposed.
 */
using System;
using System.IO;

namespace TelriTro.Desktop
{
    internal sealed class ReleaseCheckResult
    {
        public ReleaseIndexDocument Index;
        public ReleaseManifestDocument Manifest;
        public byte[] ManifestBytes;
        public Uri BaseUri;
        public string Notes;
        public long TotalArtifactBytes;

        internal string Summary
        {
            get
            {
                // Manifest and its Artifacts must be set. The result reads, for example, "Release
                // 123456b disponível; 1 pacotes, 5000 bytes.", followed by the trimmed notes when
                // present.
                string value = "Release " + Manifest.ReleaseVersion + " disponível; " +
                               Manifest.Artifacts.Count + " pacotes, " + TotalArtifactBytes + " bytes.";
                if (!string.IsNullOrWhiteSpace(Notes))
                {
                    value += " " + Notes.Trim();
                }

                return value;
            }
        }
    }

    internal sealed class ReleasePackage : IDisposable
    {
        /// <summary>
        /// Dispose deletes this folder recursively, so it must hold nothing outside this package.
        /// </summary>
        internal readonly string Root;
        internal readonly ReleaseCheckResult Check;
        internal readonly InstallerArtifacts Artifacts;
        private bool disposed;

        internal ReleasePackage(string root, ReleaseCheckResult check, InstallerArtifacts artifacts)
        {
            Root = root;
            Check = check;
            Artifacts = artifacts;
        }

        /// <summary>
        /// A second call returns at once. Errors during deletion, such as a locked file, are
        /// swallowed, so the folder may remain afterwards.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            try
            {
                if (Directory.Exists(Root))
                {
                    Directory.Delete(Root, true);
                }
            }
            catch
            {
            }
        }
    }
}
