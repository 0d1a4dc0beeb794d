using System.ServiceProcess;

namespace KoneElevatorDriverService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            ServiceBase[] servicesToRun = new ServiceBase[] 
            { 
                new WindowsService() 
            };
            // Blocks until the service stops; the service control manager drives the start and
            // stop callbacks.
            ServiceBase.Run(servicesToRun);
        }
    }
}
