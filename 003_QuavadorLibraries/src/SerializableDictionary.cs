/*
 * Reads and writes a dictionary as XML by implementing IXmlSerializable on a Dictionary subclass.
 * The dictionary is a root element holding one item element per entry, with the key and the value
 * each wrapped in their own element. Keys and values are written by XmlSerializer instances for
 * TKey and TValue, and ReadXml expects exactly the layout that WriteXml produces.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Quavador.Libraries
{
    /// <summary>
    /// Serializable dictionary class
    /// </summary>
    /// <typeparam name="TKey">C# Type</typeparam>
    /// <typeparam name="TValue">C# Type</typeparam>
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        #region IXmlSerializable Members

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            // The empty flag must be read before Read() moves past the start tag, because an empty
            // <dictionary/> has no end element for the final ReadEndElement to consume.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();
            if (wasEmpty)
                return;

            // Each pass consumes one whole item and stops at the dictionary's own end tag. Add
            // throws ArgumentException on a duplicate key, and that ends the read.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");

                reader.ReadStartElement("key");
                TKey key = (TKey) keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("value");
                TValue value = (TValue) valueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                this.Add(key, value);

                reader.ReadEndElement();
                // MoveToContent skips whitespace between items, so the EndElement check in the
                // loop sees the next real node.
                reader.MoveToContent();
            }
            // Consumes the closing dictionary tag, leaving the reader on the node after it.
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey),string.Empty);
            var valueSerializer = new XmlSerializer(typeof(TValue), string.Empty);
            // The empty prefix-to-namespace mapping stops the key and value serializers from
            // adding xmlns declarations to every entry.
            var namespaces = new XmlSerializerNamespaces();
            
            namespaces.Add(string.Empty, string.Empty);

            foreach (TKey key in this.Keys)
            {
                writer.WriteStartElement("item", string.Empty);
                writer.WriteStartElement("key", string.Empty);
                // The key serializer writes its own root element inside key, so a string key "a"
                // becomes <key><string>a</string></key>.
                keySerializer.Serialize(writer, key , namespaces);
                writer.WriteEndElement();

                writer.WriteStartElement("value", string.Empty);
                TValue value = this[key];
                valueSerializer.Serialize(writer, value, namespaces);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }

        #endregion
    }
}
