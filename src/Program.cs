using System.ServiceProcess;

namespace PredixMachineService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
#if DEBUG
            new PredixMachine().OnDebug();
#else
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new PredixMachine()
            };
            // Blocks, dispatching service control requests, until every listed service has
            // stopped.
            ServiceBase.Run(ServicesToRun);
#endif
        }
    }
}
