using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Selrinor {
    /// <summary>
    /// Amazon SNS topics for one region, through the Query API (signed GET requests). Used to
    /// let Glacier retrieval jobs announce their completion to an SQS queue.
    /// </summary>
    public class SNS {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string API_VERSION = "2010-03-31";

        private string _accessKey;
        private string _secretKey;
        private string _regionName;

        public SNS(string theAccessKey, string theSecretKey, string theRegionName) {
            _accessKey = theAccessKey;
            _secretKey = theSecretKey;
            _regionName = theRegionName;
        }

        public static string GetErrorDomain() {
            return "SNSErrorDomain";
        }

        /// <summary>
        /// Returns the topic's ARN. Creating a topic that exists returns the existing one.
        /// </summary>
        public string CreateTopic(string theName, OpDelegate theOD, ref FError error) {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters["Name"] = theName;
            XmlDocument reply = Call("CreateTopic", parameters, theOD, ref error);
            return reply == null ? null : AWSQuery.ElementText(reply, "TopicArn", GetErrorDomain(), ref error);
        }

        public bool DeleteTopic(string theTopicArn, OpDelegate theOD, ref FError error) {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters["TopicArn"] = theTopicArn;
            return Call("DeleteTopic", parameters, theOD, ref error) != null;
        }

        /// <summary>
        /// Subscribes the SQS queue to the topic; returns the subscription's ARN.
        /// </summary>
        public string SubscribeQueueToTopic(string theQueueArn, string theTopicArn, OpDelegate theOD, ref FError error) {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters["TopicArn"] = theTopicArn;
            parameters["Protocol"] = "sqs";
            parameters["Endpoint"] = theQueueArn;
            XmlDocument reply = Call("Subscribe", parameters, theOD, ref error);
            return reply == null ? null : AWSQuery.ElementText(reply, "SubscriptionArn", GetErrorDomain(), ref error);
        }

        private XmlDocument Call(string theAction, Dictionary<string, string> theParameters, OpDelegate theOD, ref FError error) {
            theParameters["Action"] = theAction;
            theParameters["Version"] = API_VERSION;
            Uri uri = AWSQuery.SignedURI("GET", new Uri("https://sns." + _regionName + ".amazonaws.com/"), theParameters, _accessKey, _secretKey);
            return AWSQuery.Execute("GET", uri, theOD, ref error);
        }
    }

    /// <summary>
    /// The AWS Query API as SNS and SQS speak it: parameters in the query string, signed with
    /// signature version 2 (HmacSHA256, SignatureV2Provider), XML replies.
    /// </summary>
    internal static class AWSQuery {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// theBaseURI plus the parameters, the signing parameters and the signature. Parameters
        /// are sorted by name in byte order and percent-encoded as RFC 3986 asks.
        /// </summary>
        internal static Uri SignedURI(string theMethod, Uri theBaseURI, Dictionary<string, string> theParameters, string theAccessKey, string theSecretKey) {
            SortedDictionary<string, string> parameters = new SortedDictionary<string, string>(theParameters, StringComparer.Ordinal);
            parameters["AWSAccessKeyId"] = theAccessKey;
            parameters["SignatureMethod"] = "HmacSHA256";
            parameters["SignatureVersion"] = "2";
            parameters["Timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            StringBuilder query = new StringBuilder();
            foreach (KeyValuePair<string, string> parameter in parameters) {
                if (query.Length > 0) {
                    query.Append('&');
                }
                query.Append(Uri.EscapeDataString(parameter.Key)).Append('=').Append(Uri.EscapeDataString(parameter.Value));
            }
            Uri unsigned = new Uri(theBaseURI.GetLeftPart(UriPartial.Path) + "?" + query.ToString());
            string signature = new SignatureV2Provider(theSecretKey).GetSignature(theMethod, unsigned);
            return new Uri(unsigned.AbsoluteUri + "&Signature=" + Uri.EscapeDataString(signature));
        }

        internal static XmlDocument Execute(string theMethod, Uri theURI, OpDelegate theOD, ref FError error) {
            AWSQueryResponse response = new AWSQueryRequest(theMethod, theURI).Execute(theOD, ref error);
            if (response == null) {
                return null;
            }
            XmlDocument reply = new XmlDocument();
            reply.XmlResolver = null;
            try {
                using (MemoryStream body = new MemoryStream(response.Body)) {
                    reply.Load(body);
                }
            } catch (XmlException e) {
                log.Debug("unparseable AWS reply: " + Encoding.UTF8.GetString(response.Body));
                error = new FError("AWSQueryErrorDomain", -1, "error parsing AWS response: " + e.Message);
                return null;
            }
            return reply;
        }

        /// <summary>
        /// The text of the first element with the given local name, in any namespace.
        /// </summary>
        internal static string ElementText(XmlDocument theReply, string theLocalName, string theErrorDomain, ref FError error) {
            XmlNodeList nodes = theReply.GetElementsByTagName(theLocalName, "*");
            if (nodes.Count == 0) {
                nodes = theReply.GetElementsByTagName(theLocalName);
            }
            if (nodes.Count == 0) {
                error = new FError(theErrorDomain, -1, "AWS response has no " + theLocalName);
                return null;
            }
            return nodes[0].InnerText;
        }
    }
}
