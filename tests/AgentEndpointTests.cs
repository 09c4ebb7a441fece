/*
 * The update agent's endpoints, through its own listener as ZenlaniaUpdateAgentService starts it:
 * agent.json (under CommonApplicationData, /usr/share under Mono) points at a release published by
 * stubs/publish-release.py and served by stubs/release-server.py over HTTPS with mkcert's
 * certificate. The file is put back as it was afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace TelriTro.Desktop.Tests
{
    /// <summary>
    /// A selective release (one Web module) published into a temp folder and served on a free
    /// port of 127.0.0.1 for as long as it lives.
    /// </summary>
    public sealed class PublishedRelease : IDisposable
    {
        internal const string Version = "261224a";
        internal readonly string Folder;
        internal readonly string BaseUrl;
        internal readonly string PublicKeyXml;
        private readonly Process server;

        public PublishedRelease()
        {
            string stubs = InstallerStandIns.FindStubs();
            Folder = Path.Combine(Path.GetTempPath(), "telritro-release-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string module = Path.Combine(Folder, "app", "Web", "web", "ZENLANIAContagem");
            Directory.CreateDirectory(module);
            File.WriteAllText(Path.Combine(module, "index.html"), "<h1>Contagem 2.0</h1>");
            string cert = Path.Combine(Folder, "release.crt"), key = Path.Combine(Folder, "release.key");
            InstallerStandIns.Run("mkcert", "-cert-file " + cert + " -key-file " + key + " localhost 127.0.0.1");
            InstallerStandIns.Run("python3", Path.Combine(stubs, "publish-release.py") + " " + Path.Combine(Folder, "site") + " " + Version + " " +
                Path.Combine(Folder, "signing.pem") + " --app " + Path.Combine(Folder, "app"));
            PublicKeyXml = File.ReadAllText(Path.Combine(Folder, "signing.xml"));
            int port = InstallerJobTests.FreePort();
            BaseUrl = "https://localhost:" + port + "/";
            server = Process.Start(new ProcessStartInfo("python3", Path.Combine(stubs, "release-server.py") + " " + Path.Combine(Folder, "site") + " " + port + " " + cert + " " + key) { UseShellExecute = false });
            HttpTools.WaitForSuccess(BaseUrl + "latest.json", 20000, true);
        }

        internal string SitePath(string name)
        {
            return Path.Combine(Folder, "site", "releases", Version, name);
        }

        public void Dispose()
        {
            try { server.Kill(); } catch { }
            try { Directory.Delete(Folder, true); } catch { }
        }
    }

    /// <summary>
    /// Keeps agent.json and agent.log as they were, writes an agent.json for the published
    /// release and starts the agent on a free port.
    /// </summary>
    public sealed class RunningAgent : IDisposable
    {
        internal const string Token = "token-de-teste";
        internal readonly PublishedRelease Release = new PublishedRelease();
        internal readonly UpdateAgentRuntime Runtime = new UpdateAgentRuntime();
        internal readonly int Port = InstallerJobTests.FreePort();
        private readonly Dictionary<string, byte[]> saved = new Dictionary<string, byte[]>();

        public RunningAgent()
        {
            foreach (string path in new[] { UpdateAgentConfiguration.ConfigurationPath, UpdateAgentConfiguration.LogPath })
                saved[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
            Directory.CreateDirectory(UpdateAgentConfiguration.ConfigurationDirectory);
            string root = Path.Combine(Release.Folder, "install");
            File.WriteAllText(UpdateAgentConfiguration.ConfigurationPath, new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "SourceUrl", Release.BaseUrl }, { "ManifestPublicKeyXml", Release.PublicKeyXml }, { "InstallRoot", root },
                { "ApiInstallPath", Path.Combine(root, "ZENLANIAApi") }, { "ApiPort", 8081 }, { "WebPort", 8082 },
                { "AgentPort", Port }, { "Token", Token }
            }));
            Runtime.Start();
        }

        public void Dispose()
        {
            Runtime.Stop();
            Release.Dispose();
            foreach (KeyValuePair<string, byte[]> file in saved)
            {
                if (file.Value != null) File.WriteAllBytes(file.Key, file.Value);
                else File.Delete(file.Key);
            }
        }
    }

    [CollectionDefinition("agent.json", DisableParallelization = true)]
    public class AgentFileCollection
    {
    }

    [Collection("agent.json")]
    public class AgentEndpointTests : IClassFixture<RunningAgent>
    {
        private readonly RunningAgent agent;

        public AgentEndpointTests(RunningAgent agent)
        {
            this.agent = agent;
        }

        /// <summary>
        /// Sends one request to the agent and gives its status code and JSON body.
        /// </summary>
        private int Send(string method, string path, string token, out Dictionary<string, object> body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + agent.Port + path);
            request.Method = method;
            if (token != null) request.Headers["X-ZENLANIA-Update-Token"] = token;
            if (method == "POST") request.ContentLength = 0;
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException exception) when (exception.Response != null) { response = (HttpWebResponse)exception.Response; }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                body = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                return (int)response.StatusCode;
            }
        }

        [Fact]
        public void HealthAnswersWithoutTheToken()
        {
            Dictionary<string, object> body;
            Assert.Equal(200, Send("GET", "/health/", null, out body));
            Assert.Equal("ok", body["status"]);
            Assert.Equal(true, body["configured"]);
            Assert.Equal(agent.Port, body["port"]);
        }

        [Fact]
        public void OtherRoutesNeedTheExactTokenAndUnknownOnesGet404()
        {
            Dictionary<string, object> body;
            Assert.Equal(401, Send("GET", "/api/update/status", null, out body));
            Assert.Equal(401, Send("GET", "/api/update/status", RunningAgent.Token + "x", out body));
            Assert.Equal(404, Send("GET", "/nada", RunningAgent.Token, out body));
            Assert.Equal(404, Send("GET", "/api/update/apply", RunningAgent.Token, out body));
            Assert.Equal("Rota não encontrada.", body["error"]);
        }

        /// <summary>
        /// A manifest changed after publishing fails first on the index's hash, then, with the
        /// hash brought in line, on the signature; both answer 502 and log the reason.
        /// </summary>
        [Fact]
        public void CheckReportsThePublishedReleaseAndRefusesATamperedManifest()
        {
            Dictionary<string, object> body;
            Assert.Equal(200, Send("GET", "/api/update/check", RunningAgent.Token, out body));
            Assert.Equal(PublishedRelease.Version, body["releaseVersion"]);
            Assert.Equal(1, body["componentCount"]);
            Assert.Contains("ZENLANIAApp-" + PublishedRelease.Version + ".zip", (string)body["notes"]);

            string manifest = agent.Release.SitePath("manifest.json");
            string index = Path.Combine(agent.Release.Folder, "site", "latest.json");
            string original = File.ReadAllText(manifest), originalIndex = File.ReadAllText(index);
            try
            {
                File.WriteAllText(manifest, original.Replace("/ZENLANIAContagem/", "/ZENLANIAOutro/"));
                Assert.Equal(502, Send("GET", "/api/update/check", RunningAgent.Token, out body));
                Assert.EndsWith("SHA-256 divergente no manifest.json.", LastLogLine());
                Dictionary<string, object> latest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(originalIndex);
                latest["manifestSha256"] = ReleaseManifestValidator.ComputeSha256(File.ReadAllBytes(manifest));
                File.WriteAllText(index, new JavaScriptSerializer().Serialize(latest));
                Assert.Equal(502, Send("GET", "/api/update/check", RunningAgent.Token, out body));
                Assert.EndsWith("Assinatura do manifesto inválida.", LastLogLine());
            }
            finally
            {
                File.WriteAllText(manifest, original);
                File.WriteAllText(index, originalIndex);
            }
        }

        private static string LastLogLine()
        {
            string[] lines = File.ReadAllLines(UpdateAgentConfiguration.LogPath);
            return lines[lines.Length - 1];
        }

        /// <summary>
        /// Status is idle before any apply. Apply answers 202 at once and runs in the background; status then reports how it ended
        /// (under Mono, UpdateAgentConfiguration.Save fails at its ACL step, before agent.json is
        /// touched). While an operation is active, another apply gets 409 with that operation's id.
        /// </summary>
        [Fact]
        public void StatusIsIdleUntilAnApplyIsAcceptedThenReportsHowItEnded()
        {
            Dictionary<string, object> body, status;
            Assert.Equal(200, Send("GET", "/api/update/status", RunningAgent.Token, out status));
            Assert.Equal("Idle", status["status"]);
            string written = File.ReadAllText(UpdateAgentConfiguration.ConfigurationPath);
            Assert.Equal(202, Send("POST", "/api/update/apply", RunningAgent.Token, out body));
            string id = (string)body["operationId"];
            for (int i = 0; i < 100; i++)
            {
                Assert.Equal(200, Send("GET", "/api/update/status", RunningAgent.Token, out status));
                if ((string)status["status"] != "Running") break;
                Thread.Sleep(100);
            }

            Assert.Equal(id, status["operationId"]);
            Assert.NotEqual("Running", status["status"]);
            Assert.Contains(((ArrayList)status["logs"]).Cast<string>(), line => line.EndsWith("Carregando a configuração do agente."));
            // Save could not protect its file, so agent.json is left as it was and no copy of it stays.
            Assert.Equal(written, File.ReadAllText(UpdateAgentConfiguration.ConfigurationPath));
            Assert.Empty(Directory.GetFiles(UpdateAgentConfiguration.ConfigurationDirectory, "*.tmp"));

            AgentOperation active = new AgentOperation();
            typeof(UpdateAgentRuntime).GetField("operation", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(agent.Runtime, active);
            Assert.Equal(409, Send("POST", "/api/update/apply", RunningAgent.Token, out body));
            Assert.Equal(active.Id, body["operationId"]);
        }
    }
}
