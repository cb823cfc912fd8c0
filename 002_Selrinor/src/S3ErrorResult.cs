/*
 * Turns an S3 error response body and its HTTP status into an FError. The constructor streams
 * through the XML with an XmlReader, storing element text under the element name prefixed with
 * Amazon. It then picks a message from those values and copies the status and values into the
 * error's UserInfo. When there is no body or parsing throws, a fallback error is built from the
 * status code alone, so Error is never null after construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using log4net;

namespace Selrinor
{
    public class S3ErrorResult
    {
        /// <summary>
        /// Holds the text seen since the most recent start tag. Consecutive Text nodes are joined
        /// into it.
        /// </summary>
        private string currentStringBuffer;
        /// <summary>
        /// Element text is keyed as Amazon plus the element name, e.g.
        /// &lt;Code&gt;NoSuchKey&lt;/Code&gt; becomes AmazonCode = NoSuchKey.
        /// </summary>
        private Dictionary<string, string> values = new Dictionary<string, string>();
        private FError myError;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


        public S3ErrorResult(string theAction, byte[] theData, int theHTTPStatusCode)
        {
            if (theData != null)
            {
                log.Debug("S3 error response: " + Encoding.UTF8.GetString(theData));
                MemoryStream ms = new MemoryStream(theData);
                try
                {
                    using (XmlReader reader = XmlReader.Create(new StreamReader(ms)))
                    {
                        while (reader.Read())
                        {
                            switch (reader.NodeType)
                            {
                                case (XmlNodeType.Element):
                                    currentStringBuffer = null;
                                    break;
                                case (XmlNodeType.Text):
                                    if (currentStringBuffer == null)
                                    {
                                        currentStringBuffer = reader.Value;
                                    }
                                    else
                                    {
                                        currentStringBuffer += reader.Value;
                                    }
                                    break;
                                case (XmlNodeType.EndElement):
                                    if (currentStringBuffer != null)
                                    {
                                        // Dictionary.Add throws on a repeated key. The catch below
                                        // then leaves myError null, so the status-only fallback is
                                        // used.
                                        values.Add("Amazon" + reader.Name, currentStringBuffer);
                                    }
                                    break;
                            }
                        }
                    }

                    // The message is the Message element's text if present. Otherwise it is the
                    // status plus Code, so 404 with NoSuchKey gives "S3 error 404: NoSuchKey".
                    // Failing both, it is just the status.
                    string message = null;
                    if (values.ContainsKey("AmazonMessage"))
                    {
                        message = values["AmazonMessage"];
                    }
                    else if (values.ContainsKey("AmazonCode"))
                    {
                        message = "S3 error " + theHTTPStatusCode + ": " + values["AmazonCode"];
                    }
                    else
                    {
                        message = "S3 error " + theHTTPStatusCode;
                    }

                    if (message == null)
                    {
                        message = "unknown error";
                    }

                    myError = new FError(S3Service.GetErrorDomain(), SelrinorErrorCode.HTTPErrorResult, message);
                    // UserInfo receives the status and every parsed value, so callers can read
                    // keys such as AmazonCode directly.
                    myError.UserInfo.Put("HTTPStatusCode", theHTTPStatusCode);
                    foreach (string key in values.Keys)
                    {
                        myError.UserInfo.Put(key, values[key]);
                    }
                }
                catch (Exception ex)
                {
                    // ignore any other parsing errors
                    log.Error("failed to parse amazon error response: " + ex);
                }
            }
            // Reached when there is no body or after a parse failure. The AmazonCode chosen
            // depends only on the status: InternalError for 500, and ServiceUnavailable for any
            // other code such as 503 or 404.
            if (myError == null)
            {
                if (theHTTPStatusCode == 500)
                {
                    myError = new FError(S3Service.GetErrorDomain(), SelrinorErrorCode.HTTPErrorResult, "S3 error 500");
                    myError.UserInfo.Put("HTTPStatusCode", 500);
                    myError.UserInfo.Put("AmazonCode", "InternalError");
                }
                else
                {
                    myError = new FError(S3Service.GetErrorDomain(), SelrinorErrorCode.HTTPErrorResult, "S3 error " + theHTTPStatusCode);
                    myError.UserInfo.Put("HTTPStatusCode", theHTTPStatusCode);
                    myError.UserInfo.Put("AmazonCode", "ServiceUnavailable");
                }
            }
        }

        public FError Error
        {
            get { return myError; }
        }
    }
}
