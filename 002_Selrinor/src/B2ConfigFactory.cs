/*
 * Pools B2Config objects per key id and thread: AcquireB2Config removes and returns a pooled
 * config or fetches a new one, and ReleaseB2Config files it back under the calling thread's key.
 * Both run under one lock, so a fetch blocks every other acquire and release.
 */
using System.Collections.Generic;
using System.Threading;

namespace Selrinor {
	public class B2ConfigFactory {
		private static B2ConfigFactory g_factory = new B2ConfigFactory();

		public static B2ConfigFactory SharedB2ConfigFactory {
			get {
				return g_factory;
			}
		}

		private Dictionary<string, B2Config> configs = new Dictionary<string, B2Config>();

		private B2ConfigFactory() {
		}

		public B2Config AcquireB2Config(string theAccountId, string theApplicationKey, OpDelegate theOD, ref FError error) {
			lock (this) {
				string key = GetKey(theAccountId);
				if (this.configs.ContainsKey(key)) {
					B2Config ret = this.configs[key];
					this.configs.Remove(key);
					return ret;
				} else {
					B2GetConfigRequest request = new B2GetConfigRequest(theAccountId, theApplicationKey);
					return request.GetConfig(theOD, ref error);
				}
			}
		}
		public void ReleaseB2Config(B2Config theConfig, string theAccountId) {
			lock (this) {
				string key = GetKey(theAccountId);
				// Add throws if this key already holds a config, so each acquire should be paired
				// with one release on the same thread.
				this.configs.Add(key, theConfig);
			}
		}

		private string GetKey(string theAccountId) {
			int tid = Thread.CurrentThread.ManagedThreadId;
			// Example: key id "k1" on managed thread 7 gives "k1:7".
			return theAccountId + ":" + tid;
		}
	}
}
