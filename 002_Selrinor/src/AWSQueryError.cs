/*
 * Turns an XML error body from an AWS query-style service into an FError. The XML is read in one
 * pass: text inside an element is gathered and stored under the element's name when that element
 * closes. Each pair is then copied into a UserInfo with an "Amazon" prefix. The message comes from
 * the Message element, or from a fixed text for SubscriptionRequiredException. GetError hands back
 * the error built in the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Selrinor
{
    /*
        <Error>
          <Code>SubscriptionRequiredException</Code>
          <Message>The AWS Access Key Id you provided is not subscribed to the AWS service with which you are trying to communicate. Please retry after signing up for the intended service(s).  You may determine what services your account, identified by your Access Key Id, is signed up for by visiting http://aws.amazon.com/account</Message>
        </Error>*/
    public class AWSQueryError
    {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        FError myError = null;

        Dictionary<string, string> values = new Dictionary<string, string>();

        public AWSQueryError(string theDomain, int theCode, byte[] theResponseBody)
        {
            string s = Encoding.UTF8.GetString(theResponseBody, 0, theResponseBody.Length);
            log.Debug("AWSQueryError: " + s);
            XmlTextReader reader = new XmlTextReader(new StringReader(s));
            // With no resolver set, DTDs and external entities in the body are not fetched while
            // parsing.
            reader.XmlResolver = null;
            string currentString = null;
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        // A new element start clears the gathered text, so an element records only
                        // text that comes after its last child opens. The text is not cleared on
                        // close, so in the sample above Error also gets the Message text.
                        currentString = null;
                        break;

                    case XmlNodeType.Text:
                        if (currentString == null)
                        {
                            currentString = reader.Value;
                        }
                        else
                        {
                            // Consecutive text nodes inside one element are joined into one value.
                            currentString = currentString + reader.Value;
                        }
                        break;

                    case XmlNodeType.EndElement:
                        if (currentString != null)
                        {
                            // Dictionary.Add throws if the same element name closes with text
                            // twice in one body.
                            this.values.Add(reader.Name, currentString);
                        }
                        break;
                }
            }

            UserInfo userInfo = new UserInfo();
            foreach (string k in this.values.Keys)
            {
                // For example, Code becomes AmazonCode and Message becomes AmazonMessage.
                userInfo.Put("Amazon" + k, this.values[k]);
            }
                    
            string message = "unknown AWS error";
            if (this.values.ContainsKey("Message"))
            {
                message = this.values["Message"];
            }
            // This code replaces the server's message with a fixed sign-up hint.
            if (this.values.ContainsKey("Code") && this.values["Code"].Equals("SubscriptionRequiredException"))
            {
                message = "Your AWS account is not signed up all services. Please visit http://aws.amazon.com and sign up for S3, Glacier, SNS and SQS.";
            }
            this.myError = new FError(theDomain, theCode, message, userInfo);
        }

        public FError GetError()
        {
            return this.myError;
        }
    }
}
