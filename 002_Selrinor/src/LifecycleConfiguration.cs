/*
 * Models a bucket lifecycle configuration as a list of rules, each with an ID, key prefix, status
 * and storage-class transitions. Init parses XML bytes into LifecycleRule and LifecycleTransition
 * objects and appends them to the shared rule list. The list can then be searched by prefix,
 * edited with AddRule and RemoveRule, and turned back into XML by ToXML, which asks each rule and
 * then each transition for its own fragment. NewLifecycleConfiguration wraps construction and Init
 * in one call and returns null with error set when the bytes are not well-formed XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Selrinor
{
    public class LifecycleConfiguration
    {
        /// <summary>
        /// Rules are kept in document order, then in the order AddRule appends them, and ToXML and
        /// GetRuleWithPrefix both walk this order.
        /// </summary>
        private List<LifecycleRule> _rules = new List<LifecycleRule>();

        public static LifecycleConfiguration NewLifecycleConfiguration(byte[] theData, ref FError error)
        {
            return new LifecycleConfiguration().Init(theData, ref error);
        }

        public LifecycleConfiguration()
        {
        }

        /// <summary>
        /// Appends to the existing rules instead of replacing them, so a second Init on the same
        /// instance adds its rules after the first set. Returns this on success so it can be
        /// chained from the constructor.
        /// </summary>
        public LifecycleConfiguration Init(byte[] data, ref FError error)
        {
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    xmlDoc.Load(ms);
                }
            }
            catch (Exception ex)
            {
                // Only loading the XML is guarded here. On failure error carries the parser
                // message and no rules are added.
                error = new FError(S3Service.GetErrorDomain(), -1, "error parsing LifecycleConfiguration XML: " + ex.Message);
                return null;
            }

            foreach (XmlNode ruleNode in xmlDoc.SelectNodes(S3XPath.Descendant("LifecycleConfiguration/Rule")))
            {
                List<LifecycleTransition> transitions = new List<LifecycleTransition>();

                string rulePrefix, ruleStatus;

                // Only child elements named Transition become transitions, kept in document order.
                // ID, Prefix and Status are read by name below, so their position among the
                // children does not matter.
                for (int i = 0; i < ruleNode.ChildNodes.Count; i++)
                {
                    XmlNode xmlNode = ruleNode.ChildNodes[i];

                    if (xmlNode.Name.Equals("Transition"))
                    {
                        string days = xmlNode["Days"].InnerText;
                        // Days is parsed as a decimal integer, so <Days>30</Days> gives a
                        // transition after 30 days to the named storage class.
                        LifecycleTransition transition = new LifecycleTransition(xmlNode["StorageClass"].InnerText, Int32.Parse(days));
                        transitions.Add(transition);
                    }
                }

                string ruleID = ruleNode["ID"].InnerText;
                rulePrefix = ruleNode["Prefix"].InnerText;
                ruleStatus = ruleNode["Status"].InnerText;

                LifecycleRule rule = new LifecycleRule(ruleID, rulePrefix, ruleStatus, transitions);
                _rules.Add(rule);
            }

            return this;
        }

        /// <summary>
        /// Matches the prefix exactly and case-sensitively. When several rules share a prefix the
        /// earliest in the list wins, and null means no rule matched.
        /// </summary>
        public LifecycleRule GetRuleWithPrefix(string thePrefix)
        {
            foreach (LifecycleRule rule in _rules)
            {
                if (rule.Prefix.Equals(thePrefix))
                {
                    return rule;
                }
            }

            return null;
        }

        public int RuleCount
        {
            get { return _rules.Count; }
        }

        public List<LifecycleRule> AllRules
        {
            // Returns a new list on each call, so adding to or removing from it leaves the
            // configuration unchanged. The rule objects themselves are shared.
            get { return new List<LifecycleRule>(_rules); }
        }

        public void AddRule(LifecycleRule theRule)
        {
            _rules.Add(theRule);
        }

        /// <summary>
        /// List.Remove drops only the first matching entry. LifecycleRule declares no Equals, so an
        /// entry matches only if it is the same object.
        /// </summary>
        public void RemoveRule(LifecycleRule theRule)
        {
            _rules.Remove(theRule);
        }

        /// <summary>
        /// Produces a bare LifecycleConfiguration element with no XML declaration, and field values
        /// are appended as they are.
        /// </summary>
        public string ToXML()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<LifecycleConfiguration>");

            foreach (LifecycleRule rule in _rules)
            {
                sb.Append(rule.ToXML());
            }

            sb.Append("</LifecycleConfiguration>");

            return sb.ToString();
        }
    }

    /// <summary>
    /// Once built, a rule exposes its values read-only. It keeps the caller's transition list
    /// itself, so later changes to that list show up here and in ToXML.
    /// </summary>
    public class LifecycleRule
    {
        private string ruleId;
        private string prefix;
        private string status;
        private List<LifecycleTransition> transitions;

        public LifecycleRule(string theRuleId, string thePrefix, string theStatus, List<LifecycleTransition> theTransitions)
        {
            ruleId = theRuleId;
            prefix = thePrefix;
            status = theStatus;
            transitions = theTransitions;
        }

        public string RuleId
        {
            get { return ruleId; }
        }

        public string Prefix
        {
            get { return prefix; }
        }

        public string Status
        {
            get { return status; }
        }

        public List<LifecycleTransition> Transitions
        {
            get { return transitions; }
        }

        /// <summary>
        /// Writes ID, Prefix and Status, then the transitions, e.g.
        /// &lt;Rule&gt;&lt;ID&gt;r1&lt;/ID&gt;&lt;Prefix&gt;logs/&lt;/Prefix&gt;&lt;Status&gt;Enabled&lt;/Status&gt;&lt;Transition&gt;...&lt;/Transition&gt;&lt;/Rule&gt;.
        /// </summary>
        public string ToXML()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<Rule>");

            sb.Append("<ID>");
            sb.Append(ruleId);
            sb.Append("</ID>");

            sb.Append("<Prefix>");
            sb.Append(prefix);
            sb.Append("</Prefix>");

            sb.Append("<Status>");
            sb.Append(status);
            sb.Append("</Status>");

            foreach (LifecycleTransition transition in transitions)
            {
                sb.Append(transition.ToXML());
            }

            sb.Append("</Rule>");

            return sb.ToString();
        }

    }

    public class LifecycleTransition
    {
        private string storageClass;
        private int days;

        public LifecycleTransition(string theStorageClass, int theDays)
        {
            storageClass = theStorageClass;
            days = theDays;
        }

        public string StorageClass
        {
            get { return storageClass; }
        }

        public int Days
        {
            get { return days; }
        }

        public string ToXML()
        {
            // Days comes before StorageClass, so 30 and ARCHIVE give
            // <Transition><Days>30</Days><StorageClass>ARCHIVE</StorageClass></Transition>.
            return "<Transition><Days>" + days
                + "</Days><StorageClass>" + storageClass
                + "</StorageClass></Transition>";
        }
    }
}
