/*
 * Connects an installer request to ReleaseClient and InstallerEngine. Check only queries the
 * release, while Apply downloads and validates the packages. Apply then installs either the
 * selective archive or the separate Web/API artifacts, and disposes the package afterwards.
 */
using System;

namespace TelriTro.Desktop
{
    internal sealed class ReleaseUpdater
    {
        private readonly InstallerRequest request;
        private readonly Action<int, string> progress;
        private readonly Action<string> log;

        internal ReleaseUpdater(InstallerRequest request, Action<int, string> progress, Action<string> log)
        {
            this.request = request;
            this.progress = progress;
            this.log = log;
        }

        internal ReleaseCheckResult Check()
        {
            UpdateAgentConfiguration config = UpdateAgentConfiguration.FromRequest(request);
            return ReleaseClient.Check(config, progress, log);
        }

        /// <summary>
        /// progress is called directly here, so Apply needs a non-null progress delegate. The
        /// package is disposed whether installation returns or throws.
        /// </summary>
        internal InstallResult Apply()
        {
            progress(1, "Preparando a atualização por Web/API...");
            UpdateAgentConfiguration config = UpdateAgentConfiguration.Configure(request);
            using (ReleasePackage package = ReleaseClient.DownloadAndValidate(config, progress, log))
            {
                progress(55, "Pacotes validados. Iniciando a troca transacional...");
                InstallerEngine engine = new InstallerEngine(request, progress, log);
                if (!String.IsNullOrEmpty(package.Artifacts.ReleaseArchive))
                {
                    return engine.InstallSelectiveRelease(package.Artifacts.ReleaseArchive);
                }
                return engine.InstallArtifacts(package.Artifacts);
            }
        }
    }
}
