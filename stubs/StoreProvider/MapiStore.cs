// Stand-in for Exchange's StoreProvider (Microsoft.Exchange.StoreProvider.dll), written from the worker's
// calls and not Microsoft's code. It serves a Recovery Database mailbox from the JSON file
// rdb/<database guid>/<mailbox guid>.json beside this DLL; the README gives the file's format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Microsoft.Mapi
{
    public enum PropTag : uint { }

    [Flags] public enum OpenStoreFlag { None = 0, UseAdminPrivilege = 1, NoMail = 2, OverrideHomeMdb = 4 }

    [Flags] public enum ContentsTableFlags { None = 0, Associated = 1, ShowSoftDeletes = 2 }

    public sealed class NotFoundException : Exception { public NotFoundException(string message) : base(message) { } }

    public sealed class PropValue
    {
        public PropValue(PropTag tag, object value) { PropTag = tag; Value = value; }
        public PropTag PropTag { get; private set; }
        public object Value { get; private set; }
    }

    public class MapiProp
    {
        internal const uint EntryId = 0x0FFF0102;
        internal readonly Dictionary<uint, object> Props = new Dictionary<uint, object>();

        internal MapiProp(Dictionary<string, object> props)
        {
            foreach (var pair in props ?? new Dictionary<string, object>())
            {
                uint tag = uint.Parse(pair.Key, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                switch (tag & 0xFFFF)
                {
                    case 0x0003: Props[tag] = Convert.ToInt32(pair.Value, CultureInfo.InvariantCulture); break;
                    case 0x000B: Props[tag] = Convert.ToBoolean(pair.Value, CultureInfo.InvariantCulture); break;
                    case 0x001F: Props[tag] = (string)pair.Value; break;
                    case 0x0040: Props[tag] = DateTime.Parse((string)pair.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal); break;
                    case 0x0102: Props[tag] = Convert.FromBase64String((string)pair.Value); break;
                    default: throw new InvalidDataException("Unsupported property type: " + pair.Key);
                }
            }
        }

        public PropValue[] GetProps(PropTag[] tags)
        {
            return tags.Select(tag => { object value; return Props.TryGetValue((uint)tag, out value) ? new PropValue(tag, value)
                : new PropValue((PropTag)((uint)tag & 0xFFFF0000 | 0x000A), unchecked((int)0x8004010F)); }).ToArray();
        }

        public Stream OpenStream(PropTag tag)
        {
            object value;
            if (!Props.TryGetValue((uint)tag, out value)) throw new NotFoundException("Property not found: " + ((uint)tag).ToString("X8"));
            return new MemoryStream(value is string ? Encoding.Unicode.GetBytes((string)value) : (byte[])value, false);
        }
    }

    public sealed class MapiFolder : MapiProp
    {
        internal readonly List<MapiProp> Folders = new List<MapiProp>(), Messages = new List<MapiProp>(),
            Associated = new List<MapiProp>(), Deleted = new List<MapiProp>();
        internal MapiFolder(Dictionary<string, object> props) : base(props) { }

        public MapiTable GetContentsTable(ContentsTableFlags flags)
        {
            return new MapiTable((flags & ContentsTableFlags.Associated) != 0 ? Associated : (flags & ContentsTableFlags.ShowSoftDeletes) != 0 ? Deleted : Messages);
        }

        public MapiTable GetHierarchyTable() { return new MapiTable(Folders); }
    }

    public sealed class MapiMessage : MapiProp
    {
        internal readonly List<MapiProp> Recipients = new List<MapiProp>(), Attachments = new List<MapiProp>();
        internal MapiMessage(Dictionary<string, object> props) : base(props) { }

        public MapiTable GetRecipientTable() { return new MapiTable(Recipients); }
        public MapiTable GetAttachmentTable() { return new MapiTable(Attachments); }

        public MapiAttach OpenAttach(int number)
        {
            if (number < 0 || number >= Attachments.Count) throw new NotFoundException("Attachment not found: " + number);
            return (MapiAttach)Attachments[number];
        }
    }

    public sealed class MapiAttach : MapiProp
    {
        internal MapiMessage Embedded;
        internal MapiAttach(Dictionary<string, object> props) : base(props) { }

        public MapiMessage OpenEmbeddedMessage()
        {
            if (Embedded == null) throw new NotFoundException("Attachment holds no embedded message.");
            return Embedded;
        }
    }

    public sealed class MapiTable
    {
        private readonly List<MapiProp> rows;
        private PropTag[] columns = new PropTag[0];
        private int position;
        internal MapiTable(List<MapiProp> source) { rows = source; }

        public void SetColumns(PropTag[] tags) { columns = tags; }

        public PropValue[][] QueryRows(int count)
        {
            PropValue[][] batch = rows.Skip(position).Take(count).Select(row => row.GetProps(columns)).ToArray();
            position += batch.Length;
            return batch;
        }
    }

    public sealed class MapiStore
    {
        private readonly Dictionary<string, MapiProp> entries = new Dictionary<string, MapiProp>(StringComparer.Ordinal);
        private readonly MapiFolder root;
        public Guid MailboxGuid { get; private set; }

        private MapiStore(Guid mailboxGuid, Dictionary<string, object> data)
        {
            MailboxGuid = mailboxGuid;
            root = Folder(data, "root");
        }

        /// <summary>
        /// Only UseAdminPrivilege is checked here. serverDn, userDn and the other flags have no
        /// effect in this stub, whereas the real provider uses the server and user names to
        /// connect.
        /// </summary>
        public static MapiStore OpenMailbox(string serverDn, string userDn, Guid mailboxGuid, Guid mdbGuid, OpenStoreFlag storeFlags)
        {
            if ((storeFlags & OpenStoreFlag.UseAdminPrivilege) == 0) throw new UnauthorizedAccessException("A Recovery Database mailbox opens only with UseAdminPrivilege.");
            string path = Path.Combine(Path.GetDirectoryName(new Uri(typeof(MapiStore).Assembly.CodeBase).LocalPath), "rdb", mdbGuid.ToString("D"), mailboxGuid.ToString("D") + ".json");
            if (!File.Exists(path)) throw new NotFoundException("Mailbox " + mailboxGuid + " not found in database " + mdbGuid + ".");
            var data = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;
            if (data == null) throw new InvalidDataException("Mailbox file holds no JSON object: " + path);
            return new MapiStore(mailboxGuid, data);
        }

        public MapiProp OpenEntry(byte[] entryId)
        {
            if (entryId == null) return root;
            MapiProp found;
            if (!entries.TryGetValue(Convert.ToBase64String(entryId), out found)) throw new NotFoundException("Entry not found.");
            return found;
        }

        private static IEnumerable<Dictionary<string, object>> List(Dictionary<string, object> source, string key)
        {
            object value;
            return source.TryGetValue(key, out value) && value is object[] ? ((object[])value).Cast<Dictionary<string, object>>() : new Dictionary<string, object>[0];
        }

        private static Dictionary<string, object> Props(Dictionary<string, object> source)
        {
            object value;
            return source.TryGetValue("props", out value) ? (Dictionary<string, object>)value : null;
        }

        // Entry ids come from each item's place in the file, so every run sees the same ones.
        private T Register<T>(T item, string place) where T : MapiProp
        {
            if (!item.Props.ContainsKey(MapiProp.EntryId)) item.Props[MapiProp.EntryId] = Encoding.ASCII.GetBytes(place);
            entries[Convert.ToBase64String((byte[])item.Props[MapiProp.EntryId])] = item;
            return item;
        }

        private MapiFolder Folder(Dictionary<string, object> source, string place)
        {
            MapiFolder folder = Register(new MapiFolder(Props(source)), place);
            folder.Folders.AddRange(List(source, "folders").Select((child, i) => (MapiProp)Folder(child, place + "/folder-" + i)));
            folder.Messages.AddRange(List(source, "messages").Select((child, i) => (MapiProp)Message(child, place + "/message-" + i)));
            folder.Associated.AddRange(List(source, "associated").Select((child, i) => (MapiProp)Message(child, place + "/associated-" + i)));
            folder.Deleted.AddRange(List(source, "deleted").Select((child, i) => (MapiProp)Message(child, place + "/deleted-" + i)));
            return folder;
        }

        private MapiMessage Message(Dictionary<string, object> source, string place)
        {
            MapiMessage message = Register(new MapiMessage(Props(source)), place);
            message.Recipients.AddRange(List(source, "recipients").Select(row => new MapiProp(row)));
            foreach (var row in List(source, "attachments"))
            {
                var attach = new MapiAttach(Props(row));
                attach.Props[0x0E210003] = message.Attachments.Count;
                if (row.ContainsKey("message")) attach.Embedded = Message((Dictionary<string, object>)row["message"], place + "/attachment-" + message.Attachments.Count);
                message.Attachments.Add(attach);
            }
            return message;
        }
    }
}
