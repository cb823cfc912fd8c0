using System.Collections.Generic;

namespace Selrinor {
    /// <summary>
    /// The status and headers of a successful Glacier reply; the body went to the caller's stream.
    /// </summary>
    public class GlacierResponse {
        private Dictionary<string, string> _headers;

        public GlacierResponse(int theCode, Dictionary<string, string> theHeaders) {
            Code = theCode;
            _headers = new Dictionary<string, string>(theHeaders, System.StringComparer.OrdinalIgnoreCase);
        }

        public int Code { get; private set; }

        /// <summary>
        /// Null when the header is absent; names are matched ignoring case.
        /// </summary>
        public string GetHeader(string theName) {
            string value;
            return _headers.TryGetValue(theName, out value) ? value : null;
        }
    }
}
