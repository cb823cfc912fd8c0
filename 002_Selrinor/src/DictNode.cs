/*
 * Turns XML property-list bytes into a tree of PListNode objects with a dict at the root, and
 * gives typed lookups into that tree. DictNodeWithXMLData loads the XML and unwraps an outer
 * <plist> element. It then hands the root to NodeWithElement, which recurses through arrays and
 * dicts. DictWithElement pairs each <key> with the element after it and stores the pair through
 * Put, which keeps the order in which keys were first seen. Any failure below sets error and
 * returns null, and each caller passes that null straight up, so one bad element fails the whole
 * parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Selrinor {
    /// <summary>
    /// A plist &lt;dict&gt;: keys in the order they were read, each with a node. The ...NodeForKey
    /// getters give null when the key is missing or its node is of another type.
    /// </summary>
    public class DictNode : PListNode {
        /// <summary>
        /// Holds each key once, in the order Put first saw it; _nodesByKey holds the values, so the
        /// two always cover the same keys.
        /// </summary>
        private readonly List<string> _orderedKeys = new List<string>();
        private readonly Dictionary<string, PListNode> _nodesByKey = new Dictionary<string, PListNode>();

        public static string GetErrorDomain() {
            return "DictNodeErrorDomain";
        }

        public PListNodeType GetNodeType() {
            return PListNodeType.PLN_DICT;
        }

        /// <summary>
        /// A repeated key keeps its first position but takes the later node: keys a, b, a give the
        /// order a, b, with the second a's value.
        /// </summary>
        private void Put(string theKey, PListNode theNode) {
            if (!_nodesByKey.ContainsKey(theKey)) {
                _orderedKeys.Add(theKey);
            }
            _nodesByKey[theKey] = theNode;
        }

        public bool ContainsKey(string theKey) {
            return _nodesByKey.ContainsKey(theKey);
        }

        /// <summary>
        /// ToArray builds a new array, so callers can't change the stored order through it.
        /// </summary>
        public string[] GetOrderedKeys() {
            return _orderedKeys.ToArray();
        }

        public PListNode GetNodeForKey(string theKey) {
            _nodesByKey.TryGetValue(theKey, out PListNode ret);
            return ret;
        }

        public DictNode DictNodeForKey(string theKey) {
            return GetNodeForKey(theKey) as DictNode;
        }

        public StringNode StringNodeForKey(string theKey) {
            return GetNodeForKey(theKey) as StringNode;
        }

        public IntegerNode IntegerNodeForKey(string theKey) {
            return GetNodeForKey(theKey) as IntegerNode;
        }

        public RealNode RealNodeForKey(string theKey) {
            return GetNodeForKey(theKey) as RealNode;
        }

        public BooleanNode BooleanNodeForKey(string theKey) {
            return GetNodeForKey(theKey) as BooleanNode;
        }

        /// <summary>
        /// Parses an XML property list whose root is a dict. The DOCTYPE is not fetched. A &lt;date&gt;
        /// or &lt;data&gt; value is kept as a StringNode holding its text.
        /// </summary>
        public static DictNode DictNodeWithXMLData(byte[] theData, ref FError error) {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try {
                XmlReaderSettings settings = new XmlReaderSettings {
                    DtdProcessing = DtdProcessing.Ignore,
                    XmlResolver = null
                };
                // The stream is built inside the try, so null data ends as error -1, like
                // malformed XML, rather than escaping as an exception.
                using (MemoryStream ms = new MemoryStream(theData))
                using (XmlReader reader = XmlReader.Create(ms, settings)) {
                    doc.Load(reader);
                }
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "invalid XML property list: " + e.Message);
                return null;
            }
            XmlElement root = doc.DocumentElement;
            // Both <plist><dict>…</dict></plist> and a bare <dict> root are accepted; inside
            // <plist> only the first child element is looked at.
            if (root != null && root.Name == "plist") {
                root = FirstChildElement(root);
            }
            if (root == null || root.Name != "dict") {
                error = new FError(GetErrorDomain(), -1, "property list root is not a dict");
                return null;
            }
            // The root is known to be a dict here, so the cast only passes along a DictNode, or
            // null when DictWithElement failed.
            return NodeWithElement(root, ref error) as DictNode;
        }

        private static XmlElement FirstChildElement(XmlElement theElement) {
            foreach (XmlNode child in theElement.ChildNodes) {
                if (child is XmlElement element) {
                    return element;
                }
            }
            return null;
        }

        /// <summary>
        /// Maps one element to its node by its name, recursing for arrays and dicts; text, comment
        /// and whitespace nodes between elements are skipped.
        /// </summary>
        private static PListNode NodeWithElement(XmlElement theElement, ref FError error) {
            try {
                switch (theElement.Name) {
                    case "dict":
                        return DictWithElement(theElement, ref error);
                    case "array":
                        List<PListNode> nodes = new List<PListNode>();
                        foreach (XmlNode child in theElement.ChildNodes) {
                            if (child is XmlElement element) {
                                PListNode node = NodeWithElement(element, ref error);
                                if (node == null) {
                                    return null;
                                }
                                nodes.Add(node);
                            }
                        }
                        return new ArrayNode(nodes);
                    case "string":
                    case "date":
                    case "data":
                        return new StringNode(theElement.InnerText);
                    case "integer":
                        // The text is trimmed and parsed with the invariant culture, so " 42 "
                        // gives 42 on any locale, while "4.2" or a value beyond long's range
                        // throws into the catch below.
                        return new IntegerNode(long.Parse(theElement.InnerText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture));
                    case "real":
                        return new RealNode(double.Parse(theElement.InnerText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture));
                    case "true":
                        return new BooleanNode(true);
                    case "false":
                        return new BooleanNode(false);
                    default:
                        error = new FError(GetErrorDomain(), -1, "unknown property list element <" + theElement.Name + ">");
                        return null;
                }
            } catch (Exception e) when (e is FormatException || e is OverflowException) {
                error = new FError(GetErrorDomain(), -1, "invalid <" + theElement.Name + "> value '" + theElement.InnerText + "': " + e.Message);
                return null;
            }
        }

        private static DictNode DictWithElement(XmlElement theElement, ref FError error) {
            DictNode ret = new DictNode();
            string key = null;
            // key holds the key that is waiting for its value: null means the next element must be
            // <key>, and non-null means the next element is that key's value.
            foreach (XmlNode child in theElement.ChildNodes) {
                XmlElement element = child as XmlElement;
                if (element == null) {
                    continue;
                }
                if (key == null) {
                    // Two <key> elements in a row pass this check for the first one, then send the
                    // second to NodeWithElement as a value, where <key> is an unknown element and
                    // fails.
                    if (element.Name != "key") {
                        error = new FError(GetErrorDomain(), -1, "expected <key> in dict but found <" + element.Name + ">");
                        return null;
                    }
                    key = element.InnerText;
                    continue;
                }
                PListNode node = NodeWithElement(element, ref error);
                if (node == null) {
                    return null;
                }
                // A key repeated in the XML replaces the earlier value in place, through Put.
                ret.Put(key, node);
                key = null;
            }
            // A trailing <key>b</key> with nothing after it leaves key as "b" here, so the whole
            // dict is refused.
            if (key != null) {
                error = new FError(GetErrorDomain(), -1, "dict key " + key + " has no value");
                return null;
            }
            return ret;
        }
    }
}
