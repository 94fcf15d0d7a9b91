/*
 * Turns one message reached through MapiAdapter into a MIME file and returns a metadata dictionary
 * describing it. Write reads envelope properties and the recipient table, then extracts the plain,
 * HTML and compressed RTF bodies to temporary files through Body. It then walks the attachment
 * table, copying data streams to files or calling itself for embedded messages. The collected
 * parts are arranged into a MimePart tree of alternative, related and mixed containers, and
 * WritePart serializes that tree after the top-level headers. Every temporary file name comes from
 * one shared sequence counter in the work directory, and pulse is invoked throughout long loops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Elrirex.Rdb
{
    public sealed class MimeWriter
    {
        private readonly MapiAdapter api;
        private readonly Action pulse;
        /// <summary>
        /// Byte cap for body content, derived from maxBodyMiB; attachment copies pass 0 to Copy
        /// instead, which disables the cap.
        /// </summary>
        private readonly int bodyLimit;
        private readonly string work;
        /// <summary>
        /// Counter shared by every call on this instance, including recursive Write calls for
        /// embedded messages, so each temporary file gets a distinct name.
        /// </summary>
        private int sequence;

        public MimeWriter(MapiAdapter adapter, string temporary, int maxBodyMiB, Action progress)
        {
            api = adapter;
            work = temporary;
            // checked makes a value of 2048 MiB or more throw OverflowException instead of
            // wrapping, since 2048 * 1024 * 1024 is outside int range.
            bodyLimit = checked(maxBodyMiB * 1024 * 1024);
            pulse = progress;
        }

        private string FileName(string suffix)
        {
            // Produces names such as part-00001.txt. Files are opened with CreateNew, so a work
            // directory that already holds a matching name makes the write throw.
            return Path.Combine(work, "part-" + (++sequence).ToString("D5") + suffix);
        }

        public static string Clean(string text)
        {
            // Null becomes empty. Dropping every character below 32 and DEL removes tabs and line
            // breaks, so a value cannot start extra header lines.
            return new string((text ?? string.Empty).Where(c => c >= 32 && c != 127 && c != '\r' && c != '\n').ToArray());
        }

        /// <summary>
        /// Always emits RFC 2047 base64 encoded-words, even for plain ASCII, folded with CRLF plus
        /// a space; empty or fully stripped input yields an empty string.
        /// </summary>
        public static string Encoded(string text)
        {
            string value = Clean(text);
            if (value.Length == 0)
            {
                return string.Empty;
            }
            var lines = new List<string>();
            var chunk = new StringBuilder();
            int bytesUsed = 0;
            for (int i = 0; i < value.Length; i++)
            {
                // A valid surrogate pair is taken as one item and i skips its low half, so a chunk
                // never splits a character; a lone surrogate is kept as a single char.
                string item = char.IsHighSurrogate(value[i])
                    && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1])
                    ? value.Substring(i++, 2) : value[i].ToString();
                int size = Encoding.UTF8.GetByteCount(item);
                // Chunks hold at most 42 UTF-8 bytes, which base64-encode to at most 56
                // characters; 50 ASCII characters give one word of 42 bytes and one of 8. The
                // bytesUsed check keeps an empty chunk from being flushed.
                if (bytesUsed + size > 42 && bytesUsed > 0)
                {
                    lines.Add("=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(chunk.ToString())) + "?=");
                    chunk.Clear();
                    bytesUsed = 0;
                }
                chunk.Append(item);
                bytesUsed += size;
            }
            if (bytesUsed > 0)
            {
                lines.Add("=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(chunk.ToString())) + "?=");
            }
            return string.Join("\r\n ", lines.ToArray());
        }

        public static string Address(string name, string address)
        {
            string value = Clean(address).Trim();
            // Only a simple local@domain form made of ASCII characters counts as an address.
            if (!Regex.IsMatch(value, "^[A-Za-z0-9.!#$%&'*+/=?^_`{|}~-]+@[A-Za-z0-9.-]+$"))
            {
                // On failure the result is just encoded text, the name or else the rejected value,
                // with no angle-bracket address.
                return Encoded(string.IsNullOrEmpty(name) ? value : name);
            }
            return string.IsNullOrEmpty(name) ? value : Encoded(name) + " <" + value + ">";
        }

        /// <summary>
        /// Returns the first tag's text when present; otherwise the address tag is used only if the
        /// type tag reads SMTP in any letter case, and anything else gives an empty string.
        /// </summary>
        private static string Smtp(PropertyBag props, uint smtp, uint address, uint type)
        {
            string value = props.Text(smtp);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
            return string.Equals(props.Text(type), "SMTP", StringComparison.OrdinalIgnoreCase)
                ? props.Text(address) : string.Empty;
        }

        private static string Date(object value)
        {
            if (value is DateTime)
            {
                var date = (DateTime)value;
                // Unspecified times are taken as UTC rather than local, so ToUniversalTime leaves
                // them unchanged, while Local values are shifted to UTC.
                if (date.Kind == DateTimeKind.Unspecified)
                {
                    date = DateTime.SpecifyKind(date, DateTimeKind.Utc);
                }
                return date.ToUniversalTime().ToString("ddd, dd MMM yyyy HH:mm:ss +0000", CultureInfo.InvariantCulture);
            }
            return string.Empty;
        }

        private void Copy(Stream input, Stream output, long limit)
        {
            var data = new byte[65536];
            long total = 0;
            int read;
            // A limit of zero or below means no cap. The total is checked before writing, so a
            // stream of exactly limit bytes passes, while one byte more throws and that chunk is
            // not written.
            while ((read = input.Read(data, 0, data.Length)) > 0)
            {
                total += read;
                if (limit > 0 && total > limit)
                {
                    throw new InvalidDataException("Body stream exceeds configured limit.");
                }
                output.Write(data, 0, read);
                pulse();
            }
        }

        /// <summary>
        /// Tries the property as a stream first, then as a plain property value. Returns a temp
        /// file path with present true, or null with present false when the property is absent. The
        /// path is reserved up front, so the counter advances even when nothing is written.
        /// </summary>
        private string Body(object message, uint tag, bool unicode, out bool present)
        {
            string path = FileName(unicode ? ".txt" : ".bin");
            present = false;
            pulse();
            // A using over a null stream is allowed, so a missing stream falls through to the
            // property read below.
            using (Stream stream = api.TryStream(message, tag))
            {
                if (stream != null)
                {
                    using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        if (unicode)
                        {
                            // The source is decoded as UTF-16 little-endian unless a byte order
                            // mark says otherwise, and rewritten as UTF-8 without a BOM. Both
                            // wrappers leave output open so it can still be flushed to disk
                            // afterwards.
                            using (var reader = new StreamReader(stream, Encoding.Unicode, true, 65536, true))
                            using (var writer = new StreamWriter(output, new UTF8Encoding(false), 65536, true))
                            {
                                var buffer = new char[32768];
                                long copied = 0;
                                int read;
                                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    // The cap applies to the source size, counted as two bytes per
                                    // char, not to the UTF-8 written: reading 32768 chars adds
                                    // 65536.
                                    copied += (long)read * 2;
                                    if (copied > bodyLimit) throw new InvalidDataException("Unicode body exceeds configured limit.");
                                    writer.Write(buffer, 0, read); pulse();
                                }
                                writer.Flush();
                            }
                        }
                        else Copy(stream, output, bodyLimit);
                        // Flush(true) also flushes operating system buffers to disk, not just the
                        // managed buffer.
                        output.Flush(true);
                    }
                    present = true;
                    return path;
                }
            }
            var props = api.Props(message, tag);
            object value = props.Get(tag);
            if (value != null)
            {
                byte[] bytes;
                // A string is accepted only for the unicode body; binary bodies must arrive as a
                // byte array.
                if (unicode && value is string)
                {
                    bytes = Encoding.UTF8.GetBytes((string)value);
                }
                else if (value is byte[])
                {
                    bytes = (byte[])value;
                }
                else
                {
                    throw new UnsupportedApiException("Unexpected body property type.");
                }
                if (bytes.Length > bodyLimit)
                {
                    throw new InvalidDataException("Body property exceeds configured limit.");
                }
                WriteBytes(path, bytes);
                present = true;
                return path;
            }
            string error;
            // Errors are keyed by the property id in the tag's upper 16 bits. The two listed
            // strings, one 32-bit value written signed and unsigned, mean the property is simply
            // absent; any other recorded error throws.
            if (props.Errors.TryGetValue(tag >> 16, out error) && error != "-2147221233" && error != "2147746063")
            {
                throw new IOException("Body property could not be read: tag=" + tag.ToString("x8") + " error=" + error);
            }
            return null;
        }

        public static void WriteBytes(string path, byte[] bytes)
        {
            using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
        }

        private string Charset(string html, int codePage)
        {
            var bytes = new byte[8192];
            int count;
            using (var source = File.OpenRead(html))
            {
                count = source.Read(bytes, 0, bytes.Length);
            }
            // Only the first 8192 bytes are scanned, read as ASCII, for a declaration such as
            // charset="windows-1252", which yields windows-1252.
            var match = Regex.Match(Encoding.ASCII.GetString(bytes, 0, count), "charset\\s*=\\s*[\"']?([A-Za-z0-9._-]+)",
                RegexOptions.IgnoreCase);
            if (match.Success) return match.Groups[1].Value;
            try
            {
                // Without a declaration, the message code page is mapped to its web name, with 0
                // treated as 65001; an unknown code page falls back to utf-8.
                return Encoding.GetEncoding(codePage == 0 ? 65001 : codePage).WebName;
            }
            catch (ArgumentException)
            {
                return "utf-8";
            }
        }

        /// <summary>
        /// Every envelope property that Write reads from its bag is in this list, fetched in a
        /// single Props call.
        /// </summary>
        private static readonly uint[] EnvelopeTags = {
            0x001A001F, 0x0037001F, 0x1035001F, 0x0C1A001F, 0x0C1F001F, 0x0C1E001F,
            0x5D01001F, 0x0065001F, 0x0064001F, 0x0076001F, 0x5D02001F, 0x00390040,
            0x0E060040, 0x30070040, 0x30080040, 0x0E070003, 0x0E080003, 0x3FDE0003, 0x0E1B000B
        };

        public Dictionary<string, object> Write(object message, string output, string sourceKey, int depth)
        {
            // Each embedded message calls Write with depth + 1, so nesting stops once depth passes
            // 16.
            if (depth > 16)
            {
                throw new InvalidDataException("Embedded message depth exceeds 16.");
            }
            pulse();
            var props = api.Props(message, EnvelopeTags);
            // A blank message class is treated as a failed read, so the message is rejected rather
            // than written as an empty file.
            if (string.IsNullOrWhiteSpace(props.Text(0x001A001F)))
            {
                throw new InvalidDataException("Message class unavailable; refusing to publish an unverified empty message.");
            }
            var warnings = new List<string>();
            var recipientsOut = new List<object>();
            var headers = new Dictionary<string, List<string>>();
            object table = null;
            try
            {
                table = api.Call(message, "GetRecipientTable");
                api.Columns(table, 0x0C150003U, 0x3001001FU, 0x3003001FU, 0x3002001FU, 0x39FE001FU);
                while (true)
                {
                    pulse();
                    // Rows arrive in batches of up to 100 until an empty batch ends the loop; the
                    // finally block releases the table even if a read throws.
                    var rows = api.Rows(table, 100);
                    if (rows.Count == 0) break;
                    foreach (PropertyBag row in rows)
                    {
                        // The low four bits of the recipient type pick the header: 2 gives Cc, 3
                        // gives Bcc, and anything else gives To, including the default 1 used when
                        // the value is missing.
                        int type = row.Number(0x0C150003U, 1) & 15;
                        string role = type == 2 ? "Cc" : type == 3 ? "Bcc" : "To";
                        string name = row.Text(0x3001001F);
                        string address = Smtp(row, 0x39FE001F, 0x3003001F, 0x3002001F);
                        if (address.Length == 0 && row.Text(0x3003001F).Length > 0)
                        {
                            warnings.Add("recipient SMTP unavailable; legacy address retained in metadata");
                        }
                        recipientsOut.Add(new Dictionary<string, object> {
                            { "role", role.ToLowerInvariant() }, { "name", name },
                            { "email", address }, { "address_type", row.Text(0x3002001F) },
                            { "legacy_address", row.Text(0x3003001F) } });
                        // The role's list is created even when the address is empty; a role with
                        // no entries is skipped when headers are written.
                        List<string> values;
                        if (!headers.TryGetValue(role, out values))
                        {
                            values = new List<string>();
                            headers[role] = values;
                        }
                        if (address.Length > 0) values.Add(Address(name, address));
                    }
                }
            }
            finally
            {
                MapiAdapter.Dispose(table);
            }

            var bodies = new List<MimePart>();
            bool present;
            // Plain text and RTF go straight into the alternatives list. HTML is held back because
            // inline attachments found later decide whether it must be wrapped in
            // multipart/related.
            string plainPath = Body(message, 0x1000001F, true, out present);
            if (present) bodies.Add(new MimePart { ContentType = "text/plain; charset=utf-8", File = plainPath });
            string htmlPath = Body(message, 0x10130102, false, out present);
            MimePart html = present ? new MimePart { ContentType = "text/html; charset=" + Charset(htmlPath, props.Number(0x3FDE0003, 65001)), File = htmlPath } : null;
            string rtfPath = Body(message, 0x10090102, false, out present);
            if (present)
            {
                string target = FileName(".rtf");
                // The compressed RTF file is read whole and decoded under the same byte cap, and
                // the decoded bytes get their own file.
                WriteBytes(target, Rtf.Decode(File.ReadAllBytes(rtfPath), bodyLimit));
                bodies.Add(new MimePart { ContentType = "text/rtf", File = target });
            }

            var attachments = new List<MimePart>();
            var inline = new List<MimePart>();
            var attachmentsOut = new List<object>();
            table = null;
            try
            {
                table = api.Call(message, "GetAttachmentTable");
                api.Columns(table, 0x0E210003U);
                while (true)
                {
                    pulse();
                    var rows = api.Rows(table, 100);
                    if (rows.Count == 0) break;
                    foreach (PropertyBag row in rows)
                    {
                        int number = row.Number(0x0E210003U, -1);
                        // A row without an attachment number cannot be opened, so the whole
                        // message fails.
                        if (number < 0) throw new InvalidDataException("Attachment number missing.");
                        object attachment = null;
                        try
                        {
                            pulse();
                            attachment = api.OpenAttach(message, number);
                            PropertyBag info = api.Props(attachment, 0x37050003, 0x3707001F, 0x3704001F,
                                0x370E001F, 0x3712001F, 0x7FFE000B, 0x370B0003);
                        int method = info.Number(0x37050003, -1);
                        string name = info.Text(0x3707001F);
                        if (name.Length == 0) name = info.Text(0x3704001F);
                        if (name.Length == 0) name = "attachment-" + number;
                        // Method 5 marks an embedded message; the recursive Write below writes its
                        // converted MIME file to this target.
                        string target = FileName(method == 5 ? ".eml" : ".attachment");
                        var part = new MimePart { Name = name, File = target, ContentId = Clean(info.Text(0x3712001F)).Trim('<', '>') };
                        var attachmentOut = new Dictionary<string, object> { { "number", number }, { "method", method }, { "name", name },
                            { "content_id", part.ContentId }, { "file", Path.GetFileName(target) } };
                        if (method == 5)
                        {
                            object embedded = null;
                            try
                            {
                                embedded = api.Embedded(attachment);
                                if (embedded == null) throw new IOException("Embedded message unavailable.");
                                // The source key is extended with the attachment number, so the
                                // nested message's multipart boundaries differ from this one's.
                                attachmentOut["embedded"] = Write(embedded, target, sourceKey + "|attachment=" + number, depth + 1);
                            }
                            finally
                            {
                                MapiAdapter.Dispose(embedded);
                            }
                            part.Embedded = true;
                            part.ContentType = "message/rfc822";
                        }
                        else if (method == 1 || method == 6)
                        {
                            pulse();
                            // Methods 1 and 6 carry data in a stream that is copied with no size
                            // cap; any other method throws and fails the whole message.
                            using (Stream source = api.TryStream(attachment, 0x37010102))
                            {
                                if (source == null)
                                    throw new UnsupportedApiException("Attachment data stream unavailable; message NOT checkpointed. Attachment method=" + method);
                                using (var file = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { Copy(source, file, 0); file.Flush(true); }
                            }
                            string media = Clean(info.Text(0x370E001F));
                            // The provider's media type is used only if it looks like type/subtype
                            // made of token characters; otherwise application/octet-stream.
                            part.ContentType = Regex.IsMatch(media, "^[A-Za-z0-9!#$&^_.+-]+/[A-Za-z0-9!#$&^_.+-]+$") ? media : "application/octet-stream";
                            if (method == 6) warnings.Add("OLE attachment preserved as provider-supplied binary; no OLE-to-file conversion");
                        }
                        else throw new UnsupportedApiException("External/unsupported attachment method=" + method + "; message NOT checkpointed.");
                        // A part goes inline only when it has a Content-ID and an HTML body exists
                        // to reference it; otherwise it becomes an ordinary attachment.
                        part.Inline = part.ContentId.Length > 0 && html != null;
                        if (part.Inline) inline.Add(part); else attachments.Add(part);
                        attachmentsOut.Add(attachmentOut);
                        }
                        finally
                        {
                            MapiAdapter.Dispose(attachment);
                        }
                    }
                }
            }
            finally
            {
                MapiAdapter.Dispose(table);
            }

            if (html != null)
            {
                // With inline parts, the HTML and those parts together form one multipart/related
                // alternative.
                if (inline.Count > 0)
                {
                    MimePart related = Multipart("related", sourceKey + "related");
                    related.Children.Add(html); related.Children.AddRange(inline); bodies.Add(related);
                }
                else bodies.Add(html);
            }
            // An empty text/plain part makes sure the tree has a root even when no body was found.
            if (bodies.Count == 0)
            {
                string target = FileName(".txt");
                WriteBytes(target, new byte[0]);
                bodies.Add(new MimePart { ContentType = "text/plain; charset=utf-8", File = target });
            }
            // A single body stands alone as the root; several become children of
            // multipart/alternative in the order plain, RTF, HTML.
            MimePart root = bodies.Count == 1 ? bodies[0] : Multipart("alternative", sourceKey + "alternative");
            if (bodies.Count > 1) root.Children.AddRange(bodies);
            // Attachments wrap the body root in multipart/mixed, with the body as its first child.
            if (attachments.Count > 0)
            {
                MimePart mixed = Multipart("mixed", sourceKey + "mixed");
                mixed.Children.Add(root); mixed.Children.AddRange(attachments); root = mixed;
            }

            string senderAddress = Smtp(props, 0x5D01001F, 0x0C1F001F, 0x0C1E001F);
            if (senderAddress.Length == 0 && props.Text(0x0C1F001F).Length > 0)
                warnings.Add("sender SMTP unavailable; legacy address retained in metadata");
            // CreateNew makes an existing output file throw rather than be overwritten.
            using (var file = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // From is written only when an SMTP address exists; otherwise a warning records
                // that it was left out.
                if (senderAddress.Length > 0) Text(file, "From: " + Address(props.Text(0x0C1A001F), senderAddress) + "\r\n");
                else warnings.Add("From header omitted: no SMTP address; sender properties retained in metadata");
                foreach (var group in headers)
                {
                    // Addresses within one header are folded across lines with a comma, CRLF and a
                    // space.
                    if (group.Value.Count > 0) Text(file, group.Key + ": " + string.Join(",\r\n ", group.Value.ToArray()) + "\r\n");
                }
                // Subject is always written, even when it is empty.
                Text(file, "Subject: " + Encoded(props.Text(0x0037001F)) + "\r\n");
                string date = Date(props.Get(0x00390040));
                // The first date property is preferred, and the second is used only when the first
                // gives no DateTime.
                if (date.Length == 0) date = Date(props.Get(0x0E060040));
                if (date.Length > 0) Text(file, "Date: " + date + "\r\n");
                string messageId = Clean(props.Text(0x1035001F));
                // The message id is copied only when it is a single bracketed local@domain token
                // with no whitespace.
                if (Regex.IsMatch(messageId, "^<[^<>\\s]+@[^<>\\s]+>$")) Text(file, "Message-ID: " + messageId + "\r\n");
                Text(file, "MIME-Version: 1.0\r\n");
                WritePart(file, root);
                file.Flush(true);
            }
            // The metadata keeps raw property text, unlike the cleaned and encoded header values
            // above.
            return new Dictionary<string, object> {
                { "message_class", props.Text(0x001A001F) }, { "subject", props.Text(0x0037001F) },
                { "internet_message_id", props.Text(0x1035001F) },
                { "sender", new Dictionary<string, object> { { "name", props.Text(0x0C1A001F) }, { "email", senderAddress }, { "legacy_address", props.Text(0x0C1F001F) } } },
                { "recipients", recipientsOut }, { "attachments", attachmentsOut }, { "synthetic_eml", true }, { "warnings", warnings },
                { "message_flags", props.Number(0x0E070003, 0) }, { "message_size", props.Number(0x0E080003, 0) },
                { "received", Iso(props.Get(0x0E060040)) }, { "submitted", Iso(props.Get(0x00390040)) },
                { "created", Iso(props.Get(0x30070040)) }, { "modified", Iso(props.Get(0x30080040)) }
            };
        }

        private static string Iso(object value)
        {
            return value is DateTime ? ((DateTime)value).ToString("o") : string.Empty;
        }

        private static MimePart Multipart(string kind, string key)
        {
            // The boundary depends only on the key, so the same source key reproduces it.
            // Substring throws if the hash is shorter than 40 characters.
            return new MimePart { ContentType = "multipart/" + kind, Boundary = "alrobex_" + JsonIo.Hash(key).Substring(0, 40) };
        }

        private static void Text(Stream output, string text)
        {
            // Encoding.ASCII turns any non-ASCII character into a question mark, so headers must
            // already be reduced to ASCII.
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
        }

        public void WritePart(Stream output, MimePart part)
        {
            string content = part.ContentType;
            if (part.Children.Count > 0) content += "; boundary=\"" + part.Boundary + "\"";
            Text(output, "Content-Type: " + content + "\r\n");
            if (!string.IsNullOrEmpty(part.Name))
            {
                // The name is percent-encoded as UTF-8 and split into RFC 2231 continuation
                // parameters filename*0*, filename*1* and so on, with the charset prefix on the
                // first only.
                string escaped = Uri.EscapeDataString(Clean(part.Name));
                Text(output, "Content-Disposition: " + (part.Inline ? "inline" : "attachment") + ";\r\n");
                var chunks = new List<string>();
                var continuation = new StringBuilder();
                for (int i = 0; i < escaped.Length; )
                {
                    // A percent triplet moves as one unit, so no chunk splits an escape, and
                    // chunks hold at most 48 characters; a 60-letter ASCII name gives chunks of 48
                    // and 12.
                    int width = escaped[i] == '%' ? 3 : 1;
                    if (continuation.Length + width > 48)
                    {
                        chunks.Add(continuation.ToString());
                        continuation.Clear();
                    }
                    continuation.Append(escaped.Substring(i, width));
                    i += width;
                }
                if (continuation.Length > 0)
                {
                    chunks.Add(continuation.ToString());
                }
                for (int i = 0; i < chunks.Count; i++)
                {
                    // Each chunk sits on its own folded line, and all but the last end with a
                    // semicolon.
                    Text(output, " filename*" + i + "*=" + (i == 0 ? "utf-8''" : string.Empty) + chunks[i] + (i + 1 < chunks.Count ? ";" : string.Empty) + "\r\n");
                }
            }
            if (!string.IsNullOrEmpty(part.ContentId)) Text(output, "Content-ID: <" + part.ContentId + ">\r\n");
            if (part.Children.Count > 0)
            {
                // Each child is preceded by the boundary delimiter and followed by CRLF, and the
                // closing delimiter ends with two hyphens.
                Text(output, "\r\n");
                foreach (MimePart child in part.Children)
                {
                    Text(output, "--" + part.Boundary + "\r\n");
                    WritePart(output, child);
                    Text(output, "\r\n");
                }
                Text(output, "--" + part.Boundary + "--\r\n");
            }
            else
            {
                // Embedded messages are copied as raw 8bit bytes with no cap; every other leaf is
                // base64.
                Text(output, "Content-Transfer-Encoding: " + (part.Embedded ? "8bit" : "base64") + "\r\n\r\n");
                using (var source = File.OpenRead(part.File))
                {
                    if (part.Embedded) Copy(source, output, 0);
                    else
                    {
                        // 58368 is 1024 times 57, and 57 bytes encode to exactly one 76-character
                        // base64 line. Each full buffer therefore ends on a line boundary, keeping
                        // lines aligned across chunks.
                        byte[] buffer = new byte[58368];
                        int read;
                        // Fill returns a short count only at end of stream, so only the final
                        // chunk can end mid-line.
                        while ((read = Fill(source, buffer)) > 0)
                        {
                            Text(output, Convert.ToBase64String(buffer, 0, read, Base64FormattingOptions.InsertLineBreaks) + "\r\n");
                            pulse();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps reading until the buffer is full or Read returns 0, since a single Read may return
        /// fewer bytes than asked.
        /// </summary>
        private static int Fill(Stream input, byte[] buffer)
        {
            int offset = 0, got;
            while (offset < buffer.Length && (got = input.Read(buffer, offset, buffer.Length - offset)) > 0) offset += got;
            return offset;
        }
    }
}
