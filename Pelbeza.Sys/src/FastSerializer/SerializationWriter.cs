using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Pelbeza.Sys.FastSerializer
{
    /// <summary>
    /// Writes the overlay's wire format: BinaryWriter's primitives, null-safe strings and arrays,
    /// and whole object graphs through WriteObject, each value after a one-byte code.
    /// </summary>
    public class SerializationWriter : BinaryWriter
    {
        internal const byte NullCode = 0;
        internal const byte StringCode = 1;
        internal const byte FastCode = 2;
        internal const byte ListCode = 3;
        internal const byte TableCode = 4;
        internal const byte BytesCode = 5;
        internal const byte PlainCode = 6;

        public SerializationWriter(Stream stream) : base(stream)
        {
        }

        /// <summary>
        /// A writer over a new buffer, whose content AddToInfo stores as a section.
        /// </summary>
        public static SerializationWriter GetWriter()
        {
            return new SerializationWriter(new MemoryStream());
        }

        public void AddToInfo(FastSerializationInfo info, string sectionName)
        {
            Flush();
            info.sections[sectionName] = ((MemoryStream)BaseStream).ToArray();
        }

        /// <summary>
        /// Null-safe, and the same bytes as WriteObject(value), so ReadString reads either.
        /// </summary>
        public override void Write(string value)
        {
            if (value == null)
            {
                Write(NullCode);
            }
            else
            {
                Write(StringCode);
                base.Write(value);
            }
        }

        /// <summary>
        /// Length-prefixed, -1 for null; read with ReadByteArray.
        /// </summary>
        public override void Write(byte[] buffer)
        {
            Write(buffer == null ? -1 : buffer.Length);
            if (buffer != null)
                base.Write(buffer);
        }

        public void Write(ulong[] values)
        {
            Write(values == null ? -1 : values.Length);
            if (values != null)
                foreach (ulong value in values)
                    Write(value);
        }

        /// <summary>
        /// Writes null, a string, a byte array, an IFastSerializable (its type and sections), or an
        /// ArrayList or Hashtable of these. Any other object (statistics values) is stored as a
        /// BinaryFormatter blob, which is written for storage only and never read back.
        /// </summary>
        public void WriteObject(object value)
        {
            if (value == null || value is string)
            {
                Write((string)value);
            }
            else if (value is IFastSerializable)
            {
                FastSerializationInfo info = new FastSerializationInfo();
                ((IFastSerializable)value).GetObjectData(info, FastFormatter.Context);
                Write(FastCode);
                base.Write(value.GetType().FullName + ", " + value.GetType().Assembly.GetName().Name);
                Write(info.sections.Count);
                foreach (DictionaryEntry section in info.sections)
                {
                    base.Write((string)section.Key);
                    Write((byte[])section.Value);
                }
            }
            else if (value is byte[])
            {
                Write(BytesCode);
                Write((byte[])value);
            }
            else if (value is ArrayList)
            {
                Write(ListCode);
                Write(((ArrayList)value).Count);
                foreach (object item in (ArrayList)value)
                    WriteObject(item);
            }
            else if (value is Hashtable)
            {
                Write(TableCode);
                Write(((Hashtable)value).Count);
                foreach (DictionaryEntry entry in (Hashtable)value)
                {
                    WriteObject(entry.Key);
                    WriteObject(entry.Value);
                }
            }
            else
            {
                MemoryStream blob = new MemoryStream();
                new BinaryFormatter().Serialize(blob, value);
                Write(PlainCode);
                Write(blob.ToArray());
            }
        }
    }
}
