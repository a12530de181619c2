/*
 * Reads and writes big-endian integers in byte lists and builds TLV blocks and SNAC headers. Wider
 * values are built from narrower ones: a dword from two words, and a qword from two dwords. The
 * FLAPPacket overloads read at packet.Offset and advance it, so successive calls walk through a
 * payload.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Oscar5Plugin
{
    internal struct Tools
    {
        // TLV

        public static ushort GetWord(IList<byte> buffer, int offset)
        {
            // The high byte comes first: bytes 0x12 0x34 give 18*256+52 = 4660.
            return (ushort)((buffer[offset] * 256) + buffer[offset+1]);
        }

        public static ushort GetWord(FLAPPacket packet)
        {
            // Both operands use Offset++ and C# evaluates left to right, so the first byte is the
            // high one and Offset advances by 2.
            return (ushort)((packet.Data[packet.Offset++] * 256) + packet.Data[packet.Offset++]);
        }

        public static void PutWord(IList<byte> buffer, int offset, ushort value)
        {
            // Splits 4660 into 4660/256 = 18 and 4660%256 = 52, the reverse of GetWord.
            buffer[offset] = (byte)(value / 256);
            buffer[offset + 1] = (byte)(value % 256);
        }

        public static uint GetDword(IList<byte> buffer, int offset)
        {
            return (uint)((GetWord(buffer, offset) * 65536) + GetWord(buffer, offset + 2));
        }

        public static uint GetDword(FLAPPacket packet)
        {
            return (uint)((GetWord(packet) * 65536) + GetWord(packet));
        }

        public static void PutDword(IList<byte> buffer, int offset, uint value)
        {
            PutWord(buffer, offset, (ushort)(value / 65536));
            PutWord(buffer, offset + 2, (ushort)(value % 65536));
        }

        public static ulong GetQword(IList<byte> buffer, int offset)
        {
            return (ulong)((GetDword(buffer, offset) * 4294967296) + GetDword(buffer, offset + 4));
        }

        public static void PutQword(IList<byte> buffer, int offset, ulong value)
        {
            PutDword(buffer, offset, (uint)(value / 4294967296));
            PutDword(buffer, offset + 4, (uint)(value % 4294967296));
        }

        public static byte[] MakeTLV(ushort type, string value)
        {
            // A four-byte prefix holds the type and length, and the value follows it.
            byte[] buffer = new byte[4 + value.Length];

            PutWord(buffer, 0, type);
            PutWord(buffer, 2, (ushort)value.Length);
            // ISO-8859-1 writes one byte per char, so value.Length is also the number of bytes
            // written after the prefix.
            Encoding.GetEncoding("iso-8859-1").GetBytes(value, 0, value.Length, buffer, 4);

            return buffer;
        }

        public static byte[] MakeTLV(ushort type, byte[] value)
        {
            byte[] buffer = new byte[4 + value.Length];

            PutWord(buffer, 0, type);
            PutWord(buffer, 2, (ushort)value.Length);
            Buffer.BlockCopy(value, 0, buffer, 4, value.Length);

            return buffer;
        }

        // SNAC

        public static void PutSNACHeader(IList<byte> buffer, ushort family, ushort subfamily, ushort fnacflags, uint fnacid)
        {
            // The header is ten bytes: family, subtype, flags, then the request id at offset 6.
            PutWord(buffer, 0, family);
            PutWord(buffer, 2, subfamily);
            PutWord(buffer, 4, fnacflags);
            PutDword(buffer, 6, fnacid);
        }
    }
}
