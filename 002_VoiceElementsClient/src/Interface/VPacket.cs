using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using VoiceElements.Common;

namespace VoiceElements.Interface
{
    /// <summary>
    /// A command, reply or event packet exchanged with the telephony server.
    /// Header: Guid, PacketType, Version; then the body written through BinaryWriter and Serialize().
    /// </summary>
    public class VPacket
    {
        private Guid m_Guid;
        private string m_PacketType;
        private int m_Version;
        private MemoryStream m_Stream;
        private BinaryWriter m_BinaryWriter;
        private BinaryReader m_BinaryReader;
        private byte[] m_Buffer;

        /// <summary>
        /// Turns on BinaryFormatter for runtimes where it is off by default. A static constructor
        /// runs before any instance exists, so the switch is set before the first Serialize or
        /// Deserialize.
        /// </summary>
        static VPacket()
        {
            AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
        }

        /// <summary>
        /// Starts an outgoing packet by writing the header at once. Size is only the stream's
        /// starting capacity, and the stream grows past it. Buffer stays null until DoneWriting.
        /// </summary>
        public VPacket(Guid guid, int size, string packetType, int version)
        {
            m_Guid = guid;
            m_PacketType = packetType;
            m_Version = version;
            m_Stream = new MemoryStream(size);
            m_BinaryWriter = new BinaryWriter(m_Stream);
            m_BinaryWriter.Write(guid.ToByteArray());
            m_BinaryWriter.Write(packetType);
            m_BinaryWriter.Write(version);
        }

        /// <summary>
        /// Parses the header in the order the writing constructor wrote it: 16 Guid bytes, a
        /// length-prefixed string, then an Int32. The reader is left at the first body byte, and
        /// the stream is read-only over the caller's array.
        /// </summary>
        private VPacket(byte[] data)
        {
            m_Buffer = data;
            m_Stream = new MemoryStream(data, false);
            m_BinaryReader = new BinaryReader(m_Stream);
            m_Guid = new Guid(m_BinaryReader.ReadBytes(16));
            m_PacketType = m_BinaryReader.ReadString();
            m_Version = m_BinaryReader.ReadInt32();
        }

        public static VPacket FromByteArray(byte[] data)
        {
            return new VPacket(data);
        }

        /// <summary>
        /// Throws when the type differs. The version is not checked here, so callers switch on
        /// Version.
        /// </summary>
        public static VPacket FromByteArray(byte[] data, string packetType)
        {
            VPacket vPacket = new VPacket(data);
            if (vPacket.PacketType != packetType)
            {
                throw new ElementsException(String.Format("VPacket::FromByteArray() Expected packet type {0} but received {1}.", packetType, vPacket.PacketType));
            }
            return vPacket;
        }

        public Guid Guid { get { return m_Guid; } }
        public string PacketType { get { return m_PacketType; } }
        public int Version { get { return m_Version; } }
        public byte[] Buffer { get { return m_Buffer; } }
        public BinaryReader BinaryReader { get { return m_BinaryReader; } }
        public BinaryWriter BinaryWriter { get { return m_BinaryWriter; } }

        /// <summary>
        /// Body layout is a presence flag, an Int32 length, then the formatter bytes. A null object
        /// still writes false and a zero length, 5 bytes in all, so Deserialize reads it the same
        /// way.
        /// </summary>
        public void Serialize(object obj)
        {
            byte[] data = new byte[0];
            if (obj != null)
            {
                MemoryStream ms = new MemoryStream();
                new BinaryFormatter().Serialize(ms, obj);
                data = ms.ToArray();
            }
            m_BinaryWriter.Write(obj != null);
            m_BinaryWriter.Write(data.Length);
            m_BinaryWriter.Write(data);
        }

        public object Deserialize()
        {
            // The length and bytes are consumed even when absent, so the reader stays lined up
            // with the next field.
            bool present = m_BinaryReader.ReadBoolean();
            byte[] data = m_BinaryReader.ReadBytes(m_BinaryReader.ReadInt32());
            if (!present)
            {
                return null;
            }
            return new BinaryFormatter { Binder = new ExpectedTypesBinder() }.Deserialize(new MemoryStream(data));
        }

        // Reads back only the types that the client and the server exchange; a packet holding any other type is refused.
        private class ExpectedTypesBinder : SerializationBinder
        {
            static readonly Type[] s_ExpectedTypes = { typeof(Guid), typeof(Version), typeof(List<>), typeof(Dictionary<,>), typeof(KeyValuePair<,>), typeof(object).Assembly.GetType("System.Collections.Generic.GenericEqualityComparer`1") };

            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName, ExpectedAssembly, null);
                if (type == null || !IsExpected(type))
                {
                    throw new SerializationException(String.Format("VPacket::Deserialize() Unexpected type {0}.", typeName));
                }
                return type;
            }

            /// <summary>
            /// Only mscorlib names, mapped to the running core library, and assemblies named
            /// VoiceElements.* resolve. Any other name yields null, which BindToType turns into an
            /// exception.
            /// </summary>
            static Assembly ExpectedAssembly(AssemblyName name)
            {
                return name.Name == "mscorlib" ? typeof(object).Assembly : name.Name.StartsWith("VoiceElements.") ? Assembly.Load(name) : null;
            }

            /// <summary>
            /// Arrays are judged by their element type, and generics by their definition and every
            /// type argument.
            /// </summary>
            static bool IsExpected(Type type)
            {
                if (type.IsArray)
                {
                    return IsExpected(type.GetElementType());
                }
                if (type.IsGenericType)
                {
                    return Array.IndexOf(s_ExpectedTypes, type.GetGenericTypeDefinition()) >= 0 && Array.TrueForAll(type.GetGenericArguments(), IsExpected);
                }
                return type.IsPrimitive || type == typeof(string) || Array.IndexOf(s_ExpectedTypes, type) >= 0 || type.Assembly != typeof(object).Assembly;
            }
        }

        /// <summary>
        /// A flag precedes the string so null round-trips. ReadNullableString must be used for the
        /// same field.
        /// </summary>
        public void WriteNullableString(string s)
        {
            m_BinaryWriter.Write(s != null);
            if (s != null)
            {
                m_BinaryWriter.Write(s);
            }
        }

        public string ReadNullableString()
        {
            if (!m_BinaryReader.ReadBoolean())
            {
                return null;
            }
            return m_BinaryReader.ReadString();
        }

        public long DoneWriting()
        {
            // Flush before ToArray so bytes still buffered in the writer end up in Buffer.
            m_BinaryWriter.Flush();
            m_Buffer = m_Stream.ToArray();
            return m_Buffer.Length;
        }

        public void DoneReading()
        {
            m_BinaryReader.Close();
        }
    }
}
