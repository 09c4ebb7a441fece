/*
 * Starts either the update agent or the setup window, depending on the command line. It also
 * exposes a version label that is read once from a text file next to the executable.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace TelriTro.Desktop
{
    internal static class Program
    {
        /// <summary>
        /// Initialized when the class is first used; a missing file, empty content or any read
        /// error yields the fallback label.
        /// </summary>
        internal static readonly string InstallerVersion = ReadInstallerVersion();

        private static string ReadInstallerVersion()
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelriTro-Version.txt");
                if (File.Exists(path))
                {
                    string value = File.ReadAllText(path, Encoding.UTF8).Trim();
                    if (!string.IsNullOrEmpty(value)) return value;
                }
            }
            catch
            {
                // O executável continua utilizável mesmo se o arquivo de rótulo estiver ausente.
            }
            return "desenvolvimento";
        }

        [STAThread]
        private static void Main(string[] args)
        {
            // The --agent switch matches in any letter case and skips all Windows Forms setup.
            if ((args != null) && args.Any(argument => string.Equals(argument, "--agent", StringComparison.OrdinalIgnoreCase)))
            {
                UpdateAgentHost.Run();
                return;
            }
            // Both calls must happen before the first window is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
