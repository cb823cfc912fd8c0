/*
 * Treats a host as reachable when DNS resolves it to at least one address; no connection is
 * attempted, and any lookup exception counts as unreachable.
 */
using log4net;
using System;
using System.Net;
using System.Reflection;

namespace Selrinor
{
    public class HostReachability
    {
        public static bool HostIsReachable(string hostname)
        {
            log.Debug("checking reachability to " + hostname);
            try
            {
                IPAddress[] addresses = Dns.GetHostAddresses(hostname);
                bool reachable = (addresses != null && addresses.Length > 0);
                log.Debug(hostname + " is " + (reachable ? "" : "not ") + "reachable");
                return reachable;
            }
            catch (Exception e)
            {
                log.Debug("unable to determine reachability to " + hostname + ": " + e.Message);
                return false;
            }
        }

        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }


}
