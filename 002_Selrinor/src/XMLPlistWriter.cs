/*
 * Serialises a tree of plist nodes into an indented XML plist and writes it to the given memory
 * stream. WritePlist creates the plist root and writes the top-level dict. WritePlistNode then
 * dispatches on each node's type to a writer that appends an element to the shared XmlDocument.
 * Arrays and dicts recurse with four more spaces of indent, and all indentation and newlines are
 * added as explicit text nodes.
 */
using System.Globalization;
using System.IO;
using System.Xml;
namespace Selrinor
{
	public class XMLPlistWriter
	{
		private const string TAB = "    ";
		private MemoryStream ms;
		private XmlDocument doc;
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		
		
		public XMLPlistWriter(MemoryStream theMS) {
			ms = theMS;
			doc = new XmlDocument();
		}
		public string GetErrorDomain() {
			return "XMLPlistWriterErrorDomain";
		}
		/// <summary>
		/// Call this once per instance, because a second call would add a second root element,
		/// which XmlDocument rejects. For a dict holding a=1, the output is &lt;plist&gt;, newline,
		/// &lt;dict&gt;, newline, four spaces, &lt;key&gt;a&lt;/key&gt;, newline, four spaces,
		/// &lt;integer&gt;1&lt;/integer&gt;, newline, &lt;/dict&gt;, newline, &lt;/plist&gt;.
		/// </summary>
		public bool WritePlist(DictNode thePlist, ref FError error) {
			XmlElement doc2 = doc.CreateElement("plist");
			doc.AppendChild(doc2);
			AddText(doc2, "\n");
			if (!WriteDict(thePlist, doc2, "", ref error)) {
				return false;
			}
			return XmlStreams.StreamOut(doc, ms, ref error);
		}
		private bool WritePlistNode(PListNode pln, XmlElement elem, string indent, ref FError error) {
			PListNodeType nodeType = pln.GetNodeType();
			switch (nodeType) {
				case PListNodeType.PLN_ARRAY:
					if (!WriteArray((ArrayNode)pln, elem, indent, ref error)) {
						return false;
					}
					break;
				case PListNodeType.PLN_BOOLEAN:
					WriteBoolean((BooleanNode)pln, elem, indent);
					break;
				case PListNodeType.PLN_DICT:
					if (!WriteDict((DictNode)pln, elem, indent, ref error)) {
						return false;
					}
					break;
				case PListNodeType.PLN_INTEGER:
					WriteLong((IntegerNode)pln, elem, indent);
					break;
				case PListNodeType.PLN_REAL:
					WriteReal((RealNode)pln, elem, indent);
					break;
				case PListNodeType.PLN_STRING:
					WriteString((StringNode)pln, elem, indent);
					break;
				default:
					// An unknown node type sets error and returns false, so the caller
					// stops writing.
					error = new FError(GetErrorDomain(), -1, "unknown PListNodeType " + nodeType);
					return false;
			}
			return true;
		}
		private void AddText(XmlElement elem, string text) {
			elem.AppendChild(doc.CreateTextNode(text));
		}
		private void AddNewline(XmlElement elem) {
			AddText(elem, "\n");
		}
		/// <summary>
		/// Children are written inside the new element one level deeper. The closing indent goes
		/// inside before the end tag, the opening indent goes into the parent, and the element is
		/// attached only after every child succeeds.
		/// </summary>
		private bool WriteArray(ArrayNode arrayNode, XmlElement elem, string indent, ref FError error) {
			XmlElement b = doc.CreateElement("array");
			AddText(b, "\n");
			for (int i = 0; i < arrayNode.Size; ++i) {
				if (!WritePlistNode(arrayNode.GetPListNodeAtIndex(i), b, indent + "    ", ref error)) {
					return false;
				}
			}
			AddText(b, indent);
			AddText(elem, indent);
			elem.AppendChild(b);
			AddNewline(elem);
			return true;
		}
		private void WriteBoolean(BooleanNode pln, XmlElement elem, string indent) {
			AddText(elem, indent);
			if (pln.BoolValue()) {
				elem.AppendChild(doc.CreateElement("true"));
			} else {
				elem.AppendChild(doc.CreateElement("false"));
			}
			AddNewline(elem);
		}
		/// <summary>
		/// Keys are written in the order GetOrderedKeys returns. A string entry whose value is null
		/// is dropped together with its key, so no key appears without a value.
		/// </summary>
		private bool WriteDict(DictNode dictNode, XmlElement elem, string indent, ref FError error) {
			XmlElement xmlElem = doc.CreateElement("dict");
			AddNewline(xmlElem);
			string[] orderedKeys = dictNode.GetOrderedKeys();
			foreach (string key in orderedKeys) {
				PListNode pListNode = dictNode.GetNodeForKey(key);
				if (pListNode.GetNodeType() == PListNodeType.PLN_STRING && ((StringNode)pListNode).StringValue() == null) {
					log.Debug("skipping key " + key + " because value is null");
				} else {
					AddText(xmlElem, indent + "    ");
					XmlElement keyElem = doc.CreateElement("key");
					keyElem.AppendChild(doc.CreateTextNode(key));
					xmlElem.AppendChild(keyElem);
					AddText(xmlElem, "\n");
					// A failing child stops the loop at once and leaves this dict unattached to
					// its parent.
					if (!WritePlistNode(pListNode, xmlElem, indent + "    ", ref error)) {
						return false;
					}
				}
			}
			AddText(xmlElem, indent);
			AddText(elem, indent);
			elem.AppendChild(xmlElem);
			AddNewline(elem);
			return true;
		}
		private void WriteLong(IntegerNode integerNode, XmlElement elem, string indent) {
			XmlElement xmlElem = doc.CreateElement("integer");
			xmlElem.AppendChild(doc.CreateTextNode(integerNode.LongValue().ToString()));
			AddText(elem, indent);
			elem.AppendChild(xmlElem);
			AddNewline(elem);
		}
		private void WriteReal(RealNode realNode, XmlElement elem, string indent) {
			XmlElement xmlElem = doc.CreateElement("real");
			// ToString uses the invariant culture, so the decimal separator is the same on every
			// machine.
			xmlElem.AppendChild(doc.CreateTextNode(realNode.DoubleValue().ToString(CultureInfo.InvariantCulture)));
			AddText(elem, indent);
			elem.AppendChild(xmlElem);
			AddNewline(elem);
		}
		/// <summary>
		/// A null string writes nothing at all. This also covers null strings inside arrays, where
		/// the check in WriteDict does not apply.
		/// </summary>
		private void WriteString(StringNode stringNode, XmlElement elem, string indent) {
			if (stringNode.StringValue() != null) {
				XmlElement xmlElem = doc.CreateElement("string");
				xmlElem.AppendChild(doc.CreateTextNode(stringNode.StringValue()));
				AddText(elem, indent);
				elem.AppendChild(xmlElem);
				AddNewline(elem);
			}
		}
	}
}
