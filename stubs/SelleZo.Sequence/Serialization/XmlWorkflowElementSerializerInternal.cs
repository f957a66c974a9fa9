// Stand-in for the platform's XML element serializer: an element is written with its type, its own
// values and each child collection, and read back into a detached element.
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using SelleZo.Sequence.Internal;

namespace SelleZo.Sequence.Serialization
{
    public class XmlWorkflowElementSerializerOptions
    {
        public bool ExcludePersistedObjects { get; set; }
        public bool SkipNotLoadedItems { get; set; }
    }

    public class XmlWorkflowElementSerializerInternal
    {
        public XmlWorkflowElementSerializerOptions Options { get; } = new XmlWorkflowElementSerializerOptions();

        public void Serialize(XmlWriter writer, WorkflowElement element)
        {
            var type = element.GetType();
            writer.WriteStartElement("element");
            writer.WriteAttributeString("type", type.FullName + ", " + type.Assembly.GetName().Name);
            foreach (var property in WorkflowElement.ValueProperties(type))
            {
                var value = property.GetValue(element);
                if (value != null)
                {
                    writer.WriteAttributeString(property.Name, Convert.ToString(value, CultureInfo.InvariantCulture));
                }
            }
            foreach (var property in WorkflowElement.CollectionProperties(type))
            {
                writer.WriteStartElement("collection");
                writer.WriteAttributeString("name", property.Name);
                SerializeCollection(writer, property.PropertyType, property.GetValue(element));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        protected virtual void SerializeCollection(XmlWriter writer, Type type, object value)
        {
            foreach (WorkflowElement item in (System.Collections.IEnumerable)value)
            {
                Serialize(writer, item);
            }
        }

        /// <summary>
        /// The stand-in's collections compare their items by reference: none has a comparer of its own.
        /// </summary>
        protected bool TryGetEqualityComparer(object value, out string comparerType)
        {
            comparerType = null;
            return false;
        }

        public WorkflowElement Deserialize(XmlReader reader) => FromXml((XElement)XNode.ReadFrom(reader));

        static WorkflowElement FromXml(XElement xml)
        {
            var type = Type.GetType((string)xml.Attribute("type"), true);
            var element = (WorkflowElement)Activator.CreateInstance(type);
            foreach (var property in WorkflowElement.ValueProperties(type))
            {
                var text = (string)xml.Attribute(property.Name);
                if (text == null) continue;
                var target = property.PropertyType;
                property.SetValue(element,
                    target == typeof(Guid) ? new Guid(text) :
                    target == typeof(TimeSpan) ? TimeSpan.Parse(text, CultureInfo.InvariantCulture) :
                    target.IsEnum ? Enum.Parse(target, text) :
                    Convert.ChangeType(text, target, CultureInfo.InvariantCulture));
            }
            foreach (var collection in xml.Elements("collection"))
            {
                var items = (System.Collections.IList)type.GetProperty((string)collection.Attribute("name")).GetValue(element);
                foreach (var item in collection.Elements("element"))
                {
                    items.Add(FromXml(item));
                }
            }
            element.FixUpParentChildRelationship();
            return element;
        }
    }
}
