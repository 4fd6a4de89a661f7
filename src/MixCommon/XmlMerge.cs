using System.Xml;

namespace MixCommon
{
    /// <summary>
    /// Merges a document of defaults into a document, element by element.
    /// </summary>
    public static class XmlMerge
    {
        /// <summary>
        /// Elements are matched by name and by their "n" attribute. An element missing from doc
        /// is copied in whole; a matched element with children is merged level by level; a
        /// matched element without children takes the default's text only when overwrite is true.
        /// </summary>
        public static XmlDocument Merge(XmlDocument doc, XmlDocument defaults, bool overwrite)
        {
            if (doc.DocumentElement == null)
            {
                doc.AppendChild(doc.ImportNode(defaults.DocumentElement, true));
                return doc;
            }

            Merge(doc.DocumentElement, defaults.DocumentElement, overwrite);
            return doc;
        }

        private static void Merge(XmlElement target, XmlElement source, bool overwrite)
        {
            foreach (XmlNode node in source.ChildNodes)
            {
                XmlElement def = node as XmlElement;
                if (def == null)
                    continue;

                XmlElement match = Find(target, def);
                if (match == null)
                    target.AppendChild(target.OwnerDocument.ImportNode(def, true));
                else if (def.SelectSingleNode("*") != null)
                    Merge(match, def, overwrite);
                else if (overwrite)
                    match.InnerText = def.InnerText;
            }
        }

        private static XmlElement Find(XmlElement parent, XmlElement def)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element != null && element.Name == def.Name
                    && element.GetAttribute("n") == def.GetAttribute("n"))
                    return element;
            }
            return null;
        }
    }
}
