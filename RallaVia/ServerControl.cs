/*
 * Checks, queries, starts and stops the Windows service named by Globals.serviceName, logging each
 * outcome through log4net. Each public method builds its own ServiceController for that name and
 * first calls ServiceIsExist. Only when the service is found does it read the status or issue
 * commands. Starting always restarts a stoppable service, waiting for it to stop first. Stopping
 * issues the command without waiting.
 */
using log4net;
using Npgsql;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace RallaVia
{
    class ServerControl
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public bool ServiceIsExist()
        {
            bool boolIsExist = false;            
            // Existence means an exact, case-sensitive name match among the installed services.
            ServiceController scService = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == Globals.serviceName);
            if (scService == null) 
            {
                boolIsExist = false;                
            }
            else
            {
                boolIsExist = true;
            }
            return boolIsExist;
        }
        public ServiceControllerStatus GetServerStatus()
        {
            ServiceController scService = new ServiceController(Globals.serviceName);
            bool isExist = this.ServiceIsExist();

            // Paused doubles as the result when the service is not installed.
            ServiceControllerStatus serviceState = ServiceControllerStatus.Paused;

            if (isExist)
            {
                serviceState = scService.Status;
            }

			return serviceState;
        }

        public bool ServerStart()
        {
            ServiceController scService = new ServiceController(Globals.serviceName);
            //先確認service是否存在
            bool isExist = ServiceIsExist();
            bool isSuccess = false;
            if (isExist)
            {
                // A running service is stopped and awaited so that Start is issued against a
                // stopped service; WaitForStatus has no timeout here.
                if (scService.CanStop == true)
                {
                    scService.Stop();//嘗試關閉service
                    scService.WaitForStatus(ServiceControllerStatus.Stopped);//service的file還存在,等待service stop
                    log.Info("[ServerStart] Service status: " + scService.Status.ToString());

                }
                scService.Start();//啟動service
                log.Info("[ServerStart] Service status: " + scService.Status.ToString());
                // Success is reported once Start returns, without waiting for the Running state.
                isSuccess = true;
            }
            else
            {
                log.Error("Service not exist!!");
                isSuccess = false;
            }
			return isSuccess;
        }

        public bool ServerStop()
        {
            ServiceController scService = new ServiceController(Globals.serviceName);
            bool isExist = ServiceIsExist();
            bool isSuccess = false;
            if (isExist)
            {
                if (scService.CanStop == true)
                {
                    // No wait follows Stop, so the method can return while the service is still
                    // stopping.
                    scService.Stop();                    
                    log.Info("[ServerStop]Service status: " + scService.Status.ToString());
                }
                // This is true even when CanStop is false, for example when the service is already
                // stopped.
                isSuccess = true;
            }
            else
            {
                log.Error("Service not exist!!");
                isSuccess = false;
            }
			return isSuccess;
        }
	}
}
