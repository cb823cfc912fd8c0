/*
 * Holds one plist string value and reports the string node type; the value is kept exactly as the
 * constructor received it.
 */
namespace Selrinor {
    /// <summary>
    /// A plist &lt;string&gt;.
    /// </summary>
    public class StringNode : PListNode {
        private readonly string _value;

        public StringNode(string theValue) {
            _value = theValue;
        }

        public PListNodeType GetNodeType() {
            return PListNodeType.PLN_STRING;
        }

        public string StringValue() {
            return _value;
        }
    }
}
