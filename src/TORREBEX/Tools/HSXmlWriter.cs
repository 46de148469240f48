/*
 * Builds an XML document one element at a time, and each added element becomes the current one.
 * AddXmlRootNode has to come first. AddSubXmlNode nests under the current element, AddSibXmlNode
 * appends under the current element's parent, and attributes go on the current element. For
 * example, root, then sub a, then sib b yields a root holding a and b, with b current.
 */
using System.Xml;

namespace TORREBEX.Tools
{
    /// <summary>
    /// 逐节点写XML：新加的节点成为当前节点
    /// </summary>
    public class HSXmlWriter
    {
        private readonly XmlDocument _doc = new XmlDocument();
        private XmlElement _current;

        public void AddXmlRootNode(string name)
        {
            _current = (XmlElement)_doc.AppendChild(_doc.CreateElement(name));
        }

        public void AddSubXmlNode(string name)
        {
            _current = (XmlElement)_current.AppendChild(_doc.CreateElement(name));
        }

        public void AddSibXmlNode(string name)
        {
            _current = (XmlElement)_current.ParentNode.AppendChild(_doc.CreateElement(name));
        }

        public void AddXmlAtrribute(string name, string value)
        {
            _current.SetAttribute(name, value);
        }

        public void Save(string filename)
        {
            _doc.Save(filename);
        }
    }
}
