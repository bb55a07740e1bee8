using System.ServiceProcess;
using HpMssService;

namespace HpMssService
{
    /// <summary>
    /// Entry point. Passing "-run" as the first argument starts monitoring directly in the current
    /// process; any other arguments hand the service to the service control manager.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the service.
        /// </summary>
        private static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "-run")
            {
                // Launch in standalone mode (used during debug).
                HpMssService service = new HpMssService();
                service.Run(args);
            }
            else
            {
                // Launch as a Windows service.
                ServiceBase[] servicesToRun = new ServiceBase[]
                {
                    new HpMssService()
                };
                ServiceBase.Run(servicesToRun);
            }
        }
    }
}
