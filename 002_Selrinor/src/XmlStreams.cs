using System;
using System.IO;
using System.Text;
using System.Xml;

namespace Selrinor {
    public static class XmlStreams {
        public static string GetErrorDomain() {
            return "XmlStreamsErrorDomain";
        }

        /// <summary>
        /// Writes the document as UTF-8 (no byte order mark) with an XML declaration at theStream's
        /// position, as the document is: whitespace comes only from its own text nodes.
        /// </summary>
        public static bool StreamOut(XmlDocument theDocument, MemoryStream theStream, ref FError error) {
            try {
                XmlWriterSettings settings = new XmlWriterSettings {
                    Encoding = new UTF8Encoding(false),
                    Indent = false,
                    CloseOutput = false
                };
                using (XmlWriter writer = XmlWriter.Create(theStream, settings)) {
                    theDocument.Save(writer);
                }
                return true;
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "failed to write XML: " + e.Message);
                return false;
            }
        }
    }
}
