namespace Selrinor {
    /// <summary>
    /// An upload rate limit. With type Fixed, KBPS is the cap in kilobytes (1000 bytes) per
    /// second; with type None there is no cap.
    /// </summary>
    public class HTTPThrottle {
        public HTTPThrottleType Type { get; private set; }
        public int KBPS { get; private set; }

        public HTTPThrottle(HTTPThrottleType theType, int theKBPS) {
            Type = theType;
            KBPS = theKBPS;
        }
    }
}
