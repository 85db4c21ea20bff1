/*
 * Parses an XML certificate-request description into public fields that callers read after
 * construction: subject attributes keyed by OID, key-usage flags, extended key usages, certificate
 * policies, basic constraints, and the signature and key algorithm identifiers. All parsing
 * happens in the constructor, and the XML text is kept in xmlCSRData beside the parsed values.
 * Three holder classes pair a list with a critical marker, and BasicConstraints pairs a ca flag
 * with one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;

namespace GARDELIX.CryptoProviders.Common
{
    [ComVisible(false)]
    public class BasicKeyUsage
    {
        /// <summary>
        /// Filled from Flag elements whose text parses case-insensitively as a BasicKeyUsages name;
        /// other Flag texts are skipped.
        /// </summary>
        public List<BasicKeyUsages> usages = new List<BasicKeyUsages>();
        public bool critical = false;
    }

    [ComVisible(false)]
    public class ExtendedKeyUsage
    {
        public List<String> usages = new List<string>();
        public bool critical = false;
    }

    [ComVisible(false)]
    public class CertificatePolicies
    {
        public List<String> policies = new List<string>();
        public bool critical = false;
    }

    [ComVisible(false)]
    public class BasicConstraints
    {
        public bool critical = false;
        public bool ca = false;
    }

    [ComVisible(false)]
    public class CSRData
    {

        public Dictionary<String, String> distinguishedName = new Dictionary<String, String>();

        public String signatureAlgorithmId = null;
        public String keyParametersId = null;

        public BasicKeyUsage basicKeyUsage = new BasicKeyUsage();
        public ExtendedKeyUsage extendedKeyUsage = new ExtendedKeyUsage();
        public CertificatePolicies certificatePolicies = new CertificatePolicies();
        public BasicConstraints basicConstraints = new BasicConstraints();

        public string xmlCSRData;

        public string Organization
        {
            get
            {
                String v = null;
                distinguishedName.TryGetValue("2.5.4.10", out v);
                return v;

            }
        }

        /// <summary>
        /// Returns the value of the first text or CDATA child, so &lt;Key&gt;abc&lt;/Key&gt; gives
        /// "abc", while an element with no such child gives null.
        /// </summary>
        private String NodeText(XmlNode node)
        {
            foreach (XmlNode n in node.ChildNodes)
            {
                if (n.NodeType == XmlNodeType.Text || n.NodeType == XmlNodeType.CDATA)
                {
                    return n.Value;
                }
            }
            return null;
        }

        public CSRData(String xmlCSRData)
        {

            this.xmlCSRData = xmlCSRData;

            XmlDocument xmlDoc = new XmlDocument();
            // With a null resolver the document does not fetch external DTDs or entities while
            // loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(xmlCSRData);

            XmlNodeList l = xmlDoc.SelectNodes("//Subject/OID");
            foreach (XmlNode n in l)
            {
                // A Subject/OID element lacking Key or Value keeps "" for it. Dictionary.Add
                // throws on a key seen before, and on a null key from an empty Key element, so
                // each subject OID may appear once.
                string k = "";
                string v = "";
                foreach (XmlNode cn in n.ChildNodes)
                {
                    if ("Key".Equals(cn.Name))
                    {
                        k = NodeText(cn);
                    }
                    if ("Value".Equals(cn.Name))
                    {
                        v = NodeText(cn);
                    }
                }
                distinguishedName.Add(k, v);
            }

            XmlNode bku = xmlDoc.SelectSingleNode("//BasicKeyUsage");
            // SelectSingleNode gives null when the element is absent, and the attribute lookup
            // then throws, so the XML needs BasicKeyUsage with a critical attribute; the sections
            // below need theirs likewise. Only the exact text "true" sets critical.
            basicKeyUsage.critical = "true".Equals(bku.Attributes.GetNamedItem("critical").Value);
            l = xmlDoc.SelectNodes("//BasicKeyUsage/Flag");
            foreach (XmlNode n in l)
            {
                String v = NodeText(n);
                BasicKeyUsages u;
                if (Enum.TryParse(v, true, out u))
                {
                    basicKeyUsage.usages.Add(u);
                }
            }

            XmlNode eku = xmlDoc.SelectSingleNode("//ExtendedKeyUsage");
            extendedKeyUsage.critical = "true".Equals(eku.Attributes.GetNamedItem("critical").Value);
            // Only the Key child of each OID is read; any Value element is ignored.
            l = xmlDoc.SelectNodes("//ExtendedKeyUsage/OID/Key");
            foreach (XmlNode n in l)
            {
                extendedKeyUsage.usages.Add(NodeText(n));
            }

            XmlNode cpo = xmlDoc.SelectSingleNode("//CertificatePolicies");
            certificatePolicies.critical = "true".Equals(cpo.Attributes.GetNamedItem("critical").Value);
            l = xmlDoc.SelectNodes("//CertificatePolicies/OID/Key");
            foreach (XmlNode n in l)
            {
                certificatePolicies.policies.Add(NodeText(n));
            }

            XmlNode bco = xmlDoc.SelectSingleNode("//BasicConstraints");
            basicConstraints.critical = "true".Equals(bco.Attributes.GetNamedItem("critical").Value);
            // Both attributes must be present; ca is true only for the exact text "true".
            basicConstraints.ca = "true".Equals(bco.Attributes.GetNamedItem("ca").Value);

            // If SignAlgorithm/OID/Key is absent, n1 is null and NodeText throws on its
            // ChildNodes; the same holds for KeyAlgorithm below.
            XmlNode n1 = xmlDoc.SelectSingleNode("//SignAlgorithm/OID/Key");
            signatureAlgorithmId = NodeText(n1);

            XmlNode n2 = xmlDoc.SelectSingleNode("//KeyAlgorithm/OID/Key");
            keyParametersId = NodeText(n2);
        }
    }
}
