using System.Net.NetworkInformation;
using System;
using log4net;
using System.Reflection;
using System.Windows.Forms;

namespace Selrinor
{
    /// <summary>Represents a computer.</summary>
    public class Computer
    {
		/// <summary>
		/// One logger per declaring type, so log lines from this class carry its full name.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Created eagerly when the type initializes, and no other instance can be made because the
		/// constructor is private.
		/// </summary>
		private static Computer _shared = new Computer();
		/// <summary>The <see cref="Computer"/> running this instance of Selrinor.</summary>
		/// <value>The computer running this instance of Selrinor.</value>
		public static Computer Shared { get { return _shared; } }

		/// <summary>The computer's name (network hostname).</summary>
		/// <value>The computer's network hostname.</value>
		public string Name { get { return Environment.MachineName; } }

		/// <summary>Is the computer running on battery power?</summary>
		/// <value><c>true</c> if the computer running on battery power; otherwise, <c>false</c>.</value>
		public bool OnBatteryPower { get { return SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline; } }

		// Not publicly initializable.
		private Computer() { }

    }
}
