/*
 * Unit tests for the worker's format helpers, each run on literal data or a file in a temp folder.
 * They cover strict JSON checking, RTF decoding with a size cap, JSON-lines reading that repairs a
 * cut last line, path containment, and MIME encoded-word folding and address fallback.
 * CompressedRtf and DecodedRtf are shared with ExportTests, which compares an exported .rtf file
 * against DecodedRtf.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Elrirex.Rdb;
using Xunit;

namespace Elrirex.Rdb.Tests
{
    public class FormatTests
    {
        // The compressed-RTF example of MS-OXRTFCP.
        internal static readonly byte[] CompressedRtf = {
            0x2d, 0x00, 0x00, 0x00, 0x2b, 0x00, 0x00, 0x00, 0x4c, 0x5a, 0x46, 0x75, 0xf1, 0xc5, 0xc7, 0xa7,
            0x03, 0x00, 0x0a, 0x00, 0x72, 0x63, 0x70, 0x67, 0x31, 0x32, 0x35, 0x42, 0x32, 0x0a, 0xf3, 0x20,
            0x68, 0x65, 0x6c, 0x09, 0x00, 0x20, 0x62, 0x77, 0x05, 0xb0, 0x6c, 0x64, 0x7d, 0x0a, 0x80, 0x0f,
            0xa0 };
        /// <summary>
        /// This text is 43 bytes long, which is why a cap of 42 below must fail.
        /// </summary>
        internal const string DecodedRtf = "{\\rtf1\\ansi\\ansicpg1252\\pard hello world}\r\n";

        [Fact]
        public void StrictJsonAcceptsValidJsonAndRejectsMalformedInput()
        {
            StrictJson.Verify("{\"a\": [1, -2.5e3, true, null, {\"b\": \"\\u00e9\\n\"}], \"c\": {}}");
            // The cases, in order, are an unclosed array, a trailing comma, an unknown escape, a
            // raw control character inside a string, and trailing text after the value.
            foreach (string bad in new[] { "{\"a\": [1, 2", "{\"a\": 1,}", "\"\\x\"", "\"a\u0001b\"", "{} x" })
                Assert.Throws<InvalidDataException>(() => StrictJson.Verify(bad));
        }

        [Fact]
        public void RtfDecodesCompressedAndUncompressedAndRejectsBadStreams()
        {
            // The second argument caps the output. 1024 leaves room, while 42 is one byte short of
            // DecodedRtf.
            Assert.Equal(DecodedRtf, Encoding.ASCII.GetString(Rtf.Decode(CompressedRtf, 1024)));

            byte[] text = Encoding.ASCII.GetBytes("{\\rtf1 plain}");
            var mela = new List<byte>();
            // This builds the uncompressed form by hand: four little-endian ints (length + 12,
            // length, a magic value and zero) followed by the text. Decode must return the text
            // unchanged.
            mela.AddRange(BitConverter.GetBytes(text.Length + 12)); mela.AddRange(BitConverter.GetBytes(text.Length));
            mela.AddRange(BitConverter.GetBytes(0x414C454D)); mela.AddRange(BitConverter.GetBytes(0)); mela.AddRange(text);
            Assert.Equal(text, Rtf.Decode(mela.ToArray(), 1024));

            byte[] wrongCrc = (byte[])CompressedRtf.Clone();
            // Flipping the low bit of byte 12 must make Decode throw rather than return damaged
            // output.
            wrongCrc[12] ^= 1;
            Assert.Throws<InvalidDataException>(() => Rtf.Decode(wrongCrc, 1024));
            Assert.Throws<InvalidDataException>(() => Rtf.Decode(CompressedRtf, 42));
        }

        [Fact]
        public void ReadLinesDropsACutRecordAndKeepsACompleteLastOne()
        {
            string path = Path.Combine(WorkerTests.TempFolder(), "rows.jsonl");
            var keys = new List<long>();
            // The last record is cut off. ReadLines skips it and rewrites the file without it, so
            // the next append starts on a clean line.
            File.WriteAllText(path, "{\"n\":1}\n{\"n\":2}\n{\"n\":");
            JsonIo.ReadLines(path, row => keys.Add(JsonIo.Number(row, "n")));
            Assert.Equal(new long[] { 1, 2 }, keys);
            Assert.Equal("{\"n\":1}\n{\"n\":2}\n", File.ReadAllText(path));

            keys.Clear();
            // A complete last record without a newline is kept, and the file gets the missing
            // newline.
            File.WriteAllText(path, "{\"n\":1}\n{\"n\":3}");
            JsonIo.ReadLines(path, row => keys.Add(JsonIo.Number(row, "n")));
            Assert.Equal(new long[] { 1, 3 }, keys);
            Assert.Equal("{\"n\":1}\n{\"n\":3}\n", File.ReadAllText(path));
        }

        [Fact]
        public void InsideRefusesEscapingAndRootedPaths()
        {
            string root = WorkerTests.TempFolder();
            Assert.Throws<InvalidDataException>(() => JsonIo.Inside(root, "../x"));
            // A rooted path is refused even when it names the root itself.
            Assert.Throws<InvalidDataException>(() => JsonIo.Inside(root, Path.GetFullPath(root)));
        }

        [Fact]
        public void MimeHeadersFoldEncodedWordsAndFallBackForNonSmtpAddresses()
        {
            // Eight repeats make the subject long enough to need folding. The emoji is a surrogate
            // pair, so it tests that words never split a character.
            string subject = string.Concat(Enumerable.Repeat("Grüße 😀 aus Köln ", 8));
            string[] words = MimeWriter.Encoded(subject).Split(new[] { "\r\n " }, StringSplitOptions.None);
            Assert.True(words.Length > 1);
            var decoded = new StringBuilder();
            foreach (string word in words)
            {
                Assert.StartsWith("=?utf-8?B?", word);
                // Strips the ten-character "=?utf-8?B?" prefix and the "?=" suffix. Each word is
                // decoded on its own, so the join only matches the subject if no UTF-8 sequence
                // was cut between words.
                byte[] bytes = Convert.FromBase64String(word.Substring(10, word.Length - 12));
                Assert.True(bytes.Length <= 42);
                decoded.Append(JsonIo.Utf8.GetString(bytes));
            }
            Assert.Equal(subject, decoded.ToString());

            // For an address that is not SMTP, Address gives just the encoded name, with no angle
            // brackets.
            Assert.Equal(MimeWriter.Encoded("Jörg"), MimeWriter.Address("Jörg", "/o=Elrirex/cn=Recipients/cn=jorg"));
        }
    }
}
