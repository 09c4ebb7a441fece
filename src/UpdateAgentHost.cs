/*
 * Hands the update agent service to the Windows service control manager.
 */
using System.ServiceProcess;

namespace TelriTro.Desktop
{
    internal static class UpdateAgentHost
    {
        internal static void Run()
        {
            ServiceBase.Run(new ZenlaniaUpdateAgentService());
        }
    }
}
