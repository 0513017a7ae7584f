using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace Pelbeza.Sys.FastSerializer
{
    /// <summary>
    /// Reads what SerializationWriter wrote, in the same order.
    /// </summary>
    public class SerializationReader : BinaryReader
    {
        public SerializationReader(Stream stream) : base(stream)
        {
        }

        /// <summary>
        /// A reader over the section that AddToInfo stored under sectionName.
        /// </summary>
        public static SerializationReader GetReader(FastSerializationInfo info, string sectionName)
        {
            byte[] section = (byte[])info.sections[sectionName];
            if (section == null)
                throw new SerializationException("No section " + sectionName);
            return new SerializationReader(new MemoryStream(section, false));
        }

        /// <summary>
        /// Reads a string written by Write(string) or WriteObject; null stays null.
        /// </summary>
        public override string ReadString()
        {
            return (string)ReadObject();
        }

        public byte[] ReadByteArray()
        {
            int length = ReadInt32();
            return length < 0 ? null : ReadBytes(length);
        }

        public ulong[] ReadULongArray()
        {
            int length = ReadInt32();
            if (length < 0)
                return null;
            ulong[] values = new ulong[length];
            for (int i = 0; i < length; i++)
                values[i] = ReadUInt64();
            return values;
        }

        public object ReadObject()
        {
            return ReadObject(null);
        }

        /// <summary>
        /// Reads a value written by WriteObject. An IFastSerializable is built as the given type,
        /// or as the written type when none is given, after FastFormatter's type filter, through
        /// its (FastSerializationInfo, StreamingContext) constructor.
        /// </summary>
        public object ReadObject(Type type)
        {
            byte code = ReadByte();
            switch (code)
            {
                case SerializationWriter.NullCode:
                    return null;
                case SerializationWriter.StringCode:
                    return base.ReadString();
                case SerializationWriter.BytesCode:
                    return ReadByteArray();
                case SerializationWriter.ListCode:
                    ArrayList list = new ArrayList();
                    for (int n = ReadInt32(); n > 0; n--)
                        list.Add(ReadObject());
                    return list;
                case SerializationWriter.TableCode:
                    Hashtable table = new Hashtable();
                    for (int n = ReadInt32(); n > 0; n--)
                    {
                        object key = ReadObject();
                        table[key] = ReadObject();
                    }
                    return table;
                case SerializationWriter.FastCode:
                    string typeName = base.ReadString();
                    FastSerializationInfo info = new FastSerializationInfo();
                    for (int n = ReadInt32(); n > 0; n--)
                    {
                        string sectionName = base.ReadString();
                        info.sections[sectionName] = ReadByteArray();
                    }
                    type = FastFormatter.FilterType(type != null ? type : FastFormatter.FindType(typeName));
                    return Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, new object[] { info, FastFormatter.Context }, null);
                default:
                    throw new SerializationException("Cannot read object code " + code);
            }
        }
    }
}
