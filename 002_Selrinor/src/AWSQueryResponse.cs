/*
 * Holds a successful query reply: status code, response headers and raw body bytes. GetHeader
 * returns null for a header that is absent instead of throwing.
 */
using System.Collections.Generic;

namespace Selrinor
{
    public class AWSQueryResponse
    {
        int code;
        Dictionary<string, string> headers;
        byte[] body;

        public AWSQueryResponse(int theCode, Dictionary<string, string> theHeaders, byte[] theBody)
        {
            this.code = theCode;
            this.headers = theHeaders;
            this.body = theBody;
        }

        public int Code
        {
            get
            {
                return this.code;
            }
        }

        public byte[] Body
        {
            get
            {
                return this.body;
            }
        }

        public string GetHeader(string key)
        {
            string result = null;
            // The key is matched with the dictionary's own comparer, so case handling depends on
            // how the caller built the headers.
            if (this.headers.ContainsKey(key))
            {
                result = this.headers[key];
            }
            return result;
        }
    }
}
