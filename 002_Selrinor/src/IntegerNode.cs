namespace Selrinor {
    /// <summary>
    /// A plist &lt;integer&gt;.
    /// </summary>
    public class IntegerNode : PListNode {
        private readonly long _value;

        public IntegerNode(long theValue) {
            _value = theValue;
        }

        public PListNodeType GetNodeType() {
            return PListNodeType.PLN_INTEGER;
        }

        public long LongValue() {
            return _value;
        }

        /// <summary>
        /// The value cast to int; a value outside int's range wraps.
        /// </summary>
        public int IntValue() {
            return (int)_value;
        }
    }
}
