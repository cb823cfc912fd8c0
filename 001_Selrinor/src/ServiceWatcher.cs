/*
 * Polls a named Windows service every 90 seconds on a background thread started by the
 * constructor, and asks MonitorController for its stopped alert each time the service is found
 * stopped.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using log4net;

namespace Selrinor
{
	public class ServiceWatcher
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private MonitorController _monitorController;

		public ServiceWatcher(MonitorController theMonitorController) {
			_monitorController = theMonitorController;

			new Thread(new ThreadStart(() => {
				while(true) {
					try {
						ServiceController service = new ServiceController ("Arq7Agent");
						if (service.Status == ServiceControllerStatus.Stopped) {
							_monitorController.ShowServiceStoppedAlert();
						}
					} catch(Exception e) {
						// Errors such as a missing service are logged, and polling continues.
						log.Error("exception in ServiceWatcher: " + e);
					}

					Thread.Sleep(90000);
				}
			})){ IsBackground = true }.Start();
		}

	}
}
