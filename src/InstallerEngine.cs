/*
 * Installs or updates a Node-based API service (ZENLANIAApi) and a static web service (ZENLANIAWeb) on
 * Windows, either from full package archives or from a selective release ZIP that carries only
 * some components. Both paths run in the same order: check for administrator rights, create a
 * backup folder, and stage the new files in temporary folders. They then record the current
 * service registrations and running state. Finally they pass four ordered steps (stop, replace,
 * start, validate) and a rollback delegate to UpdateWorkflow.Run. Instance fields carry the
 * recorded service state, the DirectoryUpdate objects and the backup path from those steps into
 * the rollback methods. Services are driven through ServiceController, sc.exe, netsh.exe and the
 * service wrappers' own install and uninstall verbs, and ports are checked by parsing netstat
 * output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

namespace TelriTro.Desktop
{
    /// <summary>
    /// Each public or internal entry point overwrites the per-run fields below, so the rollback
    /// methods always see the state of the latest run on this instance.
    /// </summary>
    internal sealed class InstallerEngine
    {
        private readonly InstallerRequest _request;
        /// <summary>
        /// Receives a percentage and a message; the full install reports 5, 12, 22, 42, 58, 68, 80,
        /// 91 and 100 in that order.
        /// </summary>
        private readonly Action<int, string> _progress;
        private readonly Action<string> _log;
        /// <summary>
        /// Set by CreateBackup before any staging. ActivateStages builds the previous-file folders
        /// under it, and the result objects report it back to the caller.
        /// </summary>
        private string _backupPath;
        /// <summary>
        /// Assigned only in ActivateStages, so both stay null if the full install fails earlier;
        /// RestoreBackup then restores no files.
        /// </summary>
        private DirectoryUpdate _apiUpdate;
        private DirectoryUpdate _webUpdate;
        private bool _apiWasRunning;
        private bool _webWasRunning;
        /// <summary>
        /// An empty string means no executable could be read for the service. RestoreService treats
        /// that as "the service did not exist" and deletes it instead of reinstalling it.
        /// </summary>
        private string _previousApiServiceExecutable;
        private string _previousWebServiceExecutable;
        private bool _agentServiceWasPresent;
        private bool _agentWasRunning;
        /// <summary>
        /// Set only when EnsureUpdateAgent created the agent service with sc create. RestoreAgent
        /// deletes the service only when this is true and the service was absent beforehand.
        /// </summary>
        private bool _agentCreated;
        private string _previousAgentServiceExecutable;
        /// <summary>
        /// Allow-list of module folder names accepted from a selective release, compared
        /// case-insensitively; any other folder name makes the selective stage throw
        /// InvalidDataException.
        /// </summary>
        private static readonly HashSet<string> ReleaseWebModules = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ZENLANIA", "ZENLANIAClientes", "ZENLANIAContagem", "ZENLANIAControleDeProducao", "ZENLANIAEstruturaMercadologica",
            "ZENLANIAFiguraFiscal", "ZENLANIAFornecedores", "ZENLANIAFuncionarios", "ZENLANIALojas", "ZENLANIAParametros",
            "ZENLANIAParametrosDoSistema", "ZENLANIAProdutos", "ZENLANIATransferencia", "ZENLANIAUsuarios", "ZENLANIALog"
        };

        public InstallerEngine(InstallerRequest request, Action<int, string> progress, Action<string> log)
        {
            _request = request;
            _progress = progress;
            _log = log;
        }

        /// <summary>
        /// The three archives are required and are located in PackageRoot by name prefix and
        /// extension. The mkcert executable is optional. ZENLANIAWeb.exe and ZENLANIAWeb.xml come from the
        /// installer's own folder rather than from the package.
        /// </summary>
        public InstallerArtifacts FindArtifacts()
        {
            return new InstallerArtifacts
            {
                ApiArchive = ArtifactLocator.FindRequiredArchive(_request.PackageRoot, "ZENLANIAApi-Windows-Server-2012", ".zip"),
                WebArchive = ArtifactLocator.FindRequiredArchive(_request.PackageRoot, "ZENLANIA-Web-Portable-Windows", ".zip"),
                ModuleArchive = ArtifactLocator.FindRequiredArchive(
                    _request.PackageRoot, "zenlania-contagem-api-", ".tgz"),
                ZenlaniaWebExecutable = InstallerLayout.ResolveInstallerFile("ZENLANIAWeb.exe"),
                ZenlaniaWebXml = InstallerLayout.ResolveInstallerFile("ZENLANIAWeb.xml"),
                MkcertExecutable = ArtifactLocator.FindOptionalFile(_request.PackageRoot, "mkcert.exe")
            };
        }

        public List<PortOwner> GetPortOwners()
        {
            var selectedPorts = new HashSet<int> { _request.ApiPort, _request.WebPort };
            var netstat = ProcessRunner.Run("netstat.exe", "-ano -p TCP", null, false);
            var owners = new List<PortOwner>();
            foreach (var outputLine in netstat.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var columns = outputLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // `&&` binds tighter than `||`, so a line is skipped when it has fewer than five
                // columns or when it contains neither LISTEN nor ESCUT. This accepts netstat
                // output in either wording.
                if (columns.Length < 5 || outputLine.IndexOf("LISTEN", StringComparison.OrdinalIgnoreCase) < 0
                    && outputLine.IndexOf("ESCUT", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                int port;
                // The local address is in column 1. Lines for other ports, or with an address that
                // has no parsable port, are ignored.
                if (!TryGetPort(columns[1], out port) || !selectedPorts.Contains(port))
                {
                    continue;
                }

                int pid;
                // A process that listens on both IPv4 and IPv6 for one port appears on two netstat
                // lines; the Any check records that port and PID pair only once.
                if (!int.TryParse(columns[columns.Length - 1], out pid) || owners.Any(existing => existing.Port == port && existing.ProcessId == pid))
                {
                    continue;
                }

                string processName = "desconhecido";
                // The process may exit between the netstat run and this lookup; the name then
                // stays "desconhecido" instead of failing the scan.
                try { processName = Process.GetProcessById(pid).ProcessName + ".exe"; } catch { }
                owners.Add(new PortOwner { Port = port, ProcessId = pid, ProcessName = processName });
            }

            // Sorting by port keeps error messages that join these owners in a stable order.
            return owners.OrderBy(owner => owner.Port).ToList();
        }

        public InstallResult Install()
        {
            return InstallArtifacts(FindArtifacts());
        }

        /// <summary>
        /// Runs the full update with artifacts the caller has already resolved. Install passes the
        /// result of FindArtifacts here.
        /// </summary>
        internal InstallResult InstallArtifacts(InstallerArtifacts artifacts)
        {
            // Checked before anything is read, written or stopped, so a non-elevated run leaves
            // the machine untouched.
            EnsureAdministrator();
            // Only the API and web archives are mandatory here. A null ModuleArchive sends
            // PrepareApiStage down the path that checks the module already embedded in the API
            // package.
            if (artifacts == null || string.IsNullOrEmpty(artifacts.ApiArchive) || string.IsNullOrEmpty(artifacts.WebArchive))
            {
                throw new InvalidOperationException("Os pacotes Web e API são obrigatórios para a atualização.");
            }
            _progress(5, "Verificando os arquivos do instalador...");
            _log("Arquivos do pacote validados.");

            // Any listener counts, including ZENLANIAApi or ZENLANIAWeb already running on those ports. So
            // unless StopPortProcesses is set, the update stops here before a backup is made
            // whenever either port is in use.
            var ownersBeforeUpdate = GetPortOwners();
            if (ownersBeforeUpdate.Count > 0 && !_request.StopPortProcesses)
            {
                throw new InvalidOperationException("As portas selecionadas estão em uso: " +
                    string.Join("; ", ownersBeforeUpdate.Select(owner => owner.ToString()).ToArray()));
            }

            _progress(12, "Criando backup das configurações atuais...");
            _backupPath = CreateBackup();

            // The general staging area sits under InstallRoot. The API stage is placed in a
            // separate folder inside the parent directory of ApiInstallPath. Only stagingRoot is
            // created here; the API staging folders are created when CopyDirectory first writes
            // into apiStage.
            var stagingRoot = Path.Combine(_request.InstallRoot, ".installer-staging", Guid.NewGuid().ToString("N"));
            var apiStagingRoot = Path.Combine(
                Path.GetDirectoryName(_request.ApiInstallPath),
                ".TelriTro-staging",
                Guid.NewGuid().ToString("N"));
            var apiStage = Path.Combine(apiStagingRoot, "ZENLANIAApi");
            var webStage = Path.Combine(stagingRoot, "Web");
            Directory.CreateDirectory(stagingRoot);

            try
            {
                _progress(22, "Preparando a nova ZENLANIAApi...");
                PrepareApiStage(artifacts, stagingRoot, apiStage);
                _progress(42, "Preparando o ZENLANIA Web e os módulos...");
                PrepareWebStage(artifacts, stagingRoot, webStage);
                // Validation runs after both stages are built and before any service is touched. A
                // bad package therefore fails with only the backup folder and the staging folders
                // created, and the finally block removes the staging folders.
                ValidateStage(apiStage, "ZENLANIAApi", "src/server.js");
                ValidateStage(webStage, "ZENLANIAWeb", "static-server.js");
                ValidateHttpsSupport(apiStage, webStage);

                // Service state is recorded before the first stop step runs, so RestoreBackup and
                // RestoreAgent can put back the registrations and running flags that existed at
                // the start.
                _previousApiServiceExecutable = GetServiceExecutable("ZENLANIAApi");
                _previousWebServiceExecutable = GetServiceExecutable("ZENLANIAWeb");
                _apiWasRunning = IsServiceRunning("ZENLANIAApi");
                _webWasRunning = IsServiceRunning("ZENLANIAWeb");
                _agentServiceWasPresent = ServiceExists("ZENLANIAUpdateAgent");
                _previousAgentServiceExecutable = GetServiceExecutable("ZENLANIAUpdateAgent");
                _agentWasRunning = IsServiceRunning("ZENLANIAUpdateAgent");

                InstallResult result = null;
                // The four lambdas are passed in stop, replace, start, validate order, with
                // RestoreBackup as the rollback delegate and _log for messages.
                UpdateWorkflow.Run(
                    () =>
                    {
                        _progress(58, "Parando serviços e liberando os arquivos...");
                        StopServicesAndReleasePorts();
                    },
                    () =>
                    {
                        // Runs after the services have stopped. It picks up the live .env and data
                        // folder as they are at that moment, so anything the running API wrote
                        // after staging is carried into the stage.
                        var currentEnv = Path.Combine(_request.ApiInstallPath, ".env");
                        if (File.Exists(currentEnv)) File.Copy(currentEnv, Path.Combine(apiStage, ".env"), true);
                        CopyExistingDirectory(Path.Combine(_request.ApiInstallPath, "data"), Path.Combine(apiStage, "data"));
                        // Runs again because the .env just copied replaces the staged one that
                        // already held the port and TLS settings. The XML is rewritten so both
                        // files match.
                        ConfigureEnvironment(Path.Combine(apiStage, ".env"), Path.Combine(apiStage, "certs"));
                        ConfigureApiXml(Path.Combine(apiStage, "ZENLANIAApi.xml"), Path.Combine(apiStage, "certs"));
                        _progress(68, "Substituindo os arquivos antigos...");
                        ActivateStages(apiStage, webStage);
                    },
                    () =>
                    {
                        _progress(80, "Iniciando os serviços atualizados...");
                        RegisterAndStartServices();
                    },
                    () =>
                    {
                        _progress(91, "Validando ZENLANIAApi e ZENLANIA Web...");
                        // result is captured by the lambda and stays null unless the validation
                        // step completes.
                        result = ValidateServices();
                    },
                    RestoreBackup,
                    _log);
                _progress(100, "Instalação concluída.");
                return result;
            }
            finally
            {
                // Both staging roots are removed on success and on failure. TryDelete swallows
                // errors, so a locked file cannot hide the original exception.
                TryDelete(stagingRoot);
                TryDelete(apiStagingRoot);
            }
        }

        private void PrepareApiStage(InstallerArtifacts artifacts, string stagingRoot, string apiStage)
        {
            var apiExtract = Path.Combine(stagingRoot, "api-extract");
            ArchiveTools.ExtractZip(artifacts.ApiArchive, apiExtract);
            var apiExe = ArtifactLocator.FindRequiredFile(apiExtract, "ZENLANIAApi.exe");
            var payload = Path.GetDirectoryName(apiExe);
            if (!File.Exists(Path.Combine(payload, "src", "server.js")))
            {
                throw new InvalidOperationException("O pacote da ZENLANIAApi não contém src\\server.js.");
            }
            // Only entries directly under the payload root are excluded. For example payload\data
            // is skipped, while payload\src\data is copied.
            CopyDirectory(payload, apiStage, path => !IsPreservedApiPath(path, payload));
            ValidateApiSupportDependencies(apiStage);

            // A live .env wins. Without one, .env.example from the package seeds the file, and a
            // package lacking both is rejected.
            var currentEnv = Path.Combine(_request.ApiInstallPath, ".env");
            if (File.Exists(currentEnv)) File.Copy(currentEnv, Path.Combine(apiStage, ".env"), true);
            else
            {
                var envExample = Path.Combine(apiStage, ".env.example");
                if (!File.Exists(envExample)) throw new InvalidOperationException("O pacote da ZENLANIAApi não contém .env.example.");
                File.Copy(envExample, Path.Combine(apiStage, ".env"), true);
            }
            CopyExistingDirectory(Path.Combine(_request.ApiInstallPath, "data"), Path.Combine(apiStage, "data"));
            CopyExistingDirectory(Path.Combine(_request.ApiInstallPath, "certs"), Path.Combine(apiStage, "certs"));
            // With HTTPS on, this also copies the requested certificate and key into the staged
            // certs folder, overwriting any certs copied from the live install.
            ConfigureEnvironment(Path.Combine(apiStage, ".env"), Path.Combine(apiStage, "certs"));
            ConfigureApiXml(Path.Combine(apiStage, "ZENLANIAApi.xml"), Path.Combine(apiStage, "certs"));

            var modulePath = Path.Combine(apiStage, "node_modules", "@zenlania", "contagem-api");
            // With no module tarball, the module shipped inside the API package must have
            // package.json, src\index.js and a version value.
            if (string.IsNullOrEmpty(artifacts.ModuleArchive))
            {
                var embeddedManifest = Path.Combine(modulePath, "package.json");
                var embeddedEntry = Path.Combine(modulePath, "src", "index.js");
                if (!File.Exists(embeddedManifest) || !File.Exists(embeddedEntry))
                {
                    throw new InvalidOperationException("O pacote da ZENLANIAApi não contém o módulo interno @zenlania/contagem-api.");
                }
                var embeddedJson = File.ReadAllText(embeddedManifest);
                // Takes the first "version" string in package.json. Groups[1].Value is empty when
                // nothing matches, which the next check rejects.
                var embeddedVersion = Regex.Match(embeddedJson, "\"version\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
                if (string.IsNullOrEmpty(embeddedVersion))
                {
                    throw new InvalidOperationException("O package.json do módulo interno Contagem não possui versão.");
                }
                _log("Módulo Contagem interno validado: " + embeddedVersion);
                return;
            }
            var packages = Path.Combine(apiStage, "packages-dist");
            Directory.CreateDirectory(packages);
            // The tarball is copied into packages-dist only when a file of the same name is not
            // already present in the stage.
            var tarballDestination = Path.Combine(packages, Path.GetFileName(artifacts.ModuleArchive));
            if (!File.Exists(tarballDestination)) File.Copy(artifacts.ModuleArchive, tarballDestination, true);

            var moduleExtract = Path.Combine(stagingRoot, "module-extract");
            ModuleArchive.Extract(artifacts.ModuleArchive, moduleExtract);
            var moduleRoot = Path.Combine(moduleExtract, "package");
            var manifest = File.ReadAllText(Path.Combine(moduleRoot, "package.json"));
            var version = Regex.Match(manifest, "\"version\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
            // The archive name must be exactly "zenlania-contagem-api-" plus the manifest version plus
            // ".tgz", compared case-sensitively. For example, version 2.3.1 requires
            // zenlania-contagem-api-2.3.1.tgz. An empty version produces the name
            // "zenlania-contagem-api-.tgz". The extracted contents are read from the "package" folder
            // that the code expects at the tarball's top level.
            if (Path.GetFileName(artifacts.ModuleArchive) != "zenlania-contagem-api-" + version + ".tgz" ||
                !File.Exists(Path.Combine(moduleRoot, "src", "index.js")))
            {
                throw new InvalidOperationException("Nome, versão ou entrada do módulo Contagem divergente.");
            }
            // The staged module folder is cleared first, so files from the copy inside the API
            // package do not mix with the tarball's files.
            if (Directory.Exists(modulePath)) Directory.Delete(modulePath, true);
            CopyDirectory(moduleRoot, modulePath, path => true);
            _log("Módulo Contagem preparado: " + version);
        }

        private static void ValidateApiSupportDependencies(string apiStage)
        {
            var localLojasModule = Path.Combine(apiStage, "src", "modules", "local-lojas-module.js");
            if (!File.Exists(localLojasModule)) return;

            var lojasModule = Path.Combine(apiStage, "node_modules", "@zenlania", "lojas-api", "src", "lojas.js");
            if (!File.Exists(lojasModule))
            {
                throw new InvalidOperationException("O pacote da ZENLANIAApi não contém o módulo interno @zenlania/lojas-api: " + lojasModule);
            }

            var trustedRoots = Path.Combine(Path.GetDirectoryName(lojasModule), "certs", "icp-brasil-v10.pem");
            if (!File.Exists(trustedRoots))
            {
                throw new InvalidOperationException("Pacote incompleto: certificado interno da SEFAZ ausente: " + trustedRoots);
            }
        }

        /// <summary>
        /// Stages the web server: the folder holding static-server.js becomes the payload root, and
        /// it must contain ZENLANIA and ZENLANIAContagem with an index.html each. Root-level logs and certs
        /// are skipped, then the live install's certs are copied in.
        /// </summary>
        private void PrepareWebStage(InstallerArtifacts artifacts, string stagingRoot, string webStage)
        {
            var webExtract = Path.Combine(stagingRoot, "web-extract");
            ArchiveTools.ExtractZip(artifacts.WebArchive, webExtract);
            var staticServer = ArtifactLocator.FindRequiredFile(webExtract, "static-server.js");
            var webPayload = Path.GetDirectoryName(staticServer);
            if (!File.Exists(Path.Combine(webPayload, "web", "ZENLANIA", "index.html")) ||
                !File.Exists(Path.Combine(webPayload, "web", "ZENLANIAContagem", "index.html")))
            {
                throw new InvalidOperationException("O pacote ZENLANIA Web não contém ZENLANIA e ZENLANIAContagem.");
            }
            CopyDirectory(webPayload, webStage, path => !IsPreservedWebPath(path, webPayload));
            // The installer's own ZENLANIAWeb.exe and ZENLANIAWeb.xml overwrite any copies from the package
            // before ConfigureWebXml edits the XML.
            File.Copy(artifacts.ZenlaniaWebExecutable, Path.Combine(webStage, "ZENLANIAWeb.exe"), true);
            File.Copy(artifacts.ZenlaniaWebXml, Path.Combine(webStage, "ZENLANIAWeb.xml"), true);
            CopyExistingDirectory(Path.Combine(_request.WebInstallPath, "certs"), Path.Combine(webStage, "certs"));
            ConfigureWebXml(Path.Combine(webStage, "ZENLANIAWeb.xml"), Path.Combine(webStage, "certs"));
        }

        /// <summary>
        /// Stops both services and waits for processes running from either install folder. The
        /// ports are then checked again; listeners still present are killed only when
        /// StopPortProcesses allows it, and any failure here aborts the stop step.
        /// </summary>
        private void StopServicesAndReleasePorts()
        {
            StopService("ZENLANIAApi");
            StopService("ZENLANIAWeb");
            WaitForServiceProcesses(_request.ApiInstallPath);
            WaitForServiceProcesses(_request.WebInstallPath);

            var owners = GetPortOwners();
            if (owners.Count == 0) return;
            if (!_request.StopPortProcesses)
            {
                throw new InvalidOperationException("As portas continuam em uso: " +
                    string.Join("; ", owners.Select(owner => owner.ToString()).ToArray()));
            }

            foreach (var owner in owners)
            {
                // PIDs of 4 or below, and this installer's own process, are never killed; finding
                // one aborts the update.
                if (owner.ProcessId <= 4 || owner.ProcessId == Process.GetCurrentProcess().Id)
                {
                    throw new InvalidOperationException(
                        "A porta " + owner.Port + " pertence a um processo protegido (PID " + owner.ProcessId + "). " +
                        "A atualização foi interrompida.");
                }
                try
                {
                    _log("Encerrando processo da porta " + owner.Port + ": " + owner.ProcessName + " (PID " + owner.ProcessId + ").");
                    using (var process = Process.GetProcessById(owner.ProcessId))
                    {
                        process.Kill();
                        // Kill is asynchronous, so the code waits up to 10 seconds for the exit.
                        // Any failure, including this timeout, is rewrapped with the port number.
                        // Mono cannot wait for a process it did not start and returns false at
                        // once; only a false after the full wait is a timeout. The ports are read again below.
                        var killedAt = DateTime.UtcNow;
                        if (!process.WaitForExit(10000) && DateTime.UtcNow - killedAt >= TimeSpan.FromSeconds(10)) throw new System.TimeoutException("O processo não encerrou no prazo.");
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Não foi possível liberar a porta " + owner.Port + ": " + ex.Message);
                }
            }
            // A one-second pause comes before netstat is read again. Any listener left after the
            // kills aborts the step.
            Thread.Sleep(1000);
            owners = GetPortOwners();
            if (owners.Count > 0)
            {
                throw new InvalidOperationException("As portas continuam ocupadas após a tentativa de parada: " +
                    string.Join("; ", owners.Select(owner => owner.ToString()).ToArray()));
            }
        }

        /// <summary>
        /// The API's previous files go inside the backup folder when ApiInstallPath and the backup
        /// share a path root. Otherwise they go beside the install, for example C:\ZENLANIA\ZENLANIAApi with
        /// a backup on D: gives C:\ZENLANIA\ZENLANIAApi.backup-&lt;32 hex chars&gt;. The web's previous files
        /// always go to the backup folder.
        /// </summary>
        private void ActivateStages(string apiStage, string webStage)
        {
            var apiPrevious = string.Equals(
                Path.GetPathRoot(_request.ApiInstallPath),
                Path.GetPathRoot(_backupPath),
                StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(_backupPath, "ZENLANIAApi-anterior")
                : _request.ApiInstallPath + ".backup-" + Guid.NewGuid().ToString("N");
            _log("Backup dos arquivos da API: " + apiPrevious);

            // Both fields are assigned before either Apply runs. If the web Apply throws after the
            // API was replaced, RestoreBackup still sees _apiUpdate and restores it.
            _apiUpdate = new DirectoryUpdate(_request.ApiInstallPath, apiStage, apiPrevious);
            _webUpdate = new DirectoryUpdate(_request.WebInstallPath, webStage, Path.Combine(_backupPath, "Web-anterior"));
            _apiUpdate.Apply();
            _webUpdate.Apply();
        }

        /// <summary>
        /// Both services are reinstalled and the update agent is handled before any firewall
        /// change. Rules are rewritten for the chosen ports and the rule named for port 443 is
        /// deleted. ZENLANIAApi starts before ZENLANIAWeb, and a start timeout throws into the workflow.
        /// </summary>
        private void RegisterAndStartServices()
        {
            var apiExe = Path.Combine(_request.ApiInstallPath, "ZENLANIAApi.exe");
            var webExe = Path.Combine(_request.WebInstallPath, "ZENLANIAWeb.exe");
            EnsureService("ZENLANIAApi", apiExe);
            EnsureService("ZENLANIAWeb", webExe);
            EnsureUpdateAgent();
            ConfigureFirewall("ZENLANIAApi (TCP " + _request.ApiPort + ")", _request.ApiPort);
            ConfigureFirewall("ZENLANIA Web (TCP " + _request.WebPort + ")", _request.WebPort);
            RemoveFirewallRule("ZENLANIA HTTPS (TCP 443)");
            StartService("ZENLANIAApi");
            StartService("ZENLANIAWeb");
        }

        /// <summary>
        /// The agent is a copy of this installer's executable, registered to run with --agent.
        /// Nothing happens when InstallUpdateAgent is off, and a port outside 1 to 65535 aborts the
        /// start step.
        /// </summary>
        private void EnsureUpdateAgent()
        {
            if (!_request.InstallUpdateAgent) return;
            if (_request.UpdateAgentPort < 1 || _request.UpdateAgentPort > 65535)
            {
                throw new InvalidOperationException("A porta do agente de atualização é inválida.");
            }

            var sourceExecutable = InstallerLayout.ResolveInstallerFile("TelriTro.exe");
            var agentDirectory = Path.Combine(_request.InstallRoot, "UpdateAgent");
            var agentExecutable = Path.Combine(agentDirectory, "ZENLANIAUpdateAgent.exe");
            Directory.CreateDirectory(agentDirectory);
            var agentRunning = ServiceExists("ZENLANIAUpdateAgent") && IsServiceRunning("ZENLANIAUpdateAgent");
            // The executable is overwritten only when the agent is not running. A running agent
            // keeps its current binary, but that binary must already exist at the expected path.
            if (!agentRunning)
            {
                File.Copy(sourceExecutable, agentExecutable, true);
            }
            else if (!File.Exists(agentExecutable))
            {
                throw new InvalidOperationException("O agente ZENLANIAUpdateAgent está em execução, mas seu executável não foi encontrado.");
            }
            UpdateAgentConfiguration.Configure(_request);

            if (ServiceExists("ZENLANIAUpdateAgent"))
            {
                var currentExecutable = GetServiceExecutable("ZENLANIAUpdateAgent");
                // The service's binPath is rewritten only when it points elsewhere, compared
                // case-insensitively. Matching paths leave the registration as it is.
                if (!string.Equals(currentExecutable, agentExecutable, StringComparison.OrdinalIgnoreCase))
                {
                    ProcessRunner.Run("sc.exe", "config ZENLANIAUpdateAgent binPath= " + ProcessRunner.Quote("\"" + agentExecutable + "\" --agent"), _log, true);
                }
            }
            else
            {
                // sc.exe expects a space after each "name=" token, as in "binPath= " and "start=
                // ". The quoted binPath holds the executable path in its own quotes followed by
                // --agent.
                var create = "create ZENLANIAUpdateAgent binPath= " + ProcessRunner.Quote("\"" + agentExecutable + "\" --agent") +
                    " start= auto DisplayName= " + ProcessRunner.Quote("ZENLANIA Update Agent");
                ProcessRunner.Run("sc.exe", create, _log, true);
                ProcessRunner.Run("sc.exe", "description ZENLANIAUpdateAgent " + ProcessRunner.Quote("Agente de atualização segura do ZENLANIA"), _log, false);
                // Recorded only after sc create has run, so a rollback deletes the agent service
                // only when this run created it.
                _agentCreated = true;
            }

            if (!agentRunning)
            {
                StartService("ZENLANIAUpdateAgent");
            }
            else
            {
                _log("ZENLANIAUpdateAgent já estava em execução; o binário atual será usado até a próxima reinicialização do serviço.");
            }
        }

        private InstallResult ValidateServices()
        {
            var scheme = _request.UseHttps ? "https" : "http";
            var apiHealth = string.Format("{0}://localhost:{1}/health", scheme, _request.ApiPort);
            var webRoot = string.Format("{0}://localhost:{1}", scheme, _request.WebPort);
            ValidateEndpoint(apiHealth, Path.Combine(_request.ApiInstallPath, "node", "node.exe"), _request.ApiPort, "/health", "ZENLANIAApi", _request.ApiInstallPath);
            ValidateEndpoint(webRoot + "/health", Path.Combine(_request.WebInstallPath, "node", "node.exe"), _request.WebPort, "/health", "ZENLANIAWeb", _request.WebInstallPath);
            ValidateEndpoint(webRoot + "/ZENLANIA/", Path.Combine(_request.WebInstallPath, "node", "node.exe"), _request.WebPort, "/ZENLANIA/", "ZENLANIAWeb", _request.WebInstallPath);
            ValidateEndpoint(webRoot + "/ZENLANIAContagem/", Path.Combine(_request.WebInstallPath, "node", "node.exe"), _request.WebPort, "/ZENLANIAContagem/", "ZENLANIAWeb", _request.WebInstallPath);
            var result = new InstallResult { ApiUrl = apiHealth, WebUrl = webRoot + "/ZENLANIA/", BackupPath = _backupPath };
            if (_request.InstallUpdateAgent)
            {
                result.AgentUrl = "http://127.0.0.1:" + _request.UpdateAgentPort + "/health";
                HttpTools.WaitForSuccess(result.AgentUrl, 30000, false);
            }
            if (_request.UseHttps)
            {
                // With HTTPS on, the result also carries the path of the copied local CA root
                // file, or an empty string when none was found.
                result.MobileCertificatePath = CopyMobileCertificate(Path.Combine(_request.WebInstallPath, "certs"));
            }
            return result;
        }

        /// <summary>
        /// Under HTTPS, the node.exe bundled with the service first tries the local request with a
        /// 5-second limit, and success ends the check at once. Otherwise, and always under HTTP,
        /// HttpTools.WaitForSuccess polls the URL for up to 30 seconds.
        /// </summary>
        private void ValidateEndpoint(
            string url,
            string nodeExecutable,
            int port,
            string path,
            string serviceName,
            string installPath)
        {
            string nodeFailure = string.Empty;
            if (_request.UseHttps && HttpTools.TryNodeHttpsSuccess(
                nodeExecutable, port, path, 5000, out nodeFailure))
            {
                _log("HTTPS local validado pelo Node em " + url + ".");
                return;
            }
            if (_request.UseHttps && !string.IsNullOrEmpty(nodeFailure))
            {
                _log("Probe HTTPS local do " + serviceName + " falhou: " + nodeFailure);
            }
            try
            {
                HttpTools.WaitForSuccess(url, 30000, _request.UseHttps);
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is enriched here. The new message adds the Node
                // probe failure and recent errors from the service's log, and keeps the original
                // exception as the inner exception.
                var serviceLog = ServiceDiagnostics.ReadRecentErrors(installPath, serviceName);
                var detail = ex.Message;
                if (!string.IsNullOrEmpty(nodeFailure)) detail += " Probe Node: " + nodeFailure + ".";
                if (!string.IsNullOrEmpty(serviceLog)) detail += " Log do serviço: " + serviceLog;
                throw new InvalidOperationException(detail, ex);
            }
        }

        /// <summary>
        /// The folder name is "TelriTro-" plus a local timestamp to the second plus the first 8
        /// hex characters of a new GUID, so two runs within the same second still get separate
        /// folders. The folder starts empty.
        /// </summary>
        private string CreateBackup()
        {
            var folder = Path.Combine(_request.BackupRoot, "TelriTro-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            _log("Backup: " + folder);
            return folder;
        }

        /// <summary>
        /// Services are stopped only when a DirectoryUpdate reports Changed. Web files are restored
        /// before API files, and each failure is collected so one failure does not prevent the
        /// other restore.
        /// </summary>
        private void RestoreBackup()
        {
            var binaryBackupCreated = (_apiUpdate != null && _apiUpdate.Changed) ||
                                      (_webUpdate != null && _webUpdate.Changed);
            if (binaryBackupCreated)
            {
                StopService("ZENLANIAApi");
                StopService("ZENLANIAWeb");
            }

            var errors = new List<Exception>();
            foreach (var update in new[] { _webUpdate, _apiUpdate })
            {
                try
                {
                    if (update != null) update.Restore();
                }
                catch (Exception ex)
                {
                    errors.Add(ex);
                }
            }

            // When any file restore fails, service registrations are left as they are and the
            // AggregateException propagates, so the backup folders remain in place.
            if (errors.Count > 0)
            {
                throw new AggregateException("Falha ao restaurar arquivos; backups preservados.", errors);
            }

            RestoreService("ZENLANIAApi", _previousApiServiceExecutable, _apiWasRunning);
            RestoreService("ZENLANIAWeb", _previousWebServiceExecutable, _webWasRunning);
            RestoreAgent();
            _log("Arquivos e estado anterior dos serviços recuperados.");
        }

        /// <summary>
        /// An agent service created by this run, where none existed before, is stopped, deleted and
        /// waited on. Otherwise an agent that existed before is reinstated through RestoreService,
        /// but only if its executable path has changed.
        /// </summary>
        private void RestoreAgent()
        {
            if (_agentCreated && !_agentServiceWasPresent)
            {
                StopService("ZENLANIAUpdateAgent");
                ProcessRunner.Run("sc.exe", "delete ZENLANIAUpdateAgent", _log, true);
                WaitForServiceDeletion("ZENLANIAUpdateAgent");
                _log("ZENLANIAUpdateAgent criado durante a operação foi removido no rollback.");
                return;
            }
            var currentExecutable = GetServiceExecutable("ZENLANIAUpdateAgent");
            if (_agentServiceWasPresent && !string.IsNullOrEmpty(_previousAgentServiceExecutable) &&
                !string.Equals(currentExecutable, _previousAgentServiceExecutable, StringComparison.OrdinalIgnoreCase))
            {
                RestoreService("ZENLANIAUpdateAgent", _previousAgentServiceExecutable, _agentWasRunning);
            }
        }

        /// <summary>
        /// Always re-registers the service, so the XML settings written during staging take effect.
        /// An existing service is first removed through the wrapper's uninstall verb, then with sc
        /// delete if it is still listed, and the code waits until it is gone.
        /// </summary>
        private void EnsureService(string name, string executable)
        {
            if (ServiceExists(name))
            {
                _log("Atualizando a configuração do serviço " + name + "...");
                ProcessRunner.Run(executable, "uninstall", _log, false);
                if (ServiceExists(name)) ProcessRunner.Run("sc.exe", "delete " + name, _log, true);
                WaitForServiceDeletion(name);
            }

            ProcessRunner.Run(executable, "install", _log, true);
            ProcessRunner.Run("sc.exe", "config " + name + " start= auto", _log, true);
        }

        /// <summary>
        /// Restores one service to its recorded state. With a recorded executable, the service is
        /// reinstalled from it and started only if it was running before.
        /// </summary>
        private void RestoreService(string name, string executable, bool wasRunning)
        {
            if (string.IsNullOrEmpty(executable))
            {
                // O serviço pode não ter existido antes da atualização; a restauração
                // mantém essa condição.
                if (ServiceExists(name))
                {
                    StopService(name);
                    ProcessRunner.Run("sc.exe", "delete " + name, _log, true);
                }
                return;
            }
            EnsureService(name, executable);
            if (wasRunning) StartService(name);
        }

        /// <summary>
        /// Any status other than Stopped counts as running, including StartPending, StopPending and
        /// Paused.
        /// </summary>
        private static bool IsServiceRunning(string name)
        {
            if (!ServiceExists(name)) return false;
            using (var controller = new ServiceController(name))
            {
                return controller.Status != ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>
        /// Requires four files in the stage, and the XML's /service/id text must equal the service
        /// name exactly. For example, ZENLANIAApi.xml must contain an id of "ZENLANIAApi". A missing id node
        /// or different casing is rejected.
        /// </summary>
        internal static void ValidateStage(string root, string serviceName, string entryPoint)
        {
            foreach (var required in new[] { serviceName + ".exe", serviceName + ".xml", "node/node.exe", entryPoint })
            {
                if (!File.Exists(Path.Combine(root, required)))
                {
                    throw new InvalidOperationException("Pacote incompleto: " + Path.Combine(root, required));
                }
            }
            var serviceConfig = new XmlDocument();
            serviceConfig.Load(Path.Combine(root, serviceName + ".xml"));
            if (serviceConfig.SelectSingleNode("/service/id") == null ||
                serviceConfig.SelectSingleNode("/service/id").InnerText != serviceName)
            {
                throw new InvalidOperationException("Nome do serviço divergente em " + serviceName + ".xml");
            }
        }

        /// <summary>
        /// Plain text search of the staged server scripts, done only with HTTPS on. The API needs
        /// the three setting names plus either server-creation call; the web server needs all four
        /// markers.
        /// </summary>
        private void ValidateHttpsSupport(string apiStage, string webStage)
        {
            if (!_request.UseHttps)
            {
                return;
            }
            var apiServer = File.ReadAllText(Path.Combine(apiStage, "src", "server.js"));
            foreach (var marker in new[] { "HTTPS_ENABLED", "TLS_CERT_FILE", "TLS_KEY_FILE" })
            {
                if (!apiServer.Contains(marker))
                {
                    throw new InvalidOperationException(
                        "A ZENLANIAApi distribuída não contém suporte HTTPS (" + marker + "). Gere um pacote atualizado antes de ativar HTTPS.");
                }
            }
            if (!apiServer.Contains("https.createServer") && !apiServer.Contains("createHttpsServer"))
            {
                throw new InvalidOperationException(
                    "A ZENLANIAApi distribuída não contém suporte HTTPS (https.createServer/createHttpsServer). Gere um pacote atualizado antes de ativar HTTPS.");
            }
            var webServer = File.ReadAllText(Path.Combine(webStage, "static-server.js"));
            foreach (var marker in new[] { "HTTPS_ENABLED", "TLS_CERT_FILE", "TLS_KEY_FILE", "https.createServer" })
            {
                if (!webServer.Contains(marker))
                {
                    throw new InvalidOperationException(
                        "O ZENLANIA Web distribuído não contém suporte HTTPS (" + marker + "). Gere um pacote Web atualizado antes de ativar HTTPS.");
                }
            }
        }

        /// <summary>
        /// Edits the .env line list in place, then writes it back as UTF-8 with a byte-order mark.
        /// The TLS paths point at ApiInstallPath rather than at the stage, because the files are
        /// read after the stage replaces the install. With HTTPS off, the TLS values become empty
        /// and existing certificate files are left where they are.
        /// </summary>
        private void ConfigureEnvironment(string envFile, string certificateDirectory)
        {
            var lines = File.ReadAllLines(envFile, Encoding.UTF8).ToList();
            var targetCertificate = Path.Combine(certificateDirectory, "server.crt");
            var targetKey = Path.Combine(certificateDirectory, "server.key");
            if (_request.UseHttps)
            {
                Directory.CreateDirectory(certificateDirectory);
                File.Copy(_request.CertificateFile, targetCertificate, true);
                File.Copy(_request.KeyFile, targetKey, true);
            }
            SetEnvironmentValue(lines, "PORT", _request.ApiPort.ToString());
            SetEnvironmentValue(lines, "HTTPS_ENABLED", _request.UseHttps ? "true" : "false");
            SetEnvironmentValue(lines, "TLS_CERT_FILE", _request.UseHttps ? Path.Combine(_request.ApiInstallPath, "certs", "server.crt") : string.Empty);
            SetEnvironmentValue(lines, "TLS_KEY_FILE", _request.UseHttps ? Path.Combine(_request.ApiInstallPath, "certs", "server.key") : string.Empty);
            File.WriteAllLines(envFile, lines.ToArray(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Writes the same four API settings as env entries in the service XML, saved as indented
        /// UTF-8 without a byte-order mark. The XML must already exist in the stage.
        /// </summary>
        private void ConfigureApiXml(string xmlPath, string certificateDirectory)
        {
            if (!File.Exists(xmlPath))
            {
                throw new InvalidOperationException("O pacote da ZENLANIAApi não contém ZENLANIAApi.xml.");
            }
            var service = new XmlDocument();
            service.Load(xmlPath);
            SetXmlEnvironment(service, "PORT", _request.ApiPort.ToString());
            SetXmlEnvironment(service, "HTTPS_ENABLED", _request.UseHttps ? "true" : "false");
            SetXmlEnvironment(service, "TLS_CERT_FILE", _request.UseHttps ? Path.Combine(_request.ApiInstallPath, "certs", "server.crt") : string.Empty);
            SetXmlEnvironment(service, "TLS_KEY_FILE", _request.UseHttps ? Path.Combine(_request.ApiInstallPath, "certs", "server.key") : string.Empty);
            using (var writer = XmlWriter.Create(xmlPath, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            {
                service.Save(writer);
            }
        }

        /// <summary>
        /// Copies the requested certificate and key into the staged web certs folder when HTTPS is
        /// on. It sets WEB_PORT and the TLS entries, with paths under WebInstallPath where the
        /// files will sit after activation.
        /// </summary>
        private void ConfigureWebXml(string xmlPath, string certificateDirectory)
        {
            var targetCertificate = Path.Combine(certificateDirectory, "server.crt");
            var targetKey = Path.Combine(certificateDirectory, "server.key");
            if (_request.UseHttps)
            {
                Directory.CreateDirectory(certificateDirectory);
                File.Copy(_request.CertificateFile, targetCertificate, true);
                File.Copy(_request.KeyFile, targetKey, true);
            }
            var service = new XmlDocument();
            service.Load(xmlPath);
            SetXmlEnvironment(service, "WEB_PORT", _request.WebPort.ToString());
            SetXmlEnvironment(service, "HTTPS_ENABLED", _request.UseHttps ? "true" : "false");
            SetXmlEnvironment(service, "TLS_CERT_FILE", _request.UseHttps ? Path.Combine(_request.WebInstallPath, "certs", "server.crt") : string.Empty);
            SetXmlEnvironment(service, "TLS_KEY_FILE", _request.UseHttps ? Path.Combine(_request.WebInstallPath, "certs", "server.key") : string.Empty);
            using (var writer = XmlWriter.Create(xmlPath, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            {
                service.Save(writer);
            }
        }

        /// <summary>
        /// Looks for the local CA root file under the current user's LocalApplicationData and
        /// returns an empty string when it is absent. The .pem is copied as is, and certutil
        /// -encode writes a .cer beside it from the same source. A certutil failure is only logged,
        /// and the .pem path is still returned.
        /// </summary>
        private string CopyMobileCertificate(string certificateDirectory)
        {
            var roots = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "mkcert", "rootCA.pem")
            };
            var mkcertRoot = roots.FirstOrDefault(File.Exists);
            if (string.IsNullOrEmpty(mkcertRoot)) return string.Empty;

            Directory.CreateDirectory(certificateDirectory);
            var destination = Path.Combine(certificateDirectory, "ZENLANIA-mkcert-rootCA.pem");
            File.Copy(mkcertRoot, destination, true);
            var cer = Path.Combine(certificateDirectory, "ZENLANIA-mkcert-rootCA.cer");
            var convert = ProcessRunner.Run(
                "certutil.exe",
                "-encode " + ProcessRunner.Quote(mkcertRoot) + " " + ProcessRunner.Quote(cer),
                _log,
                false);
            if (convert.ExitCode != 0)
            {
                _log("Não foi possível gerar a cópia .cer; o arquivo .pem está disponível.");
            }
            return destination;
        }

        private void ConfigureFirewall(string ruleName, int port)
        {
            ConfigureFirewall(ruleName, port, string.Empty);
        }

        /// <summary>
        /// Any existing rule with the same name is deleted first, so repeated runs do not add
        /// duplicate rules. The new rule allows inbound TCP on the port for the domain and private
        /// profiles, limited to remote addresses only when some are given.
        /// </summary>
        private void ConfigureFirewall(string ruleName, int port, string remoteAddresses)
        {
            ProcessRunner.Run("netsh.exe", "advfirewall firewall delete rule name=" + ProcessRunner.Quote(ruleName), null, false);
            var arguments = "advfirewall firewall add rule name=" + ProcessRunner.Quote(ruleName) +
                            " dir=in action=allow protocol=TCP localport=" + port + " profile=domain,private";
            if (!string.IsNullOrEmpty(remoteAddresses)) arguments += " remoteip=" + remoteAddresses;
            ProcessRunner.Run("netsh.exe", arguments, _log, true);
        }

        private void RemoveFirewallRule(string ruleName)
        {
            ProcessRunner.Run("netsh.exe", "advfirewall firewall delete rule name=" + ProcessRunner.Quote(ruleName), _log, false);
        }

        /// <summary>
        /// Stops one service and waits for its process to exit. A service that does not exist is
        /// ignored through the error-code check below, while other errors and the timeouts
        /// propagate.
        /// </summary>
        private void StopService(string name)
        {
            Process processToWait = null;
            try
            {
                // O status Stopped pode ser informado antes do término do processo.
                // Registre o PID antes da parada para aguardar o término real depois
                // que o status chegar a Stopped; isso evita um rollback concorrente com o processo.
                try
                {
                    var queryOutput = ProcessRunner.Run("sc.exe", "queryex " + name, null, false).Output;
                    var pidMatch = Regex.Match(queryOutput ?? string.Empty, "\\bPID\\s*:\\s*(\\d+)");
                    // PID values of 4 or below, including 0, are not waited on. A process that
                    // exits before the lookup raises ArgumentException, which is ignored.
                    if (pidMatch.Success && int.Parse(pidMatch.Groups[1].Value) > 4)
                    {
                        try { processToWait = Process.GetProcessById(int.Parse(pidMatch.Groups[1].Value)); }
                        catch (ArgumentException) { }
                    }

                    using (var controller = new ServiceController(name))
                    {
                        controller.Refresh();
                        // Stop is not sent to a service that is already stopping, but the wait
                        // below still applies. WaitForStatus throws a
                        // System.ServiceProcess.TimeoutException after 30 seconds, and the catch
                        // below does not handle that type.
                        if (controller.Status != ServiceControllerStatus.Stopped &&
                            controller.Status != ServiceControllerStatus.StopPending)
                        {
                            _log("Parando o serviço " + name + "...");
                            controller.Stop();
                        }
                        if (controller.Status != ServiceControllerStatus.Stopped)
                        {
                            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        }
                    }

                    // Mono cannot wait for a process it did not start and returns false at once;
                    // only a false after the full wait is a timeout.
                    var stoppedAt = DateTime.UtcNow;
                    if (processToWait != null && !processToWait.WaitForExit(30000) && DateTime.UtcNow - stoppedAt >= TimeSpan.FromSeconds(30))
                    {
                        // Qualified as System.TimeoutException because System.ServiceProcess,
                        // imported above, also declares a TimeoutException.
                        throw new System.TimeoutException(
                            "O serviço " + name + " parou, mas seu processo ainda mantém arquivos abertos (PID " +
                            processToWait.Id + ").");
                    }
                }
                catch (InvalidOperationException ex)
                {
                    var win32 = ex.InnerException as Win32Exception;
                    // Only an InvalidOperationException whose inner Win32Exception carries code
                    // 1060 is swallowed. Any other code, or a missing inner exception, is
                    // rethrown.
                    if (win32 == null || win32.NativeErrorCode != 1060) throw;
                }
            }
            finally
            {
                if (processToWait != null) processToWait.Dispose();
            }
        }

        /// <summary>
        /// Polls for up to 30 seconds for processes whose main module lies in the root folder or
        /// below it. Processes whose module path cannot be read are left out. After the deadline,
        /// the ones still found are killed with a 5-second wait each, and any survivor or kill
        /// error is listed in the exception.
        /// </summary>
        private void WaitForServiceProcesses(string root)
        {
            var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The trailing separator stops a sibling folder from matching. For example, root
            // C:\ZENLANIA\Web gives the prefix C:\ZENLANIA\Web\, which does not match C:\ZENLANIA\Web2\node.exe.
            var prefix = normalizedRoot + Path.DirectorySeparatorChar;
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                var processes = Process.GetProcesses()
                    .Where(process =>
                    {
                        if (process.Id == Process.GetCurrentProcess().Id) return false;
                        try
                        {
                            var path = process.MainModule.FileName;
                            return string.Equals(path, normalizedRoot, StringComparison.OrdinalIgnoreCase) ||
                                   path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
                        }
                        catch { return false; }
                    })
                    .ToList();
                if (processes.Count == 0) return;

                if (DateTime.UtcNow >= deadline)
                {
                    var remaining = new List<string>();
                    foreach (var process in processes)
                    {
                        try
                        {
                            _log("Encerrando processo residual " + process.ProcessName + " (PID " + process.Id + ")...");
                            process.Kill();
                            if (!process.WaitForExit(5000))
                            {
                                remaining.Add(process.ProcessName + " (PID " + process.Id + ")");
                            }
                        }
                        catch (Exception ex)
                        {
                            remaining.Add(process.ProcessName + " (PID " + process.Id + "): " + ex.Message);
                        }
                        finally
                        {
                            process.Dispose();
                        }
                    }
                    if (remaining.Count > 0)
                    {
                        throw new InvalidOperationException("Processos ainda mantêm arquivos do ZENLANIAApp: " +
                            string.Join("; ", remaining.ToArray()));
                    }
                    return;
                }

                // Each pass waits up to 250 ms per process, disposes each handle and sleeps 250 ms
                // before taking a fresh snapshot.
                foreach (var process in processes)
                {
                    try { process.WaitForExit(250); }
                    catch { }
                    process.Dispose();
                }
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// A service that is already Running is left alone. Otherwise the code waits up to 40
        /// seconds for Running, and a timeout exception propagates.
        /// </summary>
        private void StartService(string name)
        {
            using (var controller = new ServiceController(name))
            {
                controller.Refresh();
                if (controller.Status != ServiceControllerStatus.Running)
                {
                    _log("Iniciando o serviço " + name + "...");
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(40));
                }
            }
        }

        /// <summary>
        /// Stops the service, runs the wrapper's uninstall if its executable exists, then runs sc
        /// delete and waits until the service is no longer listed.
        /// </summary>
        private void UnregisterService(string installationPath, string serviceName)
        {
            StopService(serviceName);
            var executable = Path.Combine(installationPath, serviceName + ".exe");
            if (File.Exists(executable)) ProcessRunner.Run(executable, "uninstall", _log, false);
            ProcessRunner.Run("sc.exe", "delete " + serviceName, _log, false);
            WaitForServiceDeletion(serviceName);
        }

        /// <summary>
        /// Reads ImagePath from the registry and expands environment variables. A quoted path
        /// returns the text between the first pair of quotes; for example,
        /// "\"C:\ZENLANIA\UpdateAgent\ZENLANIAUpdateAgent.exe\" --agent" gives
        /// C:\ZENLANIA\UpdateAgent\ZENLANIAUpdateAgent.exe. An unquoted path is cut just after the first
        /// ".exe".
        /// </summary>
        private string GetServiceExecutable(string serviceName)
        {
            string imagePath;
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName))
            {
                imagePath = key == null ? null : key.GetValue("ImagePath") as string;
            }
            if (!string.IsNullOrEmpty(imagePath))
            {
                imagePath = Environment.ExpandEnvironmentVariables(imagePath).Trim();
                if (imagePath.StartsWith("\""))
                {
                    return imagePath.Split(new[] { '"' })[1];
                }
                var executableIndex = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (executableIndex >= 0)
                {
                    return imagePath.Substring(0, executableIndex + 4);
                }
            }
            // Falls back to sc qc, accepting the English or the localized label. A missing service
            // or unparsable output gives an empty string, which callers read as "no previous
            // service".
            var result = ProcessRunner.Run("sc.exe", "qc " + serviceName, null, false);
            if (result.ExitCode != 0 || string.IsNullOrEmpty(result.Output)) return string.Empty;
            foreach (var line in result.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.IndexOf("BINARY_PATH_NAME", StringComparison.OrdinalIgnoreCase) < 0 &&
                    line.IndexOf("NOME_DO_CAMINHO_BIN", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                // The first colon ends the label, since the label comes before the drive colon.
                // For example, "BINARY_PATH_NAME   : C:\x\y.exe -a" gives the value "C:\x\y.exe
                // -a", which is then cut to C:\x\y.exe.
                var value = line.Substring(line.IndexOf(':') + 1).Trim();
                var quoteStart = value.IndexOf('"');
                if (quoteStart >= 0)
                {
                    var quoteEnd = value.IndexOf('"', quoteStart + 1);
                    if (quoteEnd > quoteStart) return value.Substring(quoteStart + 1, quoteEnd - quoteStart - 1);
                }
                var executableIndex = value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (executableIndex >= 0) return value.Substring(0, executableIndex + 4);
            }
            return string.Empty;
        }

        /// <summary>
        /// Waits 20 × 500 ms, about 10 seconds, because a service marked for deletion stays listed
        /// while handles to it are open.
        /// </summary>
        private static void WaitForServiceDeletion(string serviceName)
        {
            for (var attempt = 0; attempt < 20; attempt++)
            {
                if (!ServiceExists(serviceName)) return;
                Thread.Sleep(500);
            }
            throw new InvalidOperationException("O serviço " + serviceName + " ainda está sendo removido. Feche qualquer janela que esteja usando o serviço e tente novamente.");
        }

        private static bool ServiceExists(string serviceName)
        {
            try
            {
                // Constructing a ServiceController does not look up the service; reading Status
                // does, and it throws InvalidOperationException when the service is missing.
                using (var controller = new ServiceController(serviceName)) { var _ = controller.Status; return true; }
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private static void EnsureAdministrator()
        {
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                throw new InvalidOperationException("Execute o TelriTro como administrador.");
            }
        }

        /// <summary>
        /// Replaces the first line that starts with KEY=, ignoring case, or appends one. For
        /// example, "port=3000" becomes "PORT=8080". Later duplicates, and lines such as "#PORT=",
        /// are left untouched.
        /// </summary>
        private static void SetEnvironmentValue(List<string> lines, string key, string value)
        {
            var prefix = key + "=";
            var index = lines.FindIndex(line => line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) lines[index] = prefix + value;
            else lines.Add(prefix + value);
        }

        /// <summary>
        /// Updates the value of the first env element whose name matches, ignoring case. If none
        /// matches, a new env element is appended under the document root.
        /// </summary>
        private static void SetXmlEnvironment(XmlDocument xml, string name, string value)
        {
            var nodes = xml.SelectNodes("/service/env");
            if (nodes == null) throw new InvalidOperationException("ZENLANIAWeb.xml inválido: variáveis de ambiente não foram encontradas.");
            foreach (XmlElement node in nodes)
            {
                if (string.Equals(node.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase))
                {
                    node.SetAttribute("value", value);
                    return;
                }
            }
            var element = xml.CreateElement("env");
            element.SetAttribute("name", name);
            element.SetAttribute("value", value);
            xml.DocumentElement.AppendChild(element);
        }

        private static bool TryGetPort(string endpoint, out int port)
        {
            port = 0;
            var separator = endpoint.LastIndexOf(':');
            return separator >= 0 && int.TryParse(endpoint.Substring(separator + 1), out port);
        }

        private static bool IsPreservedApiPath(string path, string root)
        {
            if (!IsRootEntry(path, root)) return false;
            var name = Path.GetFileName(path);
            return string.Equals(name, ".env", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "data", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "logs", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "certs", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPreservedWebPath(string path, string root)
        {
            if (!IsRootEntry(path, root)) return false;
            var name = Path.GetFileName(path);
            return string.Equals(name, "logs", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "certs", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the path's parent folder equals the root, with trailing separators ignored.
        /// For example, C:\pkg\logs under root C:\pkg\ is a root entry, while C:\pkg\web\logs is
        /// not.
        /// </summary>
        private static bool IsRootEntry(string path, string root)
        {
            return string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }

        private static void CopyExistingDirectory(string source, string destination)
        {
            if (Directory.Exists(source)) CopyDirectory(source, destination, path => true);
        }

        /// <summary>
        /// Copies recursively and overwrites files, but never deletes anything already in the
        /// destination. The filter sees full source paths, and an excluded directory skips its
        /// whole subtree.
        /// </summary>
        private static void CopyDirectory(string source, string destination, Func<string, bool> include)
        {
            var directory = new DirectoryInfo(source);
            Directory.CreateDirectory(destination);
            foreach (var item in directory.GetDirectories())
            {
                if (include(item.FullName)) CopyDirectory(item.FullName, Path.Combine(destination, item.Name), include);
            }
            foreach (var item in directory.GetFiles())
            {
                if (include(item.FullName)) File.Copy(item.FullName, Path.Combine(destination, item.Name), true);
            }
        }

        private static void TryDelete(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); }
            catch { }
        }
        /// <summary>
        /// Applies a single ZIP that may hold a ZENLANIAApi folder, a Web folder, and/or ZENLANIAWeb.exe with
        /// ZENLANIAWeb.xml at its root. Only the components present are staged, stopped, replaced,
        /// started and validated. DirectoryUpdate objects live in locals here, and the update agent
        /// and firewall rule removal are not touched.
        /// </summary>
        internal InstallResult InstallSelectiveRelease(string releaseArchive)
        {
            EnsureAdministrator();
            if (string.IsNullOrEmpty(releaseArchive) || !File.Exists(releaseArchive))
            {
                throw new InvalidOperationException("O pacote seletivo não foi encontrado.");
            }

            _progress(5, "Extraindo o pacote seletivo de atualização...");
            // The backup folder is created before extraction. Both staging roots are created
            // explicitly, since the web-only path may never write into the API staging root.
            _backupPath = CreateBackup();
            var stagingRoot = Path.Combine(_request.InstallRoot, ".installer-staging", Guid.NewGuid().ToString("N"));
            var apiStagingRoot = Path.Combine(
                Path.GetDirectoryName(_request.ApiInstallPath),
                ".TelriTro-staging",
                Guid.NewGuid().ToString("N"));
            var release = Path.Combine(stagingRoot, "release");
            var apiStage = Path.Combine(apiStagingRoot, "ZENLANIAApi");
            var webStage = Path.Combine(stagingRoot, "Web");
            Directory.CreateDirectory(stagingRoot);
            Directory.CreateDirectory(apiStagingRoot);

            DirectoryUpdate apiUpdate = null, webUpdate = null;
            bool apiChanged = false, webChanged = false;
            List<string> webModules = new List<string>();
            try
            {
                ArchiveTools.ExtractZip(releaseArchive, release);
                var root = NormalizeReleaseRoot(release);
                var apiSource = Path.Combine(root, "ZENLANIAApi");
                var webSource = Path.Combine(root, "Web");
                var rootExe = Path.Combine(root, "ZENLANIAWeb.exe");
                var rootXml = Path.Combine(root, "ZENLANIAWeb.xml");
                apiChanged = Directory.Exists(apiSource);
                // Web counts as changed even when the ZIP carries only the root ZENLANIAWeb.exe or
                // ZENLANIAWeb.xml.
                webChanged = Directory.Exists(webSource) || File.Exists(rootExe) || File.Exists(rootXml);
                if (!apiChanged && !webChanged)
                {
                    throw new InvalidDataException("O pacote não contém ZENLANIAApi, Web ou executáveis ZENLANIAWeb para atualizar.");
                }
                // The root executable and XML must arrive together or not at all; one without the
                // other is rejected.
                if (File.Exists(rootExe) != File.Exists(rootXml))
                {
                    throw new InvalidDataException("ZENLANIAWeb.exe e ZENLANIAWeb.xml precisam ser enviados juntos.");
                }

                if (apiChanged)
                {
                    _progress(20, "Preparando somente a ZENLANIAApi enviada...");
                    PrepareSelectiveApiStage(apiSource, apiStage);
                    ValidateStage(apiStage, "ZENLANIAApi", "src/server.js");
                }
                if (webChanged)
                {
                    _progress(40, "Preparando somente os módulos Web enviados...");
                    webModules = PrepareSelectiveWebStage(webSource, rootExe, rootXml, webStage);
                    ValidateStage(webStage, "ZENLANIAWeb", "static-server.js");
                    if (webModules.Count == 0 && !File.Exists(Path.Combine(webStage, "ZENLANIAWeb.exe")))
                    {
                        throw new InvalidDataException("O pacote Web não contém módulo ou runtime atualizável.");
                    }
                }

                // Components that are not in the ZIP get an empty executable and false.
                // RestoreSelectiveBackup skips those services entirely, so the empty values are
                // never acted on.
                _previousApiServiceExecutable = apiChanged ? GetServiceExecutable("ZENLANIAApi") : string.Empty;
                _previousWebServiceExecutable = webChanged ? GetServiceExecutable("ZENLANIAWeb") : string.Empty;
                _apiWasRunning = apiChanged && IsServiceRunning("ZENLANIAApi");
                _webWasRunning = webChanged && IsServiceRunning("ZENLANIAWeb");
                // Unlike ActivateStages, the API's previous files always go to the backup folder,
                // whatever drive the install is on.
                if (apiChanged) apiUpdate = new DirectoryUpdate(_request.ApiInstallPath, apiStage, Path.Combine(_backupPath, "ZENLANIAApi-anterior"));
                if (webChanged) webUpdate = new DirectoryUpdate(_request.WebInstallPath, webStage, Path.Combine(_backupPath, "Web-anterior"));

                InstallResult result = null;
                UpdateWorkflow.Run(
                    () =>
                    {
                        _progress(58, "Parando somente os serviços afetados...");
                        StopSelectiveServices(apiChanged, webChanged);
                    },
                    () =>
                    {
                        _progress(68, "Substituindo somente os componentes presentes no ZIP...");
                        if (apiUpdate != null) apiUpdate.Apply();
                        if (webUpdate != null) webUpdate.Apply();
                    },
                    () =>
                    {
                        _progress(80, "Iniciando os serviços atualizados...");
                        StartSelectiveServices(apiChanged, webChanged);
                    },
                    () =>
                    {
                        _progress(91, "Validando os serviços e módulos atualizados...");
                        result = ValidateSelectiveServices(apiChanged, webChanged, webModules);
                    },
                    () => RestoreSelectiveBackup(apiUpdate, webUpdate, apiChanged, webChanged),
                    _log);
                _progress(100, "Atualização seletiva concluída.");
                return result;
            }
            finally
            {
                TryDelete(stagingRoot);
                TryDelete(apiStagingRoot);
            }
        }

        /// <summary>
        /// Accepts ZIPs whose content sits inside one wrapping folder. For example,
        /// release\pkg\ZENLANIAApi returns release\pkg. With zero or several folders, and no expected
        /// entry at the top level, the extract root is returned and the emptiness check rejects it.
        /// </summary>
        private static string NormalizeReleaseRoot(string extractedRoot)
        {
            if (Directory.Exists(Path.Combine(extractedRoot, "ZENLANIAApi")) ||
                Directory.Exists(Path.Combine(extractedRoot, "Web")) ||
                File.Exists(Path.Combine(extractedRoot, "ZENLANIAWeb.exe")) ||
                File.Exists(Path.Combine(extractedRoot, "ZENLANIAWeb.xml")))
            {
                return extractedRoot;
            }
            var directories = Directory.GetDirectories(extractedRoot);
            return directories.Length == 1 ? directories[0] : extractedRoot;
        }

        private void PrepareSelectiveApiStage(string apiSource, string apiStage)
        {
            var apiExe = ArtifactLocator.FindRequiredFile(apiSource, "ZENLANIAApi.exe");
            var payload = Path.GetDirectoryName(apiExe);
            if (string.IsNullOrEmpty(payload) || !File.Exists(Path.Combine(payload, "src", "server.js")))
            {
                throw new InvalidDataException("A pasta ZENLANIAApi do pacote não contém src\\server.js.");
            }
            CopyDirectory(payload, apiStage, path => !IsPreservedApiPath(path, payload));
            ValidateApiSupportDependencies(apiStage);

            var currentEnv = Path.Combine(_request.ApiInstallPath, ".env");
            if (File.Exists(currentEnv)) File.Copy(currentEnv, Path.Combine(apiStage, ".env"), true);
            else
            {
                var envExample = Path.Combine(apiStage, ".env.example");
                if (!File.Exists(envExample)) throw new InvalidDataException("A ZENLANIAApi enviada não contém .env.example.");
                File.Copy(envExample, Path.Combine(apiStage, ".env"), true);
            }
            CopyExistingDirectory(Path.Combine(_request.ApiInstallPath, "data"), Path.Combine(apiStage, "data"));
            CopyExistingDirectory(Path.Combine(_request.ApiInstallPath, "certs"), Path.Combine(apiStage, "certs"));
            CopyExistingDirectory(Path.Combine(_request.ApiInstallPath, "logs"), Path.Combine(apiStage, "logs"));
            ConfigureEnvironment(Path.Combine(apiStage, ".env"), Path.Combine(apiStage, "certs"));
            ConfigureApiXml(Path.Combine(apiStage, "ZENLANIAApi.xml"), Path.Combine(apiStage, "certs"));

            var modulePath = Path.Combine(apiStage, "node_modules", "@zenlania", "contagem-api");
            if (!File.Exists(Path.Combine(modulePath, "package.json")) || !File.Exists(Path.Combine(modulePath, "src", "index.js")))
            {
                throw new InvalidDataException("A ZENLANIAApi enviada não contém o módulo interno @zenlania/contagem-api.");
            }
            var manifest = File.ReadAllText(Path.Combine(modulePath, "package.json"));
            var version = Regex.Match(manifest, "\"version\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
            if (string.IsNullOrEmpty(version)) throw new InvalidDataException("O módulo interno da ZENLANIAApi não possui versão.");
            _log("ZENLANIAApi seletiva preparada; @zenlania/contagem-api " + version + ".");
        }

        private List<string> PrepareSelectiveWebStage(string webSource, string rootExe, string rootXml, string webStage)
        {
            // O pacote seletivo é parcial por design: arquivos ausentes devem
            // permanecer na versão atualmente instalada. A cópia será revertida
            // pelo backup se qualquer etapa posterior falhar.
            if (Directory.Exists(_request.WebInstallPath))
            {
                // The whole current Web install is copied first, including its certs and logs, and
                // the package content is then laid over it.
                CopyExistingDirectory(_request.WebInstallPath, webStage);
            }
            Directory.CreateDirectory(webStage);
            var modules = new List<string>();
            if (Directory.Exists(webSource))
            {
                // At the Web folder's top level, only static-server.js and the start script are
                // copied. ZENLANIAWeb.exe and ZENLANIAWeb.xml found there are ignored, because the
                // root-level copies are the ones used. Any other file aborts the stage.
                foreach (var file in Directory.GetFiles(webSource, "*", SearchOption.TopDirectoryOnly))
                {
                    var name = Path.GetFileName(file);
                    if (string.Equals(name, "static-server.js", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "Iniciar ZENLANIA Web.cmd", StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(file, Path.Combine(webStage, name), true);
                    }
                    else if (!string.Equals(name, "ZENLANIAWeb.exe", StringComparison.OrdinalIgnoreCase) &&
                             !string.Equals(name, "ZENLANIAWeb.xml", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Arquivo Web não autorizado no pacote: " + name);
                    }
                }
                CopyExistingDirectory(Path.Combine(webSource, "node"), Path.Combine(webStage, "node"));
                CopySelectiveWebDirectory(Path.Combine(webSource, "web"), Path.Combine(webStage, "web"), modules);
                // Other subfolders of Web are treated as modules, must be on the allow-list, and
                // are placed under web\<name>. Each name is recorded once for the validation step.
                foreach (var directory in Directory.GetDirectories(webSource))
                {
                    var name = Path.GetFileName(directory);
                    if (!string.Equals(name, "node", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(name, "web", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!ReleaseWebModules.Contains(name))
                        {
                            throw new InvalidDataException("Módulo Web não autorizado no pacote: " + name);
                        }
                        CopyModule(directory, Path.Combine(webStage, "web", name));
                        if (!modules.Any(item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase))) modules.Add(name);
                    }
                }
            }
            // The earlier check guarantees rootXml exists whenever rootExe does.
            if (File.Exists(rootExe))
            {
                File.Copy(rootExe, Path.Combine(webStage, "ZENLANIAWeb.exe"), true);
                File.Copy(rootXml, Path.Combine(webStage, "ZENLANIAWeb.xml"), true);
            }
            if (!File.Exists(Path.Combine(webStage, "ZENLANIAWeb.exe")) || !File.Exists(Path.Combine(webStage, "ZENLANIAWeb.xml")))
            {
                throw new InvalidDataException("A instalação atual ou o pacote não contém ZENLANIAWeb.exe e ZENLANIAWeb.xml.");
            }
            if (!File.Exists(Path.Combine(webStage, "static-server.js")))
            {
                throw new InvalidDataException("A instalação atual ou o pacote não contém static-server.js.");
            }
            ConfigureWebXml(Path.Combine(webStage, "ZENLANIAWeb.xml"), Path.Combine(webStage, "certs"));
            return modules;
        }

        /// <summary>
        /// Every subfolder of Web\web must be an allow-listed module and is copied over the staged
        /// one. Any file placed directly in Web\web is rejected, but only after the subfolders have
        /// already been copied into the stage.
        /// </summary>
        private void CopySelectiveWebDirectory(string source, string destination, List<string> modules)
        {
            if (!Directory.Exists(source)) return;
            foreach (var directory in Directory.GetDirectories(source))
            {
                var name = Path.GetFileName(directory);
                if (!ReleaseWebModules.Contains(name))
                {
                    throw new InvalidDataException("Módulo Web não autorizado no pacote: " + name);
                }
                CopyModule(directory, Path.Combine(destination, name));
                if (!modules.Any(item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase))) modules.Add(name);
            }
            foreach (var file in Directory.GetFiles(source)) throw new InvalidDataException("Arquivo direto dentro de Web\\web não é permitido: " + Path.GetFileName(file));
        }

        /// <summary>
        /// A module must have index.html at its root. Files or folders named .env, certs or logs
        /// are skipped at any depth, because the filter checks names only.
        /// </summary>
        private static void CopyModule(string source, string destination)
        {
            if (!File.Exists(Path.Combine(source, "index.html")))
            {
                throw new InvalidDataException("O módulo Web não contém index.html: " + Path.GetFileName(source));
            }
            CopyDirectory(source, destination, path =>
            {
                var name = Path.GetFileName(path);
                return !string.Equals(name, ".env", StringComparison.OrdinalIgnoreCase) &&
                       !string.Equals(name, "certs", StringComparison.OrdinalIgnoreCase) &&
                       !string.Equals(name, "logs", StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Stops only the affected services and then checks their ports. It neither waits for
        /// leftover processes nor kills listeners, so any remaining listener aborts the step.
        /// </summary>
        private void StopSelectiveServices(bool apiChanged, bool webChanged)
        {
            if (apiChanged) StopService("ZENLANIAApi");
            if (webChanged) StopService("ZENLANIAWeb");
            var owners = GetPortOwners().Where(owner => (apiChanged && owner.Port == _request.ApiPort) ||
                                                        (webChanged && owner.Port == _request.WebPort)).ToList();
            if (owners.Count > 0)
            {
                throw new InvalidOperationException("As portas dos serviços atualizados continuam em uso: " +
                    string.Join("; ", owners.Select(owner => owner.ToString()).ToArray()));
            }
        }

        /// <summary>
        /// For each changed component, re-registers its service, rewrites its firewall rule and
        /// starts it. The API is handled before the web service.
        /// </summary>
        private void StartSelectiveServices(bool apiChanged, bool webChanged)
        {
            if (apiChanged)
            {
                EnsureService("ZENLANIAApi", Path.Combine(_request.ApiInstallPath, "ZENLANIAApi.exe"));
                ConfigureFirewall("ZENLANIAApi (TCP " + _request.ApiPort + ")", _request.ApiPort);
                StartService("ZENLANIAApi");
            }
            if (webChanged)
            {
                EnsureService("ZENLANIAWeb", Path.Combine(_request.WebInstallPath, "ZENLANIAWeb.exe"));
                ConfigureFirewall("ZENLANIA Web (TCP " + _request.WebPort + ")", _request.WebPort);
                StartService("ZENLANIAWeb");
            }
        }

        /// <summary>
        /// Uses plain HTTP polling of up to 30 seconds per URL, without the Node probe. Each module
        /// shipped in the ZIP is checked at its own path, for example /ZENLANIAContagem/. The result
        /// carries no agent URL.
        /// </summary>
        private InstallResult ValidateSelectiveServices(bool apiChanged, bool webChanged, List<string> modules)
        {
            var scheme = _request.UseHttps ? "https" : "http";
            var apiHealth = string.Format("{0}://localhost:{1}/health", scheme, _request.ApiPort);
            var webRoot = string.Format("{0}://localhost:{1}", scheme, _request.WebPort);
            if (apiChanged) HttpTools.WaitForSuccess(apiHealth, 30000, _request.UseHttps);
            if (webChanged)
            {
                HttpTools.WaitForSuccess(webRoot + "/health", 30000, _request.UseHttps);
                foreach (var module in modules) HttpTools.WaitForSuccess(webRoot + "/" + module + "/", 30000, _request.UseHttps);
            }
            return new InstallResult { ApiUrl = apiHealth, WebUrl = webRoot + "/", BackupPath = _backupPath };
        }

        /// <summary>
        /// Stops the changed services even when no files were swapped. Web files are restored
        /// before API files, and any restore failure throws before service registrations are
        /// touched.
        /// </summary>
        private void RestoreSelectiveBackup(DirectoryUpdate apiUpdate, DirectoryUpdate webUpdate, bool apiChanged, bool webChanged)
        {
            if (apiChanged) StopService("ZENLANIAApi");
            if (webChanged) StopService("ZENLANIAWeb");
            var errors = new List<Exception>();
            foreach (var update in new[] { webUpdate, apiUpdate })
            {
                try { if (update != null) update.Restore(); }
                catch (Exception ex) { errors.Add(ex); }
            }
            if (errors.Count > 0) throw new AggregateException("Falha ao restaurar o pacote seletivo; backups preservados.", errors);
            if (apiChanged) RestoreService("ZENLANIAApi", _previousApiServiceExecutable, _apiWasRunning);
            if (webChanged) RestoreService("ZENLANIAWeb", _previousWebServiceExecutable, _webWasRunning);
        }
    }
}
