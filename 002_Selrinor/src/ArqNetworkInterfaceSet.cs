/*
 * Lists the machine's network interfaces and picks a primary one, so callers can ask whether the
 * active connection is Wi-Fi. Load walks NetworkInterface.GetAllNetworkInterfaces and wraps each
 * in an ArqNetworkInterface keyed by name. It records as primary the first interface that is up
 * and has a gateway. The static helpers build a fresh set on every call, so each answer reflects
 * the current interfaces. ArqNetworkInterface can also be built from JSON and turned back into a
 * dictionary, with equality over all three fields.
 */
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Collections.Generic;

namespace Selrinor
{
    public class ArqNetworkInterface {
        /// <summary>
        /// Falls back from "bsdName" to "name", and uses that name as DisplayName when no display
        /// name is given; InterfaceType stays null when absent.
        /// </summary>
        public ArqNetworkInterface(JObject theJSON) {
            BSDName = JObjects.StringValue(theJSON, "bsdName");
            if (BSDName == null) {
                BSDName = JObjects.StringValue(theJSON, "name");
            }
            if (theJSON["displayName"] != null)
            {
                DisplayName = theJSON["displayName"].Value<string>();
            }
            if (DisplayName == null)
            {
                DisplayName = BSDName;
            }
            if (theJSON["interfaceType"] != null)
            {
                InterfaceType = theJSON["interfaceType"].Value<string>();
            }
        }
        
        /// <summary>
        /// Requires a "bsdName" entry, since the indexer throws KeyNotFoundException otherwise;
        /// unlike the JObject constructor, DisplayName has no fallback here.
        /// </summary>
        public ArqNetworkInterface(Dictionary<string, string> theJSON) {
            BSDName = theJSON["bsdName"];
            if (theJSON.ContainsKey("displayName")) {
                DisplayName = theJSON["displayName"];
            }
            if (theJSON.ContainsKey("interfaceType")) {
                InterfaceType = theJSON["interfaceType"];
            }
        }
        
        public ArqNetworkInterface(string theBSDName, string theDisplayName, string theInterfaceType) {
            BSDName = theBSDName;
            DisplayName = theDisplayName;
            InterfaceType = theInterfaceType;
        }
        
        public string BSDName {get; private set;}
        public string DisplayName {get; private set;}
        public string InterfaceType {get; private set;}
        
        public bool IsWiFi() {
            // Matches the enum name "Wireless80211" that Load stores via ToString, so types from
            // other sources must use the same spelling to count as Wi-Fi.
            return InterfaceType != null && InterfaceType.Equals(NetworkInterfaceType.Wireless80211.ToString());
        }
        
        /// <summary>
        /// Always writes bsdName; optional fields are omitted when null, and the JObject
        /// constructor reads them back as absent.
        /// </summary>
        public Dictionary<string, object> ToJSON() {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d.Add("bsdName", BSDName);
            if (DisplayName != null) {
                d.Add("displayName", DisplayName);
            }
            if (InterfaceType != null) {
                d.Add("interfaceType", InterfaceType);
            }
            return d;
        }
        
        /// <summary>
        /// Equal only when all three fields match, with Objects.AreEqual comparing the optional
        /// ones; the hash uses BSDName alone, which stays consistent because equal objects share
        /// it.
        /// </summary>
        public override bool Equals(object obj) {
            if(obj == null || !(obj is ArqNetworkInterface))
                return false;
            ArqNetworkInterface a = obj as ArqNetworkInterface;
            if(!BSDName.Equals(a.BSDName)
                 || !Objects.AreEqual(DisplayName, a.DisplayName)
                 || !Objects.AreEqual(InterfaceType, a.InterfaceType)) {
                return false;
            }
            return true;
        }
        
        public override int GetHashCode() {
            // A network interfaces's BSD name is always unique.
            return BSDName.GetHashCode();
        }
    }
    
    public class ArqNetworkInterfaceSet {
        static readonly ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Keyed by interface name; Load fills it once and the set does not change it afterwards.
        /// </summary>
        Dictionary<string, ArqNetworkInterface> _networkInterfacesByName = new Dictionary<string, ArqNetworkInterface>();
        /// <summary>
        /// Stays null when no interface is up with a gateway, and GetPrimaryInterface then returns
        /// null.
        /// </summary>
        private string _primaryNetworkInterfaceName = null;
        
        public static bool IsWiFiActive() {
            bool ret = false;
            FError err = null;
            ArqNetworkInterfaceSet set = NewNetInterfaceSet(ref err);
            if (set == null) {
                log.Error("error getting network interface set: " + (err?.ToString()));
            } else {
                // False when loading fails or there is no primary interface; the load error is
                // only logged.
                ret = (set.GetPrimaryInterface() == null) ? false : set.GetPrimaryInterface().IsWiFi();
            }
            return ret;
        }
        
        public static string CurrentWiFiNetworkName() {
            FError err = null;
            ArqNetworkInterfaceSet set = NewNetInterfaceSet(ref err);
            if (set == null) {
                log.Error("error getting network interface set: " + (err?.ToString()));
                return null;
            }
            ArqNetworkInterface primaryInterface = set.GetPrimaryInterface();
            if (primaryInterface == null) {
                return null;
            }
            // Returns the primary interface's name, whatever its type.
            return primaryInterface.BSDName;
        }
        
        public static ArqNetworkInterfaceSet NewNetInterfaceSet(ref FError error) {
            // Init returns null when Load fails, so callers get either a loaded set or null with
            // error set.
            return new ArqNetworkInterfaceSet().Init(ref error);
        }
        
        ArqNetworkInterfaceSet() {
        }
        
        private ArqNetworkInterfaceSet Init(ref FError error) {
            if (!Load(ref error)) {
                return null;
            }
            return this;
        }

        public string GetErrorDomain() {
            return "ArqNetworkInterfaceSetErrorDomain";
        }
        
        public ArqNetworkInterface GetPrimaryInterface() {
            if (_primaryNetworkInterfaceName == null) {
                return null;
            }
            return _networkInterfacesByName[_primaryNetworkInterfaceName];
        }
        
        public List<ArqNetworkInterface> GetAllInterfaces() {
            // Returns a copy, so callers can change the list without affecting the set.
            return new List<ArqNetworkInterface>(_networkInterfacesByName.Values);
        }
        
        private bool Load(ref FError error) {
            try {
                foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces()) {
                    string name = netInterface.Name;
                    string displayName = netInterface.Name;
                    string interfaceType = netInterface.NetworkInterfaceType.ToString();
                    ArqNetworkInterface ani = new ArqNetworkInterface(name, displayName, interfaceType);
                    // Add throws on a repeated name, and the catch turns that into a failed load
                    // for the whole set.
                    _networkInterfacesByName.Add(ani.BSDName, ani);
        
                    // The first interface in enumeration order that has a gateway and is up
                    // becomes primary; later matches are ignored.
                    if (netInterface.GetIPProperties().GatewayAddresses.Count > 0
                            && _primaryNetworkInterfaceName == null
                            && netInterface.OperationalStatus == OperationalStatus.Up) {
                        _primaryNetworkInterfaceName = ani.BSDName;
                    }
                }
                return true;
            } catch (Exception e) {
                log.Debug(e);
                log.Error("error loading network interface list: " + e.ToString());
                error = new FError(GetErrorDomain(), FErrorCode.ErrorCode_Generic, e.Message);
                return false;
            }
        }
    }
}
