// Stand-in for the maker's SesuUtilities library: a Dictionary that XmlSerializer writes and
// reads, as the data file needs.
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SesuUtilities
{
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        private static readonly XmlSerializer KeySerializer = new XmlSerializer(typeof(TKey));
        private static readonly XmlSerializer ValueSerializer = new XmlSerializer(typeof(TValue));

        public XmlSchema GetSchema() => null;

        /// <summary>
        /// One item element per entry, holding the key's element and then the value's.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                writer.WriteStartElement("item");
                KeySerializer.Serialize(writer, pair.Key);
                ValueSerializer.Serialize(writer, pair.Value);
                writer.WriteEndElement();
            }
        }

        public void ReadXml(XmlReader reader)
        {
            bool empty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (empty)
            {
                return;
            }
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                reader.ReadStartElement("item");
                TKey key = (TKey)KeySerializer.Deserialize(reader);
                this[key] = (TValue)ValueSerializer.Deserialize(reader);
                reader.ReadEndElement();
            }
            reader.ReadEndElement();
        }
    }
}
