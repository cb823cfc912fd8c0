/*
 * Wraps one double as a plist node: the constructor stores it unchanged, GetNodeType reports
 * PLN_REAL and DoubleValue hands it back.
 */
namespace Selrinor {
    /// <summary>
    /// A plist &lt;real&gt;.
    /// </summary>
    public class RealNode : PListNode {
        private readonly double _value;

        public RealNode(double theValue) {
            _value = theValue;
        }

        public PListNodeType GetNodeType() {
            return PListNodeType.PLN_REAL;
        }

        public double DoubleValue() {
            return _value;
        }
    }
}
