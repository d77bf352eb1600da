/*
 * Wraps a byte payload in a fixed binary frame and unwraps it again, rejecting frames with the
 * wrong marker or version, a bad length or a checksum that does not match. Frame and TryUnframe
 * write and read the same field order, and SelfTest puts one good frame and one corrupted frame
 * through them. The same file also has a weighted random picker that shares nothing with the
 * framing.
 */
using System;
using System.IO;

namespace PeakMode.Core
{
    public enum PacketKind : byte
    {
        Command = 1,
        Ack = 2,
    }

    /// <summary>线上格式。自己写一份而不是信任 JsonUtility：要版本号、要校验和。</summary>
    public static class Protocol
    {
        public const int Version = 1;
        public const byte Magic = 0x50; // 'P'
        // magic + version + kind + seq:int32 + length:uint16 + payload + checksum:uint32
        public const int HeaderBytes = 13;
        public const int MaxPayloadBytes = 4096;

        public static byte[] Frame(PacketKind kind, int seq, byte[] payload)
        {
            if (payload == null) payload = Array.Empty<byte>();
            if (payload.Length > MaxPayloadBytes)
                throw new ArgumentOutOfRangeException(nameof(payload), "payload too large");

            // BinaryWriter writes the int, ushort and uint little-endian, and TryUnframe reads
            // them back with BinaryReader in the same order.
            using (var ms = new MemoryStream(payload.Length + HeaderBytes))
            using (var bw = new BinaryWriter(ms))
            {
                bw.Write(Magic);
                bw.Write((byte)Version);
                bw.Write((byte)kind);
                bw.Write(seq);
                bw.Write((ushort)payload.Length);
                bw.Write(payload);
                bw.Write(Fnv1a(payload));
                bw.Flush();
                return ms.ToArray();
            }
        }

        public static bool TryUnframe(byte[] data, out PacketKind kind, out int seq, out byte[] payload)
        {
            kind = 0; seq = 0; payload = Array.Empty<byte>();
            if (data == null || data.Length < HeaderBytes) return false;

            using (var ms = new MemoryStream(data, false))
            using (var br = new BinaryReader(ms))
            {
                if (br.ReadByte() != Magic) return false;
                if (br.ReadByte() != Version) return false;
                kind = (PacketKind)br.ReadByte();
                seq = br.ReadInt32();
                int len = br.ReadUInt16();
                if (len < 0 || len > MaxPayloadBytes) return false;
                // The total length must match exactly, so truncated frames and frames with
                // trailing bytes are both rejected before the payload is read.
                if (data.Length != HeaderBytes + len) return false;
                payload = br.ReadBytes(len);
                uint checksum = br.ReadUInt32();
                // The checksum is computed over the payload bytes alone, the same span Frame
                // hashed.
                return Fnv1a(payload) == checksum;
            }
        }

        public static uint Fnv1a(byte[] bytes)
        {
            unchecked
            {
                // These are the standard 32-bit FNV-1a offset basis and prime; unchecked lets the
                // multiply wrap modulo 2^32. A null or empty array returns the offset basis.
                uint h = 2166136261u;
                if (bytes != null)
                    for (int i = 0; i < bytes.Length; i++) { h ^= bytes[i]; h *= 16777619u; }
                return h;
            }
        }

        // ---------------------------------------------------------------

        public static bool SelfTest(out string detail)
        {
            byte[] sample = { 1, 2, 3, 0, 0xff };
            byte[] framed = Frame(PacketKind.Command, 42, sample);
            bool ok = TryUnframe(framed, out var kind, out var seq, out var payload)
                      && kind == PacketKind.Command && seq == 42 && payload.Length == sample.Length;
            if (!ok) { detail = "roundtrip failed"; return false; }

            // The last byte is the high byte of the little-endian checksum, so flipping it must
            // make TryUnframe fail.
            framed[framed.Length - 1] ^= 0xff;
            if (TryUnframe(framed, out _, out _, out _)) { detail = "checksum not enforced"; return false; }

            detail = "roundtrip + checksum ok, version=" + Version;
            return true;
        }
    }

    /// <summary>加权抽选的一项：值和权重。</summary>
    public struct WeightedEntry<T>
    {
        public readonly T Value;
        public readonly float Weight;
        public WeightedEntry(T value, float weight) { Value = value; Weight = weight; }
    }

    public static class WeightedRandom
    {
        public static bool TryPick<T>(System.Collections.Generic.IList<WeightedEntry<T>> entries, System.Random rng, out T value)
        {
            value = default;
            if (entries == null || entries.Count == 0 || rng == null) return false;

            double total = 0;
            for (int i = 0; i < entries.Count; i++)
                if (entries[i].Weight > 0) total += entries[i].Weight;
            if (total <= 0) return false;

            // r lies from 0 up to, but not including, total. Example: weights 1, 0 and 3 give a
            // total of 4; r = 2.5 drops to 1.5 after the first entry, skips the zero, then goes to
            // -1.5 and picks the third entry.
            double r = rng.NextDouble() * total;
            for (int i = 0; i < entries.Count; i++)
            {
                float w = entries[i].Weight;
                if (w <= 0) continue;
                r -= w;
                if (r < 0) { value = entries[i].Value; return true; }
            }
            // If floating-point rounding leaves r at or above zero after the loop, the last
            // positively weighted entry is returned.
            for (int i = entries.Count - 1; i >= 0; i--)
                if (entries[i].Weight > 0) { value = entries[i].Value; return true; }
            return false;
        }
    }
}
