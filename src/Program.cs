using System.ServiceProcess;

namespace VALRIVIA
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Main()
            };
            // ServiceBase.Run blocks until the service stops and expects to be launched by the
            // service control manager.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
