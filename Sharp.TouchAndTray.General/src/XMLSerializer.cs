/*
 * Writes settings as an XML file: a root element holding named values and named groups of values
 * (features), each value an element with its text. XMLDeSerializer reads the same layout back.
 * Numbers and booleans are written in XML's culture-independent form.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Xml;

namespace Sharp.TouchAndTray.General
{
    public class XMLSerializer
    {
        private readonly XmlDocument document = new XmlDocument();

        public XMLSerializer(string rootName)
        {
            document.AppendChild(document.CreateElement(rootName));
        }

        /// <summary>
        /// Adds a group of values under the root and returns it for SetValue.
        /// </summary>
        public XmlElement SetFeature(string name)
        {
            return (XmlElement)document.DocumentElement.AppendChild(document.CreateElement(name));
        }

        public void SetValue(string name, Rect value, XmlElement feature)
        {
            Add(name, value.ToString(CultureInfo.InvariantCulture), feature);
        }

        public void SetValue(string name, double value, XmlElement feature)
        {
            Add(name, XmlConvert.ToString(value), feature);
        }

        public void SetValue(string name, bool value, XmlElement feature)
        {
            Add(name, XmlConvert.ToString(value), feature);
        }

        /// <summary>
        /// Adds an enum value, by its name, directly under the root.
        /// </summary>
        public void SetValue(string name, Enum value)
        {
            Add(name, value.ToString(), document.DocumentElement);
        }

        public void Save(string path)
        {
            document.Save(path);
        }

        private void Add(string name, string text, XmlElement parent)
        {
            parent.AppendChild(document.CreateElement(name)).InnerText = text;
        }
    }
}
