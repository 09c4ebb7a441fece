/*
 * Checks that an installed service answers: polling a URL until it returns a success code, the
 * Node probe for local HTTPS, and the recent errors of a service's log for the failure message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace TelriTro.Desktop
{
    internal static class HttpTools
    {
        /// <summary>
        /// Polls every 500 ms; https turns on TLS 1.2, which older .NET defaults leave off.
        /// </summary>
        internal static void WaitForSuccess(string url, int timeoutMilliseconds, bool https)
        {
            if (https) ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            string last = string.Empty;
            while (true)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Timeout = 5000;
                    request.AllowAutoRedirect = false;
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        int code = (int)response.StatusCode;
                        if (code >= 200 && code < 300) return;
                        last = "HTTP " + code;
                    }
                }
                catch (Exception exception)
                {
                    last = exception.Message;
                }

                if (DateTime.UtcNow >= deadline)
                {
                    throw new InvalidOperationException("O endereço " + url + " não respondeu no prazo: " + last);
                }

                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Asks the service's own Node to GET https://localhost:port/path; true for a 2xx answer.
        /// </summary>
        internal static bool TryNodeHttpsSuccess(string nodeExecutable, int port, string path, int timeoutMilliseconds, out string failure)
        {
            failure = string.Empty;
            if (!File.Exists(nodeExecutable))
            {
                failure = "node.exe não encontrado: " + nodeExecutable;
                return false;
            }

            string script = "require('https').get({host:'localhost',port:" + port + ",path:'" + path.Replace("'", "") +
                            "',timeout:" + timeoutMilliseconds + "},function(r){r.resume();process.exit(r.statusCode>=200&&r.statusCode<300?0:2)})" +
                            ".on('error',function(e){console.error(e.message);process.exit(1)})" +
                            ".on('timeout',function(){console.error('timeout');process.exit(1)})";
            try
            {
                ProcessResult result = ProcessRunner.Run(nodeExecutable, "-e " + ProcessRunner.Quote(script), null, false);
                if (result.ExitCode == 0) return true;
                failure = (result.Output ?? string.Empty).Trim();
                if (failure.Length == 0) failure = "código " + result.ExitCode;
            }
            catch (Exception exception)
            {
                failure = exception.Message;
            }

            return false;
        }
    }

    internal static class ServiceDiagnostics
    {
        /// <summary>
        /// The last error lines of the newest log of the service under installPath\logs, or an
        /// empty string when there is none.
        /// </summary>
        internal static string ReadRecentErrors(string installPath, string serviceName)
        {
            try
            {
                string logs = Path.Combine(installPath, "logs");
                if (!Directory.Exists(logs)) return string.Empty;
                FileInfo newest = new DirectoryInfo(logs).GetFiles(serviceName + "*.err.log")
                    .OrderByDescending(file => file.LastWriteTimeUtc).FirstOrDefault();
                if (newest == null) return string.Empty;
                string[] lines;
                using (FileStream stream = new FileStream(newest.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(stream))
                {
                    lines = reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                }

                return string.Join(" | ", lines.Skip(Math.Max(0, lines.Length - 5)).ToArray());
            }
            catch (Exception exception)
            {
                return "log indisponível: " + exception.Message;
            }
        }
    }
}
