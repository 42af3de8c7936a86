/*
 * Turns instructions and outputs into XML and back by reflection over public fields and readable,
 * writable, non-indexed properties. ToXml writes each member's value through Text. Instantiate
 * builds a fresh instance of the runtime type and reads each member back through Read and Parse.
 * Both directions match members by name, so a renamed member loses its stored value. DateTime
 * values use the round-trip XML form so their kind survives, and all other values use
 * TypeDescriptor's invariant conversion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace DO.Workflows
{
    /// <summary>
    /// The XML form shared by instructions and outputs: the root element, named after the type,
    /// carries ComponentID and JobID as attributes, and holds one child element per public member
    /// that is not null; a list's or dictionary's entries are Item elements, a dictionary's with a
    /// Key attribute, and an Item with no content is null.
    /// </summary>
    public abstract class XmlObjectBase<T> where T : XmlObjectBase<T>
    {
        public Guid ComponentID { get; set; }
        public Guid JobID { get; set; }

        /// <summary>
        /// The public fields and read/write properties by name and type; with a memberType, only
        /// those whose type it is assignable from.
        /// </summary>
        public Dictionary<string, Type> GetBindableMemberNames(Type memberType)
        {
            // With a null memberType every member passes, including ComponentID and JobID, since
            // both are public read/write properties.
            return Members().Where(m => memberType == null || memberType.IsAssignableFrom(TypeOf(m))).ToDictionary(m => m.Name, TypeOf);
        }

        /// <summary>
        /// A new instance of this object's own type, filled from its XML form.
        /// </summary>
        public T Instantiate(XElement xml)
        {
            // GetType() is used rather than T, so calling this on a concrete subclass yields that
            // subclass, which needs a public parameterless constructor.
            T obj = (T)Activator.CreateInstance(GetType());
            // A missing attribute casts to null and becomes Guid.Empty.
            obj.ComponentID = (Guid?)xml.Attribute("ComponentID") ?? Guid.Empty;
            obj.JobID = (Guid?)xml.Attribute("JobID") ?? Guid.Empty;
            foreach (MemberInfo member in Members())
            {
                XElement element = xml.Element(member.Name);
                // A member with no element keeps whatever value the constructor gave it, and
                // ComponentID and JobID are skipped because the attributes already set them.
                if (element == null || member.Name == "ComponentID" || member.Name == "JobID")
                    continue;
                object value = Read(element, TypeOf(member));
                if (member is FieldInfo field)
                    field.SetValue(obj, value);
                else
                    ((PropertyInfo)member).SetValue(obj, value, null);
            }
            return obj;
        }

        public XElement ToXml()
        {
            XElement root = new XElement(GetType().Name, new XAttribute("ComponentID", ComponentID), new XAttribute("JobID", JobID));
            foreach (MemberInfo member in Members().Where(m => m.Name != "ComponentID" && m.Name != "JobID"))
            {
                object value = member is FieldInfo field ? field.GetValue(this) : ((PropertyInfo)member).GetValue(this, null);
                // Dictionaries are tested before lists. A null member writes no element, so on
                // reading it keeps its default. A null dictionary value or list item is written as
                // an Item with no content.
                if (value is IDictionary dictionary)
                    root.Add(new XElement(member.Name, dictionary.Keys.Cast<object>().Select(key => new XElement("Item", new XAttribute("Key", Text(key)), Text(dictionary[key])))));
                else if (value is IList list)
                    root.Add(new XElement(member.Name, list.Cast<object>().Select(item => new XElement("Item", Text(item)))));
                else if (value != null)
                    root.Add(new XElement(member.Name, Text(value)));
            }
            return root;
        }

        private IEnumerable<MemberInfo> Members()
        {
            // Fields come before properties, and this order fixes the order of child elements in
            // ToXml.
            return GetType().GetFields().Cast<MemberInfo>()
                .Concat(GetType().GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0));
        }

        private static Type TypeOf(MemberInfo member)
        {
            return member is FieldInfo field ? field.FieldType : ((PropertyInfo)member).PropertyType;
        }

        private static string Text(object value)
        {
            if (value == null)
                return null;
            if (value is DateTime time)
                return XmlConvert.ToString(time, XmlDateTimeSerializationMode.RoundtripKind);
            return TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
        }

        private static object Read(XElement element, Type type)
        {
            if (typeof(IDictionary).IsAssignableFrom(type))
            {
                // Only generic dictionaries work here, because key and value types come from the
                // generic arguments: Dictionary<string,int> gives string keys parsed by Parse and
                // int values read by Read.
                IDictionary dictionary = (IDictionary)Activator.CreateInstance(type);
                Type[] types = type.GetGenericArguments();
                foreach (XElement item in element.Elements("Item"))
                    dictionary[Parse(item.Attribute("Key").Value, types[0])] = Read(item, types[1]);
                return dictionary;
            }
            if (typeof(IList).IsAssignableFrom(type))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (XElement item in element.Elements("Item"))
                    list.Add(Read(item, type.GetGenericArguments()[0]));
                return list;
            }
            // An Item written from null has no content and reads back as null.
            return element.IsEmpty ? null : Parse(element.Value, type);
        }

        private static object Parse(string text, Type type)
        {
            // Unwrapping Nullable lets DateTime? members take the same round-trip path as
            // DateTime.
            if ((Nullable.GetUnderlyingType(type) ?? type) == typeof(DateTime))
                return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }
    }

    /// <summary>
    /// Because the generic argument is InstructionBase, Instantiate is typed as returning
    /// InstructionBase, though the object it builds has the concrete runtime type.
    /// </summary>
    public abstract class InstructionBase : XmlObjectBase<InstructionBase>
    {
    }

    public abstract class ResultBase : XmlObjectBase<ResultBase>
    {
    }
}
