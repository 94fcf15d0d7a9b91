/*
 * Decodes the compressed RTF body format from a 16-byte header of four 32-bit fields and a
 * payload. One magic value means the payload is stored as is. The other runs an LZ-style decoder
 * over a 4096-byte ring buffer preloaded with a fixed RTF dictionary. That path first checks a CRC
 * and then requires both the declared output length and an end marker.
 */
using System;
using System.IO;
using System.Text;

namespace Elrirex.Rdb
{
    public static class Rtf
    {
        public static byte[] Decode(byte[] bytes, int limit)
        {
            if (bytes.Length < 16)
            {
                throw new InvalidDataException("Compressed RTF header truncated.");
            }
            uint compressedSize = BitConverter.ToUInt32(bytes, 0);
            uint raw = BitConverter.ToUInt32(bytes, 4);
            uint magic = BitConverter.ToUInt32(bytes, 8);
            uint crc32Field = BitConverter.ToUInt32(bytes, 12);
            // compressedSize counts the bytes after its own 4-byte field, so a 120-byte input must
            // declare 116. raw is the decoded size and is capped by limit, which also bounds the
            // output allocation.
            if ((long)compressedSize + 4 != bytes.Length || raw > (uint)limit)
            {
                throw new InvalidDataException("Compressed RTF size invalid or over limit.");
            }
            // With this magic the payload follows the header uncompressed, and its length must
            // equal raw exactly.
            if (magic == 0x414C454D)
            {
                if (bytes.Length - 16 != raw)
                {
                    throw new InvalidDataException("Uncompressed RTF size mismatch.");
                }
                byte[] plain = new byte[raw];
                Buffer.BlockCopy(bytes, 16, plain, 0, plain.Length);
                return plain;
            }
            if (magic != 0x75465A4C)
            {
                throw new InvalidDataException("Unknown compressed RTF magic.");
            }
            // CRC over the bytes after the header with the reflected polynomial 0xEDB88320,
            // starting at zero with no final inversion; it is checked before any decoding.
            uint crc = 0;
            for (int i = 16; i < bytes.Length; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            if (crc != crc32Field)
            {
                throw new InvalidDataException("Compressed RTF CRC mismatch.");
            }
            // The dictionary fills the start of history, and writing begins right after it, so
            // early references can copy dictionary bytes.
            byte[] dict = Encoding.ASCII.GetBytes("{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier{\\colortbl\\red0\\green0\\blue0\r\n\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx");
            byte[] history = new byte[4096];
            Buffer.BlockCopy(dict, 0, history, 0, dict.Length);
            byte[] output = new byte[raw];
            int outputLength = 0;
            int write = dict.Length;
            int cursor = 16;
            bool end = false;
            while (cursor < bytes.Length && !end)
            {
                // Each control byte governs up to eight items, least significant bit first: a set
                // bit is a 2-byte reference and a clear bit is one literal byte. The loop stops
                // early if input runs out.
                byte ctrl = bytes[cursor++];
                for (int bit = 0; bit < 8 && cursor < bytes.Length; bit++)
                {
                    if ((ctrl & (1 << bit)) != 0)
                    {
                        if (cursor + 1 >= bytes.Length)
                        {
                            throw new InvalidDataException("RTF reference truncated.");
                        }
                        int hi = bytes[cursor++];
                        int lo = bytes[cursor++];
                        // 12-bit offset and 4-bit length: hi 0x12 and lo 0x34 give offset 0x123
                        // and length 4 + 2 = 6, so lengths range from 2 to 17.
                        int offset = (hi << 4) | (lo >> 4);
                        int length = (lo & 0x0F) + 2;
                        // A reference pointing at the current write position is the end marker;
                        // nothing is copied for it.
                        if (offset == write)
                        {
                            end = true;
                            break;
                        }
                        // Both positions advance byte by byte and wrap at 4096, so a reference may
                        // overlap the bytes it is writing and repeat a short run.
                        for (int n = 0; n < length; n++)
                        {
                            if (outputLength >= output.Length)
                            {
                                throw new InvalidDataException("RTF decoded size exceeds header.");
                            }
                            byte value = history[offset];
                            offset = (offset + 1) & 0x0FFF;
                            output[outputLength++] = value;
                            history[write] = value;
                            write = (write + 1) & 0x0FFF;
                        }
                    }
                    else
                    {
                        if (outputLength >= output.Length)
                        {
                            throw new InvalidDataException("RTF decoded size exceeds header.");
                        }
                        byte value = bytes[cursor++];
                        output[outputLength++] = value;
                        history[write] = value;
                        write = (write + 1) & 0x0FFF;
                    }
                }
            }
            // Success needs both the end marker and exactly raw bytes; running out of input first,
            // or stopping short, throws.
            if (outputLength != output.Length || !end)
            {
                throw new InvalidDataException("RTF end marker or decoded bytes missing.");
            }
            return output;
        }
    }
}
