using System;
using System.Collections;
using System.Runtime.Serialization;

namespace Pelbeza.Sys.FastSerializer
{
    /// <summary>
    /// An object that writes itself into named sections, one per class of its hierarchy. Each
    /// implementer also has a constructor (FastSerializationInfo, StreamingContext) that reads
    /// those sections back in the same order.
    /// </summary>
    public interface IFastSerializable
    {
        void GetObjectData(FastSerializationInfo info, StreamingContext context);
    }

    /// <summary>
    /// The sections an IFastSerializable object wrote: section name to bytes.
    /// </summary>
    public class FastSerializationInfo
    {
        internal Hashtable sections = new Hashtable();
    }

    /// <summary>
    /// Marks a class as written with the fast serializer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class FastSerializableAttribute : Attribute
    {
    }
}
