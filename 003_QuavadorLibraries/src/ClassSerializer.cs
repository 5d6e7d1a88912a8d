using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Quavador.Libraries
{
    /// <summary>
    /// Static helpers that serialize objects to XML and deserialize them back,
    /// reusing cached XmlSerializer instances.
    /// </summary>
    public static class ClassSerializer
    {
        /// <summary>
        /// Cache for XML Serializers. XML serializers take forever to create
        /// so it's useful to cache and reuse them where possible rather than
        /// continously recreating them.
        /// </summary>
        private static Dictionary<string, XmlSerializer> _xmlClasses = new Dictionary<string, XmlSerializer>();


        /// <summary>
        /// Passes no settings, so the overload below builds its defaults: UTF-8, no XML
        /// declaration, no indentation and no newlines.
        /// </summary>
        public static void SerializeToFile<T>(T instance, string filePath,params Type[] extraTypes) where T: new()
        {
            SerializeToFile(instance, filePath, null, null, extraTypes);
        }
        
        public static void SerializeToFile<T>(T instance, string filePath, Encoding encoding, params Type[] extraTypes) where T : new()
        {
            SerializeToFile(instance, filePath, null, encoding, extraTypes);
        }
  
        /// <summary>
        /// FileMode.Create truncates an existing file before serializing starts, so an exception
        /// part way through leaves a partial or empty file.
        /// </summary>
        public static void SerializeToFile<T>(T instance, string filePath, XmlWriterSettings settings, Encoding encoding, params Type[] extraTypes) where T : new()
        {
            using (var stream = new FileStream(filePath, FileMode.Create))
            {
                // When the caller supplies settings they are used as given, and the encoding
                // argument is ignored.
                if (settings == null)
                {
                    settings = new System.Xml.XmlWriterSettings
                                                             {
                                                                 CheckCharacters = false,
                                                                 Encoding = encoding ?? Encoding.UTF8,
                                                                 Indent = false,
                                                                 NewLineChars = string.Empty,
                                                                 NewLineHandling = NewLineHandling.None,
                                                                 NewLineOnAttributes = false,
                                                                 OmitXmlDeclaration = true,
                                                             };
                }

                using (var writer = XmlWriter.Create(stream, settings))
                {
                    // With a caller's writer, Serialize returns an empty string. The output goes
                    // to the file through this writer, and the return value is not needed.
                    Serialize<T>(instance, writer, extraTypes);
                }
            }
        }
  
        /// <summary>
        /// Serializes an object instance and returns an XML string. No namespace is emitted.
        /// You can pass in an optional instance of already configured XmlWriter. 
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="writer"></param>        
        /// <param name="extraTypes"></param>
        /// <returns></returns>
        public static string Serialize<T>(T instance, XmlWriter writer = null, params Type[] extraTypes) where T : new()
        {
            // The empty newline string only takes effect when Serialize has to create its own
            // writer.
            return Serialize(instance, writer, string.Empty, extraTypes);
        }
     
        /// <summary>
        /// Serializes an object instance and returns an XML string. No namespace is emitted.
        /// You can pass in an optional instance of already configured XmlWriter. If not
        /// passed a simple one is create automatically.
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="writer"></param> 
        /// <param name="newLinechars"></param>
        /// <param name="extraTypes"></param>
        /// <returns></returns>
        public static string Serialize<T>(T instance, XmlWriter writer, string newLinechars,params Type[] extraTypes) where T : new()
        {
            // GetSerializer yields null when XmlSerializer cannot be built for T. The Serialize
            // call below then throws NullReferenceException.
            XmlSerializer serializer = GetSerializer<T>(extraTypes);

            var sb = new StringBuilder();

            // Only a writer created here writes into sb. When the caller passes a writer, the
            // method returns an empty string.
            if (writer == null)
            {
                var xwSettings = new XmlWriterSettings();
                xwSettings.Indent = false;
                xwSettings.OmitXmlDeclaration = true;
                xwSettings.NewLineChars = newLinechars;


                writer = XmlWriter.Create(sb, xwSettings);
            }
            

            // Mapping the empty prefix to the empty namespace suppresses the default xmlns:xsi and
            // xmlns:xsd declarations on the root element.
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");

            serializer.Serialize(writer, instance, ns);

            return sb.ToString();
        }
        /// <summary>
        /// Deserializes an object from an XML string
        /// </summary>
        /// <param name="xmlString">Xml as string to deserialize from</param>
        /// <param name="extraTypes"></param>
        public static T DeSerialize<T>(string xmlString,params Type[] extraTypes) where T: new()
        {
            // Errors are swallowed here. Empty or malformed XML returns default(T), which is null
            // for reference types.
            return DeSerialize<T>(ref xmlString, false, extraTypes);
        }
        
        /// <summary>
        /// The caller owns the stream. It is read from its current position and is not disposed
        /// here.
        /// </summary>
        public static T DeSerialize<T>(Stream stream, bool throwEx, params Type[] extraTypes) where T : new()
        {
            T result = default(T);
            XmlSerializer serializer = GetSerializer<T>(extraTypes);
            try
            {
                result = (T)serializer.Deserialize(stream);
            }
            catch
            {
                // This catch also covers a null serializer. With throwEx false, the result stays
                // default(T).
                if (throwEx)
                    throw;
            }
            return result;
        }
    
        /// <summary>
        /// Deserializes an object from an XML string
        /// </summary>
        /// <param name="xmlString">Xml as string to deserialize from</param>
        /// <param name="throwEx">If true any parsing errors throw exceptions</param>
        /// <param name="extraTypes"></param>
        public static T DeSerialize<T>(ref string xmlString, bool throwEx, params Type[] extraTypes) where T : new()
        {
            T result = default(T);
            // Null or empty input returns default(T) even when throwEx is true.
            if (string.IsNullOrEmpty(xmlString)) return result;
            XmlSerializer serializer = GetSerializer<T>(extraTypes);
            try
            {
                // The string is passed by ref, so the caller's variable also loses the removed nil
                // elements.
                RemoveXsiNil(ref xmlString);

                using (var st = new StringReader(xmlString))
                {
                    var xmlReader = System.Xml.XmlReader.Create(st);
                    result = (T)serializer.Deserialize(xmlReader);
                }
            }
            catch
            {
                if (throwEx)
                    throw;
            }


            return result;

        }
        public static void RemoveXsiNil(ref string xmlString)
        {
            // Matches only self-closing elements whose unprefixed name has two or more letters or
            // digits, then one whitespace character, an optional xsi declaration and
            // xsi:nil="true". For example, <Price xsi:nil="true" /> is removed, but <a
            // xsi:nil="true"/> and <ns:Price xsi:nil="true"/> are kept.
            Regex rgxNil = new Regex(@"<[a-zA-Z0-9]{2,}\s{1}(xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""\s+)?xsi:nil=""true""\s*/>");
            xmlString = rgxNil.Replace(xmlString, string.Empty);
        }
        
        /// <summary>
        /// Unlike the string and stream overloads, exceptions propagate from here. A null reader
        /// returns default(T).
        /// </summary>
        public static T DeSerialize<T>(XmlReader xmlReader, params Type[] extraTypes) where T : new()
        {
            if (xmlReader == null)
                return default(T);

            XmlSerializer serializer = GetSerializer<T>(extraTypes);
            return (T)serializer.Deserialize(xmlReader);
        }
        
        /// <summary>
        /// Return an XML serializer for a given type. Pulls the serializer from the cache
        /// on subsequent access.
        /// </summary>
        /// <param name="extraTypes">Additional types to serialize</param>        
        /// <returns>XmlSerializer for the type</returns>
        private static XmlSerializer GetSerializer<T>( Type[] extraTypes)
        {
            XmlSerializer serializer;
            // Each set of extra types needs a serializer of its own.
            var key = typeof(T).AssemblyQualifiedName + (extraTypes == null ? string.Empty : string.Join<Type>(";", extraTypes));
            // The lookup and the creation share one lock, so concurrent callers never build a
            // serializer for the same key twice.
            lock (_xmlClasses)
            {
                if (!_xmlClasses.TryGetValue(key, out serializer))
                {
                    // A failed construction is not cached, so every later call retries it and
                    // returns null again.
                    try
                    {
                        serializer = new XmlSerializer(typeof(T), extraTypes);
                        _xmlClasses[key] = serializer;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return serializer;
        }
    }
}
