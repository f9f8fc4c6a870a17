// Stand-in for the MSXML2 XML DOM, built on System.Xml: only the members the flasher calls.
using System.Xml;

namespace MSXML2
{
    public interface IXMLDOMNode
    {
        string xml { get; }
        IXMLDOMNode appendChild(IXMLDOMNode newChild);
    }

    public interface IXMLDOMDocument : IXMLDOMNode
    {
        bool resolveExternals { get; set; }
        object documentElement { get; }
        IXMLDOMNode firstChild { get; }
        bool loadXML(string text);
        bool load(object path);
        void save(object path);
    }

    /// <summary>
    /// One node type for all three DOM interfaces the flasher casts between.
    /// </summary>
    public class XMLDOMNode : IXMLDOMNode, CarExchangeStorageLib.IXMLDOMNode, ServiceAPILib.IXMLDOMNode
    {
        internal readonly XmlNode node;

        public XMLDOMNode(XmlNode node)
        {
            this.node = node;
        }

        public string xml => node.OuterXml;

        internal static XMLDOMNode Wrap(XmlNode node) => node == null ? null : new XMLDOMNode(node);

        /// <summary>
        /// A node of another document is imported first.
        /// </summary>
        public IXMLDOMNode appendChild(IXMLDOMNode newChild)
        {
            XmlNode child = ((XMLDOMNode)newChild).node;
            XmlDocument owner = node as XmlDocument ?? node.OwnerDocument;
            if (child.OwnerDocument != owner)
                child = owner.ImportNode(child, true);
            return Wrap(node.AppendChild(child));
        }
    }

    public class DOMDocumentClass : XMLDOMNode, IXMLDOMDocument
    {
        private XmlDocument document => (XmlDocument)node;

        public DOMDocumentClass() : base(new XmlDocument { XmlResolver = null })
        {
        }

        /// <summary>
        /// External entities are never resolved here, whatever is set.
        /// </summary>
        public bool resolveExternals { get; set; }

        public object documentElement => Wrap(document.DocumentElement);

        public IXMLDOMNode firstChild => Wrap(document.FirstChild);

        /// <summary>
        /// Bad XML leaves the document empty and gives false.
        /// </summary>
        public bool loadXML(string text)
        {
            return Load(() => document.LoadXml(text));
        }

        public bool load(object path)
        {
            return Load(() => document.Load((string)path));
        }

        private bool Load(System.Action load)
        {
            try
            {
                load();
                return true;
            }
            catch (XmlException)
            {
                document.RemoveAll();
                return false;
            }
        }

        public void save(object path)
        {
            document.Save((string)path);
        }
    }
}
