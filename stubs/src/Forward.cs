/*
 * Stands in for a Windows tool shipped as NAME.exe (node.exe, mkcert.exe): copied under that
 * name, it replaces itself (execv) with the Linux command NAME found on PATH, with the same
 * arguments, so standard input, output, error and the exit code are the command's own. Being a
 * managed executable, it runs from a zip without exec bits, since Mono starts .exe files itself.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TelriTro.Stubs
{
    internal static class Forward
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int execv(string path, string[] argv);

        private static int Main(string[] args)
        {
            string name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            string command = FindOnPath(name);
            if (command == null)
            {
                Console.Error.WriteLine(name + " não encontrado no PATH.");
                return 127;
            }

            string[] argv = new string[args.Length + 2];
            argv[0] = command;
            Array.Copy(args, 0, argv, 1, args.Length);
            execv(command, argv);
            Console.Error.WriteLine("Falha ao executar " + command + ": erro " + Marshal.GetLastWin32Error());
            return 126;
        }

        /// <summary>
        /// The first executable file named name in a PATH folder, or null.
        /// </summary>
        private static string FindOnPath(string name)
        {
            foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin").Split(':'))
            {
                string candidate = Path.Combine(folder.Length == 0 ? "." : folder, name);
                if (File.Exists(candidate) && access(candidate, 1) == 0)
                {
                    return candidate;
                }
            }

            return null;
        }

        [DllImport("libc")]
        private static extern int access(string path, int mode);
    }
}
