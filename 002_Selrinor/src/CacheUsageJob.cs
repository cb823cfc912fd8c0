/*
 * Produces a cache usage report on a background thread at below-normal priority, started by the
 * constructor, and shares its state with other threads under one lock. The worker fetches plans
 * and storage locations from the server and hands them to CacheUsageReport, with this object as
 * its delegate so it can poll for cancellation and post progress. When the worker finishes, the
 * state becomes done, cancelled or failed. A send-to-support request made while the job is running
 * is queued, and the worker sends it afterwards, telling the server if that fails.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Selrinor
{
	public class CacheUsageJob : CacheUsageReportDelegate
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Weak, so the job doesn't keep the server reachable. If the server has been collected,
		/// GenerateReport fails with "agent is shutting down".
		/// </summary>
		private WeakReference _arqServerRef;
		private readonly object _lock = new object();
		/// <summary>
		/// Starts as "running" and changes only once, at the end of Run.
		/// </summary>
		private string _state; // "running", "done", "cancelled", "failed"
		private string _progress;
		private Dictionary<string, object> _report;
		private string _errorMessage;
		/// <summary>
		/// Only polled by the report generator. The state becomes "cancelled" only if no report was
		/// produced.
		/// </summary>
		private bool _cancelRequested;
		/// <summary>
		/// Null means no send is queued. A queued null address is stored as an empty string so it
		/// still counts as queued.
		/// </summary>
		private string _pendingSendEmailAddress;

		/// <summary>
		/// Every field is set before the thread starts, because Run and the delegate callbacks read
		/// them from the worker thread.
		/// </summary>
		public CacheUsageJob(ArqServer theArqServer)
		{
			_arqServerRef = new WeakReference(theArqServer);
			_state = "running";
			_progress = "Starting";
			Thread thread = new Thread(new ThreadStart(Run));
			thread.IsBackground = true;
			thread.Priority = ThreadPriority.BelowNormal;
			thread.Start();
		}

		public bool IsRunning()
		{
			lock (_lock) {
				return _state == "running";
			}
		}

		public void Cancel()
		{
			lock (_lock) {
				_cancelRequested = true;
			}
		}

		/// <summary>
		/// Builds a new dictionary under the lock. The report dictionary itself is placed in it by
		/// reference.
		/// </summary>
		public Dictionary<string, object> StatusJSON()
		{
			Dictionary<string, object> result = new Dictionary<string, object>();
			lock (_lock) {
				result["state"] = _state;
				result["progress"] = _progress ?? "";
				if (_report != null) result["report"] = _report;
				if (_errorMessage != null) result["error"] = _errorMessage;
			}
			return result;
		}

		/// <summary>
		/// While the job is running, the address is queued (a later call replaces it) and "queued"
		/// is returned. Otherwise any finished report is sent synchronously on the caller's thread.
		/// A cancelled or failed job returns an error naming its state.
		/// </summary>
		public Dictionary<string, object> SendToSupport(string theEmailAddress, ref FError error)
		{
			string stateNow;
			Dictionary<string, object> reportNow;
			lock (_lock) {
				stateNow = _state;
				reportNow = _report;
				if (stateNow == "running") _pendingSendEmailAddress = theEmailAddress ?? "";
			}
			if (stateNow == "running") {
				log.Info("cache usage report will be sent to support when it finishes");
				return new Dictionary<string, object> { { "result", "queued" } };
			}
			if (reportNow == null) {
				error = new FError("CacheUsageJobErrorDomain", -1, "There are no cache statistics to send (" + stateNow + ")");
				return null;
			}
			if (!new ArqService().SendCacheUsageReport(reportNow, theEmailAddress, ref error)) {
				return null;
			}
			log.Info("sent cache usage report to support");
			return new Dictionary<string, object> { { "result", "sent" } };
		}

		// CacheUsageReportDelegate (worker thread)
		public bool CacheUsageReportShouldCancel()
		{
			lock (_lock) {
				return _cancelRequested;
			}
		}

		public void CacheUsageReportProgressDidChange(string theProgress)
		{
			lock (_lock) {
				_progress = theProgress;
			}
		}

		private void Run()
		{
			log.Info("cache usage report started");
			FError error = null;
			Dictionary<string, object> report = null;
			try {
				report = GenerateReport(ref error);
			}
			catch (Exception e) {
				log.Error("cache usage report threw: " + e);
				error = new FError("CacheUsageJobErrorDomain", -1, e.Message);
			}
			string finalState;
			string pendingSendEmailAddressToSend;
			// A produced report wins even if cancel was requested. A missing report counts as
			// cancelled only if cancel was requested, and as failed otherwise.
			lock (_lock) {
				if (report != null) {
					_state = "done";
					_progress = "";
					_report = report;
				}
				else if (_cancelRequested) {
					_state = "cancelled";
				}
				else {
					_state = "failed";
					_errorMessage = error != null ? error.Description : "unknown error";
				}
				finalState = _state;
				// The queued address is taken and cleared in the same lock that ends "running".
				// Each request is therefore handled exactly once, either here or by a later
				// SendToSupport.
				pendingSendEmailAddressToSend = _pendingSendEmailAddress;
				_pendingSendEmailAddress = null;
			}
			if (report != null) {
				log.Info("cache usage report finished in " + report["durationSeconds"]?.ToString() + "s: total " + report["totalBytes"]?.ToString() + " bytes, treepacks " + ((Dictionary<string, long>)report["categories"])["treepacks"].ToString() + " bytes");
			}
			else if (finalState == "cancelled") {
				log.Info("cache usage report cancelled");
			}
			else {
				log.Error("cache usage report failed: " + (error != null ? error.Description : "unknown error"));
			}
			// Sent outside the lock so status calls aren't blocked during the network send.
			if (pendingSendEmailAddressToSend != null) SendQueuedReport(report, pendingSendEmailAddressToSend, finalState, error);
		}

		private void SendQueuedReport(Dictionary<string, object> theReport, string theEmailAddress, string theState, FError theReportError)
		{
			string failureDescription = null;
			if (theReport != null) {
				FError error = null;
				try {
					if (new ArqService().SendCacheUsageReport(theReport, theEmailAddress, ref error)) {
						log.Info("sent queued cache usage report to support");
						return;
					}
				}
				catch (Exception e) {
					error = new FError("CacheUsageJobErrorDomain", -1, e.Message);
				}
				failureDescription = error != null ? error.Description : null;
				log.Error("failed to send queued cache usage report to support: " + failureDescription);
			}
			else {
				// Cancellation is not a failure, so the server gets no failure notice.
				if (theState == "cancelled") {
					log.Info("cache usage report was cancelled; not sending it to support");
					return;
				}
				log.Error("cache usage report failed; not sending it to support");
				failureDescription = theReportError != null ? theReportError.Description : null;
			}
			// The server is notified of a failed send only if it is still alive.
			ArqServer arqServer = _arqServerRef.Target as ArqServer;
			if (arqServer != null) {
				arqServer.CacheUsageReportSendDidFail(failureDescription ?? "unknown error");
			}
		}

		/// <summary>
		/// Stops at the first server call that returns null, leaving the error that call set.
		/// </summary>
		private Dictionary<string, object> GenerateReport(ref FError error)
		{
			ArqServer arqServer = _arqServerRef.Target as ArqServer;
			if (arqServer == null) {
				error = new FError("CacheUsageJobErrorDomain", -1, "agent is shutting down");
				return null;
			}
			List<BackupPlan> activePlans = arqServer.ActiveBackupPlans(ref error);
			if (activePlans == null) return null;
			List<BackupPlan> allPlans = arqServer.AllBackupPlans(ref error);
			if (allPlans == null) return null;
			List<StorageLocation> storageLocations = arqServer.AllStorageLocations(ref error);
			if (storageLocations == null) return null;
			CacheUsageReport usageReport = new CacheUsageReport(activePlans, allPlans, storageLocations, this);
			return usageReport.Generate(ref error);
		}
	}
}
