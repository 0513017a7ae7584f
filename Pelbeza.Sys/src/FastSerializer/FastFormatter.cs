using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace Pelbeza.Sys.FastSerializer
{
    /// <summary>
    /// Writes one object graph to a stream, or reads one back from the stream's current position,
    /// leaving the stream just after it.
    /// </summary>
    public class FastFormatter
    {
        public delegate Type TypeFilterHelper(Type type);

        /// <summary>
        /// Given the type about to be built on reading, returns the type to build instead (e.g. a
        /// concrete class for an abstract field type).
        /// </summary>
        public static TypeFilterHelper typeFilterHelperCallback;

        internal static readonly StreamingContext Context = new StreamingContext(StreamingContextStates.All);

        private static Hashtable types = Hashtable.Synchronized(new Hashtable());

        public void Serialize(Stream serializationStream, object graph)
        {
            SerializationWriter writer = new SerializationWriter(serializationStream);
            writer.WriteObject(graph);
            writer.Flush();
        }

        public object Deserialize(Stream serializationStream)
        {
            return new SerializationReader(serializationStream).ReadObject();
        }

        internal static Type FilterType(Type type)
        {
            TypeFilterHelper filter = typeFilterHelperCallback;
            return filter == null ? type : filter(type);
        }

        /// <summary>
        /// Finds a written "FullName, Assembly" type among the loaded assemblies, else loads it.
        /// </summary>
        internal static Type FindType(string name)
        {
            Type type = (Type)types[name];
            if (type != null)
                return type;
            string[] parts = name.Split(new string[] { ", " }, 2, StringSplitOptions.None);
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                if (type == null && assembly.GetName().Name == parts[1])
                    type = assembly.GetType(parts[0]);
            if (type == null)
                type = Type.GetType(name, true);
            types[name] = type;
            return type;
        }
    }
}
