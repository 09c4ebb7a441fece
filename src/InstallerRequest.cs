/*
 * The settings of one install or update run: folders, ports, HTTPS files and the update agent's
 * release source. The Web folder and the backup folder follow from InstallRoot.
 */
using System.IO;

namespace TelriTro.Desktop
{
    internal sealed class InstallerRequest
    {
        public string InstallRoot;
        public string ApiInstallPath;
        public string PackageRoot;
        public int ApiPort;
        public int WebPort;
        public bool UseHttps;
        public string CertificateFile;
        public string KeyFile;
        public string HostName;
        public bool StopPortProcesses;
        public bool UpdateFromRelease;
        public bool InstallUpdateAgent;
        public string UpdateSourceUrl;
        public string ManifestPublicKeyXml;
        public string ManifestPublicKeyFile;
        public int UpdateAgentPort;

        /// <summary>
        /// The "Web" folder under InstallRoot, the one MainForm looks for in update mode.
        /// </summary>
        public string WebInstallPath
        {
            get { return Path.Combine(InstallRoot, "Web"); }
        }

        public string BackupRoot
        {
            get { return Path.Combine(InstallRoot, "Backups"); }
        }
    }

    /// <summary>
    /// Files one run installs from: full package archives, or a single selective release archive.
    /// </summary>
    internal sealed class InstallerArtifacts
    {
        public string ApiArchive;
        public string WebArchive;
        public string ModuleArchive;
        public string ZenlaniaWebExecutable;
        public string ZenlaniaWebXml;
        public string MkcertExecutable;
        public string ReleaseArchive;
    }

    internal sealed class InstallResult
    {
        public string ApiUrl;
        public string WebUrl;
        public string AgentUrl;
        public string BackupPath;
        public string MobileCertificatePath;

        /// <summary>
        /// The text shown to the user once the run ends; empty values are left out.
        /// </summary>
        internal string ToSummary()
        {
            string text = "Instalação concluída e serviços validados.\r\n\r\nAPI: " + ApiUrl + "\r\nWeb: " + WebUrl;
            if (!string.IsNullOrEmpty(AgentUrl)) text += "\r\nAgente de atualização: " + AgentUrl;
            if (!string.IsNullOrEmpty(BackupPath)) text += "\r\nBackup: " + BackupPath;
            if (!string.IsNullOrEmpty(MobileCertificatePath)) text += "\r\nCertificado para celular: " + MobileCertificatePath;
            return text;
        }
    }

    internal sealed class PortOwner
    {
        public int Port;
        public int ProcessId;
        public string ProcessName;

        public override string ToString()
        {
            return "Porta " + Port + ": " + ProcessName + " (PID " + ProcessId + ")";
        }
    }
}
