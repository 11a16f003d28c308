using System.ServiceProcess;

namespace PELTANIX.VUE.ProcessEngine
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // The process runs as a Windows service. When started directly rather than by the
            // service control manager, ServiceBase.Run does not start the service.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new ProcessEngine() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
