// Stand-in for Zorro.Core (the game's utility library): Singleton<T> and the binary
// serialization interface the plug-in uses to build inventory sync payloads.
using System.IO;
using System.Text;

namespace Zorro.Core
{
    public class Singleton<T> : UnityEngine.MonoBehaviour where T : Singleton<T>
    {
        static T _instance;

        // Null once the instance is destroyed (Unity's null check).
        public static T Instance => _instance != null ? _instance : null;

        // Derived classes with their own Awake must override this and call base.Awake().
        protected virtual void Awake()
        {
            _instance = (T)this;
        }

        protected virtual void OnDestroy()
        {
            if (ReferenceEquals(_instance, this)) _instance = null;
        }
    }
}

namespace Zorro.Core.Serizalization
{
    public interface IBinarySerializable
    {
        void Serialize(BinarySerializer serializer);
        void Deserialize(BinaryDeserializer deserializer);

        static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable
        {
            var s = new BinarySerializer();
            value.Serialize(s);
            return s.ToArray();
        }
    }

    public class BinarySerializer
    {
        readonly MemoryStream _stream = new MemoryStream();
        readonly BinaryWriter _writer;

        public BinarySerializer()
        {
            _writer = new BinaryWriter(_stream, Encoding.UTF8);
        }

        public void WriteByte(byte value) { _writer.Write(value); }
        public void WriteBool(bool value) { _writer.Write(value); }
        public void WriteInt(int value) { _writer.Write(value); }
        public void WriteUshort(ushort value) { _writer.Write(value); }
        public void WriteFloat(float value) { _writer.Write(value); }
        public void WriteString(string value) { _writer.Write(value ?? string.Empty); }

        public byte[] ToArray()
        {
            _writer.Flush();
            return _stream.ToArray();
        }
    }

    public class BinaryDeserializer
    {
        readonly BinaryReader _reader;

        public BinaryDeserializer(byte[] data)
        {
            _reader = new BinaryReader(new MemoryStream(data ?? new byte[0]), Encoding.UTF8);
        }

        public bool IsDone => _reader.BaseStream.Position >= _reader.BaseStream.Length;

        public byte ReadByte() { return _reader.ReadByte(); }
        public bool ReadBool() { return _reader.ReadBoolean(); }
        public int ReadInt() { return _reader.ReadInt32(); }
        public ushort ReadUshort() { return _reader.ReadUInt16(); }
        public float ReadFloat() { return _reader.ReadSingle(); }
        public string ReadString() { return _reader.ReadString(); }
    }
}
