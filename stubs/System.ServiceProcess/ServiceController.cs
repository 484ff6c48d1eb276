// Stand-in for Windows' service control manager (System.ServiceProcess), whose Stop Mono does not
// implement. The running services are the files of the folder named by the environment variable
// SCM_SERVICES, one file named after each service.
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : ComponentModel.Component
    {
        private readonly string serviceName;
        private readonly string serviceFile;

        public ServiceController(string name)
        {
            string folder = Environment.GetEnvironmentVariable("SCM_SERVICES");
            serviceName = name;
            serviceFile = folder == null ? null : Path.Combine(folder, name);
        }

        /// <summary>
        /// Throws InvalidOperationException, as Windows does, when no such service is installed.
        /// </summary>
        public void Stop()
        {
            if (!File.Exists(serviceFile))
            {
                throw new InvalidOperationException("Cannot open " + serviceName + " service on computer '.'.");
            }
            File.Delete(serviceFile);
        }

        /// <summary>
        /// Returns once the service has the status, or once the timeout has passed.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (File.Exists(serviceFile) != (desiredStatus == ServiceControllerStatus.Running) && DateTime.UtcNow < end)
            {
                Thread.Sleep(100);
            }
        }
    }
}
