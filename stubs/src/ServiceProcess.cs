/*
 * Stands in for the .NET Framework's System.ServiceProcess assembly (4.0.0.0) under Mono, whose
 * ServiceController throws NotImplementedException. Built delay-signed with the framework's
 * public key and put first on MONO_PATH for the installer's run, it gives the ServiceController
 * members the installer calls, backed by the service registry of the sc.exe stand-in (it runs
 * sc.exe from PATH), and a minimal ServiceBase so that types deriving from it still load.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

[assembly: AssemblyVersion("4.0.0.0")]
[assembly: AssemblyTitle("System.ServiceProcess (TelriTro stand-in)")]

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// One service of the sc.exe registry; as on Windows, reading Status of an unknown service
    /// throws InvalidOperationException with an inner Win32Exception of code 1060.
    /// </summary>
    public class ServiceController : Component
    {
        private readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        public string ServiceName
        {
            get { return name; }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                string output = Control("queryex", "Cannot open " + name + " service on computer '.'.");
                return (ServiceControllerStatus)int.Parse(Regex.Match(output, "STATE\\s*:\\s*(\\d+)").Groups[1].Value);
            }
        }

        public void Refresh()
        {
        }

        public void Start()
        {
            Control("start", "Cannot start service " + name + " on computer '.'.");
        }

        public void Stop()
        {
            Control("stop", "Cannot stop " + name + " service on computer '.'.");
        }

        /// <summary>
        /// Polls the registry every 250 ms until the service reaches the status.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }

                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Runs sc.exe VERB name; a "FAILED n" answer becomes InvalidOperationException(message,
        /// Win32Exception(n)), as the framework reports errors of the service control manager.
        /// </summary>
        private string Control(string verb, string message)
        {
            ProcessStartInfo info = new ProcessStartInfo("sc.exe", verb + " \"" + name + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            string output;
            using (Process process = Process.Start(info))
            {
                output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
            }

            Match failure = Regex.Match(output, "FAILED (\\d+)");
            if (failure.Success)
            {
                throw new InvalidOperationException(message, new Win32Exception(int.Parse(failure.Groups[1].Value)));
            }

            return output;
        }
    }

    /// <summary>
    /// Enough of ServiceBase for a derived service class to load and run its own code; Run only
    /// calls OnStart, since there is no service control manager to hand the service to.
    /// </summary>
    public class ServiceBase : Component
    {
        public string ServiceName { get; set; }

        public bool CanStop { get; set; }

        public bool CanShutdown { get; set; }

        public bool AutoLog { get; set; }

        public static void Run(ServiceBase service)
        {
            service.OnStart(new string[0]);
        }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnShutdown()
        {
        }
    }
}
