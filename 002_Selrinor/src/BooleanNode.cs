/*
 * Immutable plist node that carries a single boolean value and identifies itself as PLN_BOOLEAN
 * through GetNodeType.
 */
namespace Selrinor {
    /// <summary>
    /// A plist &lt;true/&gt; or &lt;false/&gt;.
    /// </summary>
    public class BooleanNode : PListNode {
        private readonly bool _value;

        public BooleanNode(bool theValue) {
            _value = theValue;
        }

        public PListNodeType GetNodeType() {
            return PListNodeType.PLN_BOOLEAN;
        }

        public bool BoolValue() {
            return _value;
        }
    }
}
