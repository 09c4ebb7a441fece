/*
 * The installer window's jobs, run here as MainForm runs them: each test builds the
 * InstallerRequest the way MainForm.CreateRequest does and calls the engine the way its buttons
 * do, against the stand-ins in stubs/ (sc.exe and the other Windows tools first on PATH, the
 * System.ServiceProcess stand-in, the service wrappers and the sample payload).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;

namespace TelriTro.Desktop.Tests
{
    /// <summary>
    /// Builds the stand-ins and the payload beside the test assembly, puts stubs/path first on
    /// PATH, gives the run its own service registry and loads the System.ServiceProcess
    /// stand-in unless MONO_PATH already did.
    /// </summary>
    public sealed class InstallerStandIns : IDisposable
    {
        internal readonly string Stubs;
        internal readonly string Work;

        public InstallerStandIns()
        {
            Stubs = FindStubs();
            Work = Path.Combine(Path.GetTempPath(), "telritro-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Work);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "path") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("TELRITRO_SC_DIR", Path.Combine(Work, "services"));
            Environment.SetEnvironmentVariable("TELRITRO_FIREWALL_FILE", Path.Combine(Work, "firewall.jsonl"));
            Run("bash", ProcessRunner.Quote(Path.Combine(Stubs, "build.sh")) + " " + ProcessRunner.Quote(AppDomain.CurrentDomain.BaseDirectory));
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == "System.ServiceProcess");
            string standIn = Path.Combine(Stubs, "bin", "gac", "System.ServiceProcess.dll");
            if (loaded == null) loaded = Assembly.LoadFrom(standIn);
            Assert.True(loaded.Location.StartsWith(Stubs), "System.ServiceProcess veio de " + loaded.Location + "; ponha stubs/bin/gac no MONO_PATH.");
        }

        internal static string FindStubs()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "stubs", "build.sh"))) folder = Path.GetDirectoryName(folder);
            return Path.Combine(folder, "stubs");
        }

        internal static string Run(string file, string arguments)
        {
            ProcessResult result = ProcessRunner.Run(file, arguments, null, false);
            Assert.True(result.ExitCode == 0, file + " " + arguments + ": " + result.Output);
            return result.Output;
        }

        public void Dispose()
        {
            foreach (string service in new[] { "ZENLANIAApi", "ZENLANIAWeb" }) ProcessRunner.Run("sc.exe", "stop " + service, null, false);
            try { Directory.Delete(Work, true); } catch { }
        }
    }

    public class InstallerJobTests : IClassFixture<InstallerStandIns>
    {
        private readonly InstallerStandIns standIns;
        private readonly ITestOutputHelper output;

        public InstallerJobTests(InstallerStandIns standIns, ITestOutputHelper output)
        {
            this.standIns = standIns;
            this.output = output;
        }

        /// <summary>
        /// The request MainForm.CreateRequest builds for the given root, ports and HTTPS files.
        /// </summary>
        private InstallerRequest Request(string root, bool https = false, string certificate = "", string key = "")
        {
            return new InstallerRequest
            {
                InstallRoot = Path.GetFullPath(root),
                ApiInstallPath = Path.Combine(root, "PridaTor"),
                ApiPort = FreePort(),
                WebPort = FreePort(),
                UseHttps = https,
                CertificateFile = certificate,
                KeyFile = key,
                HostName = "localhost",
                PackageRoot = InstallerLayout.ResolvePayloadDirectory(),
                UpdateFromRelease = false,
                InstallUpdateAgent = false,
                UpdateSourceUrl = string.Empty,
                ManifestPublicKeyFile = string.Empty,
                UpdateAgentPort = 8090,
            };
        }

        private InstallerEngine Engine(InstallerRequest request)
        {
            return new InstallerEngine(request, (percent, text) => output.WriteLine(percent + "% " + text), line => output.WriteLine(line));
        }

        /// <summary>
        /// Instalar ou reparar / Atualizar: both run Install, and as in MainForm.StartInstallation
        /// ports in use are stopped once the user agrees, as here.
        /// </summary>
        private InstallResult Install(InstallerRequest request)
        {
            request.StopPortProcesses = Engine(request).GetPortOwners().Count > 0;
            return Engine(request).Install();
        }

        private string NewRoot()
        {
            return Path.Combine(standIns.Work, Guid.NewGuid().ToString("N").Substring(0, 8));
        }

        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string Get(string url)
        {
            using (WebClient client = new WebClient()) return client.DownloadString(url);
        }

        /// <summary>
        /// Gerar certificado: mkcert.exe from the payload, called as MainForm calls it.
        /// </summary>
        private string[] GenerateCertificate(string root)
        {
            string mkcert = ArtifactLocator.FindOptionalFile(InstallerLayout.ResolvePayloadDirectory(), "mkcert.exe");
            string folder = Path.Combine(root, "Certificates");
            Directory.CreateDirectory(folder);
            string certificate = Path.Combine(folder, "server.crt"), key = Path.Combine(folder, "server.key");
            ProcessRunner.Run(mkcert, "-install", output.WriteLine, true);
            ProcessRunner.Run(mkcert, "-cert-file " + ProcessRunner.Quote(certificate) + " -key-file " + ProcessRunner.Quote(key) + " " +
                ProcessRunner.Quote("localhost") + " localhost 127.0.0.1", output.WriteLine, true);
            return new[] { certificate, key };
        }

        [Fact]
        public void VerifyEnvironmentFindsThePackagesAndAPortInUse()
        {
            InstallerRequest request = Request(NewRoot());
            TcpListener other = new TcpListener(IPAddress.Any, request.ApiPort);
            other.Start();
            try
            {
                InstallerEngine engine = Engine(request);
                InstallerArtifacts artifacts = engine.FindArtifacts();
                Assert.EndsWith("ZENLANIAApi-Windows-Server-2012-1.0.0.zip", artifacts.ApiArchive);
                Assert.EndsWith("zenlania-contagem-api-1.2.0.tgz", artifacts.ModuleArchive);
                PortOwner owner = engine.GetPortOwners().Single();
                Assert.Equal(request.ApiPort, owner.Port);
                Assert.Equal(Process.GetCurrentProcess().Id, owner.ProcessId);
            }
            finally
            {
                other.Stop();
            }
        }

        [Fact]
        public void GenerateCertificateWritesCertificateAndKey()
        {
            string[] files = GenerateCertificate(NewRoot());
            Assert.Contains("BEGIN CERTIFICATE", File.ReadAllText(files[0]));
            Assert.Contains("PRIVATE KEY", File.ReadAllText(files[1]));
        }

        [Fact]
        public void InstallOverHttpStartsBothServices()
        {
            InstallerRequest request = Request(NewRoot());
            InstallResult result = Install(request);
            Assert.Contains("\"contagem\":\"1.2.0\"", Get(result.ApiUrl));
            Assert.Contains("ZENLANIA", Get(result.WebUrl));
            Assert.Contains("ZENLANIAContagem", Get("http://localhost:" + request.WebPort + "/ZENLANIAContagem/"));
            Assert.Contains("\"ZENLANIA Web (TCP " + request.WebPort + ")\"", File.ReadAllText(Path.Combine(standIns.Work, "firewall.jsonl")));
        }

        [Fact]
        public void UpdateReplacesFilesAndKeepsEnvAndData()
        {
            InstallerRequest request = Request(NewRoot());
            Install(request);
            string env = Path.Combine(request.ApiInstallPath, ".env");
            File.AppendAllText(env, "LOJA=0042\r\n");
            File.WriteAllText(Path.Combine(request.ApiInstallPath, "src", "leftover.js"), "//");
            InstallResult result = Install(request);
            Assert.Contains("LOJA=0042", File.ReadAllText(env));
            Assert.False(File.Exists(Path.Combine(request.ApiInstallPath, "src", "leftover.js")));
            Assert.Equal(2, File.ReadAllLines(Path.Combine(request.ApiInstallPath, "data", "starts.log")).Length);
            Assert.True(Directory.Exists(Path.Combine(result.BackupPath, "ZENLANIAApi-anterior")));
        }

        [Fact]
        public void InstallOverHttpsUsesTheGeneratedCertificate()
        {
            string root = NewRoot();
            string[] files = GenerateCertificate(root);
            InstallerRequest request = Request(root, true, files[0], files[1]);
            InstallResult result = Install(request);
            Assert.StartsWith("https://", result.ApiUrl);
            Assert.True(File.Exists(Path.ChangeExtension(result.MobileCertificatePath, ".cer")));
            Assert.Contains("HTTPS_ENABLED=true", File.ReadAllText(Path.Combine(request.ApiInstallPath, ".env")));
        }

        [Fact]
        public void FailedValidationRestoresThePreviousInstall()
        {
            InstallerRequest request = Request(NewRoot());
            InstallResult first = Install(request);
            string broken = Path.Combine(standIns.Work, "broken-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(broken);
            foreach (string file in Directory.GetFiles(request.PackageRoot)) File.Copy(file, Path.Combine(broken, Path.GetFileName(file)));
            using (ZipArchive api = ZipFile.Open(Directory.GetFiles(broken, "ZENLANIAApi*.zip").Single(), ZipArchiveMode.Update))
            {
                api.GetEntry("ZENLANIAApi/src/server.js").Delete();
                using (StreamWriter writer = new StreamWriter(api.CreateEntry("ZENLANIAApi/src/server.js").Open()))
                    writer.Write("setInterval(function () {}, 60000); // runs, but never answers\n");
            }
            request.PackageRoot = broken;
            Assert.ThrowsAny<InvalidOperationException>(() => Install(request));
            Assert.Contains("createServer", File.ReadAllText(Path.Combine(request.ApiInstallPath, "src", "server.js")));
            HttpTools.WaitForSuccess(first.ApiUrl, 30000, false);
            HttpTools.WaitForSuccess(first.WebUrl, 30000, false);
        }

        /// <summary>
        /// What ReleaseUpdater.Apply does after Configure: download and check the published
        /// release, then install its selective archive over the running install.
        /// </summary>
        [Fact]
        public void DownloadedSelectiveReleaseReplacesOneWebModule()
        {
            InstallerRequest request = Request(NewRoot());
            Install(request);
            using (PublishedRelease release = new PublishedRelease())
            {
                request.UpdateFromRelease = true;
                request.UpdateSourceUrl = release.BaseUrl;
                request.ManifestPublicKeyXml = release.PublicKeyXml;
                InstallResult result;
                using (ReleasePackage package = ReleaseClient.DownloadAndValidate(UpdateAgentConfiguration.FromRequest(request), (percent, text) => output.WriteLine(percent + "% " + text), output.WriteLine))
                    result = Engine(request).InstallSelectiveRelease(package.Artifacts.ReleaseArchive);
                Assert.Contains("Contagem 2.0", Get(result.WebUrl + "ZENLANIAContagem/"));
                Assert.Contains("1.0.0", Get(result.WebUrl + "ZENLANIA/"));
            }

            // A selective release carrying the API, applied with another API port than its XML's.
            string apiRelease = Path.Combine(standIns.Work, Guid.NewGuid().ToString("N").Substring(0, 8) + ".zip");
            using (ZipArchive zip = ZipFile.Open(apiRelease, ZipArchiveMode.Create))
                foreach (string file in Directory.GetFiles(request.ApiInstallPath, "*", SearchOption.AllDirectories))
                    zip.CreateEntryFromFile(file, "ZENLANIAApi/" + file.Substring(request.ApiInstallPath.Length + 1));
            request.ApiPort = FreePort();
            Assert.Contains("\"contagem\":\"1.2.0\"", Get(Engine(request).InstallSelectiveRelease(apiRelease).ApiUrl));
        }

        /// <summary>
        /// The title bar's close button lies above the title label that fills the bar, so a click
        /// on it reaches it.
        /// </summary>
        [Fact]
        public void CloseButtonIsOnTopOfTheTitle()
        {
            using (MainForm form = new MainForm())
            {
                Button close = form.Controls.OfType<Panel>().SelectMany(panel => panel.Controls.OfType<Button>()).Single(button => button.Text.EndsWith("Fechar"));
                Point center = new Point(close.Left + close.Width / 2, close.Top + close.Height / 2);
                Assert.Same(close, close.Parent.GetChildAtPoint(center));
            }
        }
    }
}
