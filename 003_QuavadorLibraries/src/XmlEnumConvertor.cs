/*
 * Converts between enum values and the names given by XmlEnumAttribute. Members without the
 * attribute fall back to their member names. Parse keeps one EnumConverter per enum type in a
 * static cache, and each converter builds its name-to-value map on first use. ToString goes the
 * other way by reflecting on the value's field.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;

namespace Quavador.Libraries
{
    public class XmlEnumConvertor
    {
         /// <summary>
         /// Shared by all callers and keyed by enum type. Every access is made under a lock on this
         /// dictionary.
         /// </summary>
         private static Dictionary<Type, IEnumConverter> _enumConvertor = new Dictionary<Type, IEnumConverter>();
         public static T Parse<T>(string type, T defaultValue) where T : struct ,IConvertible
         {
             Type enumType = typeof(T);
             EnumConverter<T> converter;
             lock (_enumConvertor)
             {
                 if (!_enumConvertor.ContainsKey(enumType))
                 {
                     converter = new EnumConverter<T>();
                     _enumConvertor[enumType] = converter;
                 } else
                 {
                     converter = (EnumConverter<T>) _enumConvertor[enumType];
                 }

                 // Convert runs inside the lock, so the lazy map built in a converter is never
                 // filled by two threads at once.
                 return converter.Convert(type, defaultValue);
             }
         }

        public static string ToString(Enum e)
        {
            return ToString(e, string.Empty);
        }

        /// <summary>
         ///  Convert Enum to string, 
         /// </summary>
         /// <param name="e"></param>
         /// <param name="defaultValue"></param>
         /// <returns></returns>
        public static string ToString(Enum e, string defaultValue)
        {
            // The one-argument overload passes an empty string, which is used only for a null
            // enum.
            if (e == null)
                return defaultValue;
            FieldInfo fi = e.GetType().GetField(e.ToString("G"));
            // Combined flags and values without a member have no field of their own.
            if (fi == null || !fi.IsDefined(typeof(XmlEnumAttribute), false)) return e.ToString("G");
            XmlEnumAttribute attr = (XmlEnumAttribute)fi.GetCustomAttributes
                                                    (typeof(XmlEnumAttribute), false)[0];
            return attr.Name;
        }
    }

     class EnumConverter<T> : IEnumConverter where T : struct ,IConvertible
     {
         private Dictionary<string, T> _valuesByName;
         public T Convert(string type, T defaultValue)
         {

             // The map is built once per converter, and Parse caches one converter per type. Each
             // enum is therefore reflected over only once.
             if (_valuesByName == null)
             {
                 var enums = Enum.GetValues(typeof(T));
                 _valuesByName = new Dictionary<string, T>(enums.Length);
                 foreach (T item in enums)
                 {
                     var attributes = typeof(T).GetField(item.ToString()).GetCustomAttributes(typeof(XmlEnumAttribute), false);
                     if (attributes.Length == 0)
                     {
                         _valuesByName[item.ToString()] = item;
                     }
                     else
                     {
                         // Leading '0' and ' ' are trimmed from the names in the map and from the
                         // input alike. For example, XmlEnum("01") is stored as "1", so "001" and
                         // "1" both match. The lookup is case-sensitive. Two members whose trimmed
                         // names are equal leave only the later one in the map.
                         _valuesByName[((XmlEnumAttribute)attributes[0]).Name.TrimStart(new[] { '0', ' ' })] = item;
                     }
                 }
             }
             // A null string gives defaultValue, and so does a name that is not in the map.
             if (type == null)
             {
                 return defaultValue;
             }
             type = type.TrimStart(new[] { '0', ' ' });
             if (_valuesByName.ContainsKey(type))
             {
                 return _valuesByName[type];
             }

             return defaultValue;
         }
     }
}
