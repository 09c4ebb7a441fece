using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelriTro.Desktop
{
    /// <summary>
    /// Service lifecycle wrapper; each start creates a new UpdateAgentRuntime, and both stop and
    /// shutdown close its listener.
    /// </summary>
    internal sealed class ZenlaniaUpdateAgentService : ServiceBase
    {
        private UpdateAgentRuntime runtime;

        public ZenlaniaUpdateAgentService()
        {
            ServiceName = "ZENLANIAUpdateAgent";
            CanStop = true;
            CanShutdown = true;
            AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            runtime = new UpdateAgentRuntime();
            runtime.Start();
        }

        protected override void OnStop()
        {
            if (runtime != null)
            {
                runtime.Stop();
            }
        }

        protected override void OnShutdown()
        {
            if (runtime != null)
            {
                runtime.Stop();
            }
            base.OnShutdown();
        }
    }

    internal sealed class UpdateAgentRuntime
    {
        private readonly object gate = new object();
        /// <summary>
        /// Limits serialized JSON responses to 1,048,576 characters.
        /// </summary>
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 1048576 };
        private HttpListener listener;
        private Thread listenerThread;
        private UpdateAgentConfiguration configuration;
        /// <summary>
        /// The latest apply operation, replaced only in BeginApply under gate, and kept after it
        /// finishes so status can still report its outcome.
        /// </summary>
        private AgentOperation operation;
        /// <summary>
        /// Set by Stop and read by the listener thread to tell a deliberate shutdown apart from a
        /// transient listener error.
        /// </summary>
        private bool stopping;

        internal void Start()
        {
            configuration = UpdateAgentConfiguration.Load();
            // Checked before binding so a bad port fails service start with a clear message
            // instead of a listener error.
            if (configuration.AgentPort < 1 || configuration.AgentPort > 65535)
            {
                throw new InvalidOperationException("A porta do ZENLANIAUpdateAgent é inválida.");
            }

            // The prefix uses the literal loopback address, so the listener only accepts requests
            // sent to 127.0.0.1.
            string prefix = "http://127.0.0.1:" + configuration.AgentPort + "/";
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            try
            {
                listener.Start();
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Não foi possível iniciar o ZENLANIAUpdateAgent na porta local configurada.", exception);
            }

            stopping = false;
            listenerThread = new Thread(Listen)
            {
                IsBackground = true,
                Name = "ZENLANIAUpdateAgent.Listener"
            };
            listenerThread.Start();
            WriteLog("ZENLANIAUpdateAgent iniciado na porta local " + configuration.AgentPort + ".");
        }

        /// <summary>
        /// Stopping the listener makes the blocked GetContext throw, which lets the loop see
        /// stopping and exit. The thread gets up to 5 seconds to finish the current request before
        /// the listener is closed. Errors are swallowed so shutdown always reaches the log line.
        /// </summary>
        internal void Stop()
        {
            stopping = true;
            try
            {
                if (listener != null)
                {
                    listener.Stop();
                }
            }
            catch
            {
            }

            try
            {
                if (listenerThread != null && listenerThread.IsAlive)
                {
                    listenerThread.Join(5000);
                }
            }
            catch
            {
            }

            try
            {
                if (listener != null)
                {
                    listener.Close();
                }
            }
            catch
            {
            }
            WriteLog("ZENLANIAUpdateAgent encerrado.");
        }

        /// <summary>
        /// Requests are handled serially on this thread, so a slow release check delays every other
        /// request, including health. Any exception from Handle is logged and answered with a
        /// generic 500 so the loop keeps running.
        /// </summary>
        private void Listen()
        {
            while (!stopping)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    if (stopping)
                    {
                        break;
                    }
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }

                try
                {
                    Handle(context);
                }
                catch (Exception exception)
                {
                    WriteLog("Falha no atendimento HTTP: " + exception.Message);
                    TryWrite(context, 500, new Dictionary<string, object>
                    {
                        { "error", "Falha interna no agente de atualização." }
                    });
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            // Trailing slashes are trimmed so "/health/" matches "/health". A path of only "/"
            // trims to empty and is restored.
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            if (String.IsNullOrEmpty(path))
            {
                path = "/";
            }

            // Health is answered before the token check so it can be probed without credentials.
            if (String.Equals(path, "/health", StringComparison.OrdinalIgnoreCase))
            {
                WriteHealth(context);
                return;
            }

            if (!IsAuthorized(context.Request))
            {
                TryWrite(context, 401, new Dictionary<string, object>
                {
                    { "error", "Token do agente inválido." }
                });
                return;
            }

            // Routes match on both path and method; a known path with the wrong method falls
            // through to 404.
            if (String.Equals(path, "/api/update/check", StringComparison.OrdinalIgnoreCase)
                && String.Equals(context.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                WriteCheck(context);
                return;
            }

            if (String.Equals(path, "/api/update/status", StringComparison.OrdinalIgnoreCase)
                && String.Equals(context.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                WriteStatus(context);
                return;
            }

            if (String.Equals(path, "/api/update/apply", StringComparison.OrdinalIgnoreCase)
                && String.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            {
                BeginApply(context);
                return;
            }

            TryWrite(context, 404, new Dictionary<string, object>
            {
                { "error", "Rota não encontrada." }
            });
        }

        private void WriteHealth(HttpListenerContext context)
        {
            // One read of the field keeps the null check and the field reads on the same object,
            // even if ReloadConfiguration replaces it meanwhile.
            UpdateAgentConfiguration current = configuration;
            bool configured = current != null
                && !String.IsNullOrEmpty(current.SourceUrl)
                && !String.IsNullOrEmpty(current.ManifestPublicKeyXml)
                && !String.IsNullOrEmpty(current.InstallRoot)
                && !String.IsNullOrEmpty(current.ApiInstallPath);

            TryWrite(context, 200, new Dictionary<string, object>
            {
                { "agent", "ZENLANIAUpdateAgent" },
                { "status", "ok" },
                { "configured", configured },
                { "port", current == null ? 0 : current.AgentPort }
            });
        }

        private void WriteCheck(HttpListenerContext context)
        {
            try
            {
                // The check reloads settings from disk, so configuration edits apply without a
                // restart. Any failure, including download or signature errors, returns the same
                // 502, and the details go only to the log file.
                UpdateAgentConfiguration current = ReloadConfiguration();
                ReleaseCheckResult result = ReleaseClient.Check(current);
                TryWrite(context, 200, new Dictionary<string, object>
                {
                    { "releaseVersion", result.Manifest.ReleaseVersion },
                    { "componentCount", result.Manifest.Artifacts.Count },
                    { "totalBytes", result.TotalArtifactBytes },
                    { "components", result.Manifest.Components.ToArray() },
                    { "notes", result.Notes ?? String.Empty },
                    { "summary", result.Summary }
                });
            }
            catch (Exception exception)
            {
                WriteLog("Falha na consulta de release: " + exception.Message);
                TryWrite(context, 502, new Dictionary<string, object>
                {
                    { "error", "Não foi possível consultar o release configurado." }
                });
            }
        }

        private void WriteStatus(HttpListenerContext context)
        {
            AgentOperation current;
            lock (gate)
            {
                current = operation;
            }

            TryWrite(context, 200, current == null ? new Dictionary<string, object>
            {
                { "status", "Idle" },
                { "progress", 0 },
                { "message", "Nenhuma atualização em execução." }
            } : current.Snapshot());
        }

        /// <summary>
        /// The lock makes checking for an active operation and installing a new one a single step;
        /// a finished operation is simply replaced. The 202 reply is written before the work is
        /// queued, so the client receives the operation id right away and polls status for
        /// progress.
        /// </summary>
        private void BeginApply(HttpListenerContext context)
        {
            AgentOperation current;
            lock (gate)
            {
                current = operation;
                if (current != null && current.IsActive)
                {
                    TryWrite(context, 409, new Dictionary<string, object>
                    {
                        { "error", "Já existe uma atualização em execução." },
                        { "operationId", current.Id }
                    });
                    return;
                }

                operation = new AgentOperation();
                current = operation;
            }

            TryWrite(context, 202, new Dictionary<string, object>
            {
                { "operationId", current.Id },
                { "status", current.Status }
            });

            ThreadPool.QueueUserWorkItem(delegate
            {
                RunApply(current);
            });
        }

        /// <summary>
        /// Every exception is caught and recorded on the operation, because an unhandled exception
        /// on a thread-pool thread would end the service process.
        /// </summary>
        private void RunApply(AgentOperation current)
        {
            try
            {
                current.Report(2, "Carregando a configuração do agente.");
                UpdateAgentConfiguration currentConfiguration = ReloadConfiguration();
                InstallerRequest releaseRequest = currentConfiguration.ToInstallerRequest();
                // The operation's Report and Log methods become the updater's callbacks, so
                // installer progress appears in status snapshots.
                ReleaseUpdater updater = new ReleaseUpdater(releaseRequest, current.Report, current.Log);
                InstallResult result = updater.Apply();
                current.Complete(result);
                WriteLog("Atualização concluída: " + current.Id);
            }
            catch (Exception exception)
            {
                current.Fail(exception);
                WriteLog("Atualização falhou: " + current.Id + " - " + exception.Message);
            }
        }

        /// <summary>
        /// Loading happens outside the lock, and only the reference swap is done under gate.
        /// </summary>
        private UpdateAgentConfiguration ReloadConfiguration()
        {
            UpdateAgentConfiguration loaded = UpdateAgentConfiguration.Load();
            lock (gate)
            {
                configuration = loaded;
            }
            return loaded;
        }

        private bool IsAuthorized(HttpListenerRequest request)
        {
            string expected = configuration == null ? String.Empty : configuration.Token;
            string supplied = request.Headers["X-ZENLANIA-Update-Token"] ?? String.Empty;
            return FixedTimeEquals(expected, supplied);
        }

        /// <summary>
        /// Compares every character up to the shorter length without stopping at the first
        /// mismatch. The length XOR makes any length difference fail. For example, "abc" against
        /// "ab" gives 3^2 = 1, which is non-zero, so the result is false.
        /// </summary>
        private static bool FixedTimeEquals(string expected, string supplied)
        {
            if (expected == null)
            {
                expected = String.Empty;
            }
            if (supplied == null)
            {
                supplied = String.Empty;
            }

            int difference = expected.Length ^ supplied.Length;
            int length = Math.Min(expected.Length, supplied.Length);
            for (int index = 0; index < length; index++)
            {
                difference |= expected[index] ^ supplied[index];
            }

            return difference == 0;
        }

        /// <summary>
        /// Status, content type and length must be set before the body is written. If serializing
        /// or writing fails, for example when the client has disconnected, the response is closed
        /// instead so the listener thread is not blocked.
        /// </summary>
        private void TryWrite(HttpListenerContext context, int status, object body)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(serializer.Serialize(body));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                using (Stream output = context.Response.OutputStream)
                {
                    output.Write(bytes, 0, bytes.Length);
                }
            }
            catch
            {
                try
                {
                    context.Response.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Appends a local-time stamped line. Failures, such as a locked log file, are ignored so
        /// logging never interrupts request handling or service shutdown.
        /// </summary>
        private static void WriteLog(string message)
        {
            try
            {
                Directory.CreateDirectory(UpdateAgentConfiguration.ConfigurationDirectory);
                File.AppendAllText(
                    UpdateAgentConfiguration.LogPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch
            {
            }
        }
    }
}
