/*
 * Reads a settings file written by XMLSerializer. Each Get gives the stored value, or the given
 * default when the value is not in the file.
 */
using System;
using System.IO;
using System.Windows;
using System.Xml;

namespace Sharp.TouchAndTray.General
{
    public class XMLDeSerializer
    {
        private readonly XmlElement root;

        private XMLDeSerializer(XmlElement root)
        {
            this.root = root;
        }

        /// <summary>
        /// The settings in path, or null when there is no such file or its root is not rootName.
        /// </summary>
        public static XMLDeSerializer Load(string path, string rootName)
        {
            if (File.Exists(path) == false)
            {
                return null;
            }
            XmlDocument document = new XmlDocument();
            document.Load(path);
            return document.DocumentElement.Name == rootName ? new XMLDeSerializer(document.DocumentElement) : null;
        }

        /// <summary>
        /// The group of values of that name, or null.
        /// </summary>
        public XmlElement GetFeature(string name)
        {
            return root[name];
        }

        public Rect GetValue(string name, Rect defaultValue, XmlElement feature)
        {
            XmlElement element = feature[name];
            return element == null ? defaultValue : Rect.Parse(element.InnerText);
        }

        public double GetDoubleValue(string name, double defaultValue, XmlElement feature)
        {
            XmlElement element = feature[name];
            return element == null ? defaultValue : XmlConvert.ToDouble(element.InnerText);
        }

        public bool GetBoolValue(string name, bool defaultValue, XmlElement feature)
        {
            XmlElement element = feature[name];
            return element == null ? defaultValue : XmlConvert.ToBoolean(element.InnerText);
        }

        /// <summary>
        /// An enum value stored directly under the root by its name.
        /// </summary>
        public T GetEnumTypeValue<T>(string name, T defaultValue) where T : struct, Enum
        {
            XmlElement element = root[name];
            return element == null ? defaultValue : Enum.Parse<T>(element.InnerText);
        }
    }
}
