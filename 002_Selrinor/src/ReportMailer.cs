/*
 * Builds a plain-text report of one backup run and delivers it by one of two routes. The
 * constructor keeps the report settings dictionary, the SMTP password and an optional premium
 * storage location, and whether that location is null picks the route in both
 * SmtpServerIsReachable and Send. Send composes the subject and body. SendThroughService then
 * HTML-wraps the body and calls ArqService with the location's stored password, while
 * SendThroughSMTP reads the server, addresses, security and credentials from the dictionary and
 * may attach the activity log. Failures come back as false with an FError in this class's error
 * domain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Web;

namespace Selrinor {
    /// <summary>
    /// Sends a backup plan's e-mail report as its emailReportJSON says: through the premium
    /// storage service ("type" "arqpremium", with the storage location's password) or through the
    /// plan's SMTP server ("hostname", "port", "connectionSecurity"/"startTLS",
    /// "authenticationType", "username", "fromAddress", "toAddress", "subject").
    /// </summary>
    public class ReportMailer {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Used both for the connect probe and as the SmtpClient timeout: 30000 milliseconds is 30
        /// seconds.
        /// </summary>
        private const int SMTP_TIMEOUT_MILLIS = 30000;

        /// <summary>
        /// Read only through StringSetting, SmtpPort and the startTLS lookup; a key missing from it
        /// counts as unset.
        /// </summary>
        private readonly Dictionary<string, object> _emailReportJSON;
        private readonly string _smtpPassword;
        /// <summary>
        /// When non-null, every report goes through the service and none of the SMTP settings are
        /// read.
        /// </summary>
        private readonly StorageLocation _arqPremiumStorageLocation;

        public ReportMailer(Dictionary<string, object> theEmailReportJSON, string theSMTPPassword, StorageLocation theArqPremiumStorageLocation) {
            _emailReportJSON = theEmailReportJSON;
            _smtpPassword = theSMTPPassword;
            _arqPremiumStorageLocation = theArqPremiumStorageLocation;
        }

        public static string GetErrorDomain() {
            return "ReportMailerErrorDomain";
        }

        /// <summary>
        /// Gives null both for a missing key and for a value that is not a string, so a numeric or
        /// boolean entry reads as unset here.
        /// </summary>
        private string StringSetting(string theKey) {
            object value;
            return _emailReportJSON.TryGetValue(theKey, out value) ? value as string : null;
        }

        /// <summary>
        /// Defaults to 587 when the key is absent or null. A present value goes through
        /// Convert.ToInt32, so either the number 465 or the string "465" gives port 465.
        /// </summary>
        private int SmtpPort() {
            object value;
            return _emailReportJSON.TryGetValue("port", out value) && value != null ? Convert.ToInt32(value) : 587;
        }

        /// <summary>
        /// The premium service is always tried; an SMTP server must accept a TCP connection.
        /// </summary>
        public bool SmtpServerIsReachable() {
            if (_arqPremiumStorageLocation != null) {
                return true;
            }
            // Without a hostname there is nothing to probe, so the server counts as unreachable.
            string hostname = StringSetting("hostname");
            if (hostname == null) {
                return false;
            }
            try {
                using (TcpClient client = new TcpClient()) {
                    IAsyncResult result = client.BeginConnect(hostname, SmtpPort(), null, null);
                    // Waits at most SMTP_TIMEOUT_MILLIS for the asynchronous connect. A timeout
                    // and a connect that finished without connecting both leave connected false,
                    // and EndConnect is called only after success.
                    bool connected = result.AsyncWaitHandle.WaitOne(SMTP_TIMEOUT_MILLIS) && client.Connected;
                    if (connected) {
                        client.EndConnect(result);
                    }
                    return connected;
                }
            } catch (Exception e) {
                // Name-resolution and socket errors land here; they read as unreachable and are
                // logged only at Info level.
                log.Info("SMTP server " + hostname + " not reachable: " + e.Message);
                return false;
            }
        }

        public bool Send(BackupPlan thePlan, StorageLocation theStorageLocation, DateTime theStartDateUtc, DateTime theEndDateUtc, Activity theActivity, List<BackupRecord> theBackupRecords, string theActivityLogPath, ref FError error) {
            // A configured subject wins, and only an empty or missing one is replaced. For
            // example, plan "Docs" with an activity of 3 errors gives "Backup report for Docs (3
            // errors)", and with 0 errors gives "Backup report for Docs".
            string subject = StringSetting("subject");
            if (string.IsNullOrEmpty(subject)) {
                subject = "Backup report for " + thePlan.Name + ((theActivity != null && theActivity.ErrorCount > 0) ? " (" + theActivity.ErrorCount + " errors)" : "");
            }
            StringBuilder body = new StringBuilder();
            body.AppendLine("Backup plan: " + thePlan.Name);
            body.AppendLine("Storage location: " + theStorageLocation.Name);
            // Start and end arrive in UTC and are written in the machine's local time.
            body.AppendLine("Started: " + theStartDateUtc.ToLocalTime());
            body.AppendLine("Finished: " + theEndDateUtc.ToLocalTime());
            // Without an activity the body holds only the plan, the location, the two times and
            // the record count.
            if (theActivity != null) {
                body.AppendLine("Result: " + theActivity.Message);
                body.AppendLine("Files: " + theActivity.CountOfFiles + " (" + theActivity.CountOfFilesUploaded + " uploaded)");
                body.AppendLine("Bytes: " + theActivity.CountOfBytes + " (" + theActivity.CountOfBytesUploaded + " uploaded)");
                body.AppendLine("Errors: " + theActivity.ErrorCount);
            }
            // A null record list is reported as 0 records.
            body.AppendLine("Backup records: " + (theBackupRecords == null ? 0 : theBackupRecords.Count));

            // Uses the same routing rule as SmtpServerIsReachable, so a reachable answer and the
            // send always take the same route.
            if (_arqPremiumStorageLocation != null) {
                return SendThroughService(thePlan, subject, body.ToString(), ref error);
            }
            return SendThroughSMTP(subject, body.ToString(), theActivityLogPath, ref error);
        }

        private bool SendThroughService(BackupPlan thePlan, string theSubject, string theBody, ref FError error) {
            // Both the licence file and the location's stored password must load; if either fails,
            // false is returned with the error that call set.
            ArqLicense license = ArqLicense.NewFromLocalFile(ref error);
            if (license == null) {
                return false;
            }
            // DbId.Value requires the premium location to have been saved already.
            Secret password = Secret.ExistingPasswordForStorageLocationId(_arqPremiumStorageLocation.DbId.Value, ref error);
            if (password == null) {
                return false;
            }
            // Encoding before wrapping in pre keeps characters such as < and & in the plain body
            // from being read as markup, while pre keeps its line breaks.
            string html = "<pre>" + HttpUtility.HtmlEncode(theBody) + "</pre>";
            return new ArqService().SendActivityEmail(password.StringValue, license.ComputerSerial, theSubject, html, thePlan.PlanUUID, ref error);
        }

        private bool SendThroughSMTP(string theSubject, string theBody, string theActivityLogPath, ref FError error) {
            string hostname = StringSetting("hostname");
            string fromAddress = StringSetting("fromAddress");
            string toAddress = StringSetting("toAddress");
            // Only these three settings are required; the subject comes from Send and the port
            // defaults through SmtpPort.
            if (hostname == null || fromAddress == null || toAddress == null) {
                error = new FError(GetErrorDomain(), -1, "e-mail report settings need a mail server, a from address and a to address");
                return false;
            }
            try {
                using (MailMessage message = new MailMessage(fromAddress, toAddress, theSubject, theBody))
                using (SmtpClient client = new SmtpClient(hostname, SmtpPort())) {
                    client.Timeout = SMTP_TIMEOUT_MILLIS;
                    string security = StringSetting("connectionSecurity");
                    object startTLS;
                    // TLS turns on when connectionSecurity is anything other than "none", or when
                    // startTLS is a boolean true. For example, connectionSecurity "none" with
                    // startTLS true still enables it, while a missing connectionSecurity with
                    // startTLS false leaves it off.
                    client.EnableSsl = (security != null && !security.Equals("none"))
                        || (_emailReportJSON.TryGetValue("startTLS", out startTLS) && startTLS is bool && (bool)startTLS);
                    string authenticationType = StringSetting("authenticationType");
                    // Credentials are set only when an authentication type other than "none" is
                    // named; the username passed is null when its key is missing.
                    if (authenticationType != null && !authenticationType.Equals("none")) {
                        client.Credentials = new NetworkCredential(StringSetting("username"), _smtpPassword);
                    }
                    // The path goes through Strings.TryGetWindowsPath both for the existence check
                    // and for the attachment. A missing log file only means the mail is sent
                    // without it.
                    if (theActivityLogPath != null && File.Exists(Strings.TryGetWindowsPath(theActivityLogPath))) {
                        message.Attachments.Add(new Attachment(Strings.TryGetWindowsPath(theActivityLogPath)));
                    }
                    client.Send(message);
                }
            } catch (Exception e) {
                // Any exception from building the message, attaching the log or sending becomes an
                // FError carrying the exception's message.
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
            // Reached only after client.Send returned without throwing.
            log.Info("sent e-mail report to " + toAddress);
            return true;
        }
    }
}
