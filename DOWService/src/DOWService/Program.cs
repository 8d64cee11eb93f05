using System.Configuration.Install;
using System.ServiceProcess;


namespace DOWService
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
				    new DOWService() 
    			
			    };
                // Blocks until the services stop; only works when launched by the service control
                // manager.
                ServiceBase.Run(ServicesToRun);
            
        }
    }
}
