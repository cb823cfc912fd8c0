/*
 * Wraps SQS Query API actions for one region: creating and deleting queues, reading a queue's ARN,
 * and setting a policy that lets an SNS topic send to a queue. Each public method builds a
 * parameter dictionary and hands it to Call, which adds Action and Version, signs a GET URI
 * through AWSQuery.SignedURI and runs it with AWSQuery.Execute. A null reply means error has
 * already been set. CreateQueue uses the regional endpoint, while the other actions use the queue
 * URL it returns, so that URL must be known first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace Selrinor {
    /// <summary>
    /// Amazon SQS queues for one region, through the Query API (signed GET requests). A queue
    /// receives the SNS notices of finished Glacier retrieval jobs.
    /// </summary>
    public class SQS {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string API_VERSION = "2012-11-05";

        private string _accessKey;
        private string _secretKey;
        private string _regionName;

        public SQS(string theAccessKey, string theSecretKey, string theRegionName) {
            _accessKey = theAccessKey;
            _secretKey = theSecretKey;
            _regionName = theRegionName;
        }

        public static string GetErrorDomain() {
            return "SQSErrorDomain";
        }

        /// <summary>
        /// Returns the new queue's URL.
        /// </summary>
        public Uri CreateQueue(string theName, OpDelegate theOD, ref FError error) {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters["QueueName"] = theName;
            // CreateQueue is the only action sent to the regional endpoint; every other action
            // goes to the queue's own URL.
            XmlDocument reply = Call(new Uri("https://sqs." + _regionName + ".amazonaws.com/"), "CreateQueue", parameters, theOD, ref error);
            if (reply == null) {
                return null;
            }
            // ElementText sets error itself when QueueUrl is missing, so a null result is simply
            // passed on.
            string queueURL = AWSQuery.ElementText(reply, "QueueUrl", GetErrorDomain(), ref error);
            if (queueURL == null) {
                return null;
            }
            // A QueueUrl that does not parse as a URI becomes an FError instead of an exception.
            try {
                return new Uri(queueURL);
            } catch (UriFormatException e) {
                error = new FError(GetErrorDomain(), -1, "invalid queue URL " + queueURL + ": " + e.Message);
                return null;
            }
        }

        public bool DeleteQueue(Uri theQueueURL, OpDelegate theOD, ref FError error) {
            return Call(theQueueURL, "DeleteQueue", new Dictionary<string, string>(), theOD, ref error) != null;
        }

        public string GetQueueArnForQueueUri(Uri theQueueURL, OpDelegate theOD, ref FError error) {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            // Only the QueueArn attribute is requested; Query API list parameters are numbered
            // from 1.
            parameters["AttributeName.1"] = "QueueArn";
            XmlDocument reply = Call(theQueueURL, "GetQueueAttributes", parameters, theOD, ref error);
            if (reply == null) {
                return null;
            }
            // Each Attribute element holds Name and Value children, matched by local name whatever
            // the namespace; attributes missing either child or with another name are skipped.
            foreach (XmlNode attribute in reply.GetElementsByTagName("Attribute", "*")) {
                XmlNode name = null;
                XmlNode value = null;
                foreach (XmlNode child in attribute.ChildNodes) {
                    if (child.LocalName == "Name") {
                        name = child;
                    } else if (child.LocalName == "Value") {
                        value = child;
                    }
                }
                if (name != null && value != null && name.InnerText == "QueueArn") {
                    return value.InnerText;
                }
            }
            // Reached when no Attribute named QueueArn is in the reply.
            error = new FError(GetErrorDomain(), -1, "GetQueueAttributes response has no QueueArn");
            return null;
        }

        /// <summary>
        /// Sets the queue's policy so that the topic theSourceArn may send messages to it.
        /// </summary>
        public bool SetSendMessagePermissionToQueueForSource(Uri theQueueURL, string theQueueArn, string theSourceArn, OpDelegate theOD, ref FError error) {
            // The statement lets the SNS service principal call sqs:SendMessage on this queue only
            // when the request's source ARN equals theSourceArn.
            Dictionary<string, object> statement = new Dictionary<string, object>();
            statement["Sid"] = "AllowTopicToSendMessage";
            statement["Effect"] = "Allow";
            statement["Principal"] = new Dictionary<string, object> { { "Service", "sns.amazonaws.com" } };
            statement["Action"] = "sqs:SendMessage";
            statement["Resource"] = theQueueArn;
            statement["Condition"] = new Dictionary<string, object> {
                { "ArnEquals", new Dictionary<string, object> { { "aws:SourceArn", theSourceArn } } }
            };
            Dictionary<string, object> policy = new Dictionary<string, object>();
            // This is the policy language version, which is separate from the SQS API_VERSION.
            policy["Version"] = "2012-10-17";
            policy["Statement"] = new List<object> { statement };
            string policyJSON = JSONSerialization.StringWithObject(policy, ref error);
            // A null result from serialization ends the call before any request is sent.
            if (policyJSON == null) {
                return false;
            }
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters["Attribute.1.Name"] = "Policy";
            // The policy JSON is sent as a plain parameter value; SignedURI percent-encodes it.
            parameters["Attribute.1.Value"] = policyJSON;
            return Call(theQueueURL, "SetQueueAttributes", parameters, theOD, ref error) != null;
        }

        private XmlDocument Call(Uri theEndpoint, string theAction, Dictionary<string, string> theParameters, OpDelegate theOD, ref FError error) {
            // Action and Version are written into the caller's dictionary, so the passed
            // dictionary is changed.
            theParameters["Action"] = theAction;
            theParameters["Version"] = API_VERSION;
            Uri uri = AWSQuery.SignedURI("GET", theEndpoint, theParameters, _accessKey, _secretKey);
            return AWSQuery.Execute("GET", uri, theOD, ref error);
        }
    }
}
