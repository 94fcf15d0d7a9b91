/*
 * Exports the e-mail messages of one mailbox in a recovery database: it opens the mailbox through
 * the MAPI adapter, walks the folder tree depth-first, and writes each IPM.Note message as a MIME
 * file with JSON metadata into a durable store. Run opens the mailbox and its root folder. Walk
 * reads each folder's contents tables, then recurses into child folders from the hierarchy table.
 * Item checks resume state, writes the message and publishes it. Counters in the shared Result
 * track progress and decide the final status. Transient errors propagate so the whole run can be
 * retried, while other folder and item failures are recorded and counted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Elrirex.Rdb
{
    public sealed class Exporter
    {
        /// <summary>
        /// MAPI property tags, whose low 16 bits give the value type: binary for the entry ID,
        /// Unicode string for class and display name, and 32-bit integer for folder type.
        /// </summary>
        private const uint PropEntryId = 0x0FFF0102;
        private const uint PropMessageClass = 0x001A001F;
        private const uint PropDisplayName = 0x3001001F;
        private const uint PropFolderType = 0x36010003;

        private readonly MapiAdapter api;
        private readonly Job job;
        private readonly DurableStore output;
        private readonly Progress progress;
        private readonly Result result;
        /// <summary>
        /// Holds the folder IDs already walked in this run, so a folder reached twice is skipped
        /// rather than exported again or looped over.
        /// </summary>
        private readonly HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Set in Run and used by Walk and Item to open folders and messages by entry ID; it is
        /// disposed when Run ends.
        /// </summary>
        private object mailbox;

        public Exporter(MapiAdapter adapter, Job value, DurableStore store, Progress live)
        {
            api = adapter; job = value; output = store; progress = live;
            result = new Result { MailboxGuid = job.MailboxGuid, ExchangeLine = job.ExchangeLine };
        }

        /// <summary>
        /// Both GUIDs are normalized to the hyphenated "D" form, so folder and item keys stay the
        /// same however the job spelled them.
        /// </summary>
        private string Prefix => Guid.Parse(job.DatabaseGuid).ToString("D") + "|" + Guid.Parse(job.MailboxGuid).ToString("D");
        /// <summary>
        /// Zero MaxMessages means no limit. For example, with MaxMessages 100, 40 resumed and 60
        /// saved gives 100, so every loop stops at its next check.
        /// </summary>
        private bool Limited => job.MaxMessages > 0 && result.Saved + result.Resumed >= job.MaxMessages;

        public Result Run()
        {
            progress.Operation("", "startup", "open-recovery-mailbox");
            try
            {
                mailbox = api.OpenMailbox(job.ServerDn, job.ServerFqdn, job.AdminLegacyDn,
                    Guid.Parse(job.MailboxGuid), Guid.Parse(job.DatabaseGuid), progress.Tick);

                // The identity check runs only when the provider exposes a Guid member; otherwise
                // it is skipped.
                object actual = MapiAdapter.Member(mailbox, "MailboxGuid");
                if (actual is Guid && (Guid)actual != Guid.Parse(job.MailboxGuid))
                    throw new InvalidDataException("Opened mailbox GUID differs from requested RDB mailbox.");

                object root = null;
                try
                {
                    progress.Operation("", "startup", "open-root");
                    root = api.OpenEntry(mailbox, null, true);
                    Walk(root, "/", "root", 0);
                }
                finally { MapiAdapter.Dispose(root); }
                // Any error or exclusion makes the run partial even when the limit was reached, so
                // "limited" is reported only for an otherwise clean run.
                result.Status = result.ItemErrors + result.FolderErrors + result.Excluded > 0 ? "partial" :
                    (Limited ? "limited" : "complete");
                return result;
            }
            finally
            {
                MapiAdapter.Dispose(mailbox);
                result.FinishedUtc = DateTime.UtcNow.ToString("o");
            }
        }

        /// <summary>
        /// Normal views call the parameterless method. Other views look for public overloads with
        /// that name whose first parameter is an enum, trying those with the fewest parameters
        /// first. Each is passed the first matching flag its enum defines. If no overload has the
        /// flag, the thrown UnsupportedApiException is rethrown by Walk and ends the run.
        /// </summary>
        private object Table(object folder, string name, string view)
        {
            if (view == "normal") return api.Call(folder, name);
            MethodInfo[] candidates = folder.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public)
                .Where(m => m.Name == name && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType.IsEnum)
                .OrderBy(m => m.GetParameters().Length).ToArray();
            foreach (MethodInfo method in candidates)
            {
                Type flags = method.GetParameters()[0].ParameterType; object value;
                try
                {
                    // Flag tries the alternate member names in order; an UnsupportedApiException
                    // means this enum has none of them, so the next overload is tried.
                    value = view == "associated"
                        ? MapiAdapter.Flag(flags, "Associated", "AssociatedContents")
                        : MapiAdapter.Flag(flags, "SoftDeletes", "SoftDeleted", "ShowSoftDeletes");
                }
                catch (UnsupportedApiException) { continue; }
                return api.Call(folder, name, value);
            }
            throw new UnsupportedApiException("Requested " + view + " view not available in " + name + " flags.");
        }

        private void Walk(object folder, string path, string folderId, int depth)
        {
            if (Limited) return;
            if (depth > 256) throw new InvalidDataException("Folder depth exceeds 256.");
            // This first key uses the ID passed in by the caller, so progress can be reported
            // before the folder's own entry ID has been read.
            string folderKey = "folder|" + Prefix + "|" + folderId;
            progress.Operation(folderKey, "folder", "folder-properties");
            PropertyBag meta = api.Props(folder, PropFolderType, PropEntryId);
            byte[] folderEntry = meta.Bytes(PropEntryId);
            // The folder's own entry ID in hex replaces the passed ID when present; the root,
            // passed as "root", gets its real ID this way.
            if (folderEntry != null && folderEntry.Length > 0) folderId = JsonIo.Hex(folderEntry);
            folderKey = "folder|" + Prefix + "|" + folderId;
            // The visited and exclusion checks use the final ID, so a folder matches the same key
            // whether it was reached from the root or from a hierarchy row.
            if (!visited.Add(folderId)) return;
            if (output.Exclusions.Contains(folderKey)) { result.Excluded++; return; }
            result.Folders++;
            // A folder of type 2 is counted, but neither its contents nor its children are read. A
            // missing type defaults to 1, so such a folder is walked.
            if (meta.Number(PropFolderType, 1) == 2) return;

            List<string> views = new List<string> { "normal" };
            if (job.IncludeAssociated) views.Add("associated");
            if (job.IncludeSoftDeleted) views.Add("soft-deleted");
            foreach (string view in views)
            {
                if (Limited) return;
                object table = null;
                try
                {
                    progress.Operation(folderKey, "folder", "contents-table " + view);
                    table = Table(folder, "GetContentsTable", view);
                    api.Columns(table, PropEntryId, PropMessageClass);
                    // Rows returns up to BatchSize rows per call and an empty list at the end. The
                    // limit is checked before each batch and before each row.
                    while (!Limited)
                    {
                        progress.Operation(folderKey, "folder", "query-contents " + view);
                        List<PropertyBag> rows = api.Rows(table, job.BatchSize);
                        if (rows.Count == 0) break;
                        foreach (PropertyBag row in rows)
                        {
                            if (Limited) break;
                            byte[] entry = row.Bytes(PropEntryId);
                            if (entry == null || entry.Length == 0)
                                throw new InvalidDataException("Message EntryID missing in contents table.");
                            string messageClass = row.Text(PropMessageClass);
                            // A row with an empty class still goes to Item, which reads the class
                            // from the opened message.
                            if (messageClass.Length > 0 && !messageClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase))
                            {
                                result.NonMail++;
                                continue;
                            }
                            Item(entry, path, folderId, view);
                        }
                    }
                }
                catch (UnsupportedApiException) { throw; }
                catch (Exception exception)
                {
                    // Transient errors end the run as retryable. Any other failure in one view is
                    // recorded, and the remaining views and the hierarchy are still processed.
                    if (MapiAdapter.IsTransient(exception)) throw;
                    result.FolderErrors++;
                    output.Error(folderKey, "contents-table " + view, exception);
                }
                finally { MapiAdapter.Dispose(table); }
            }

            if (Limited) return;
            object hierarchy = null;
            try
            {
                progress.Operation(folderKey, "folder", "hierarchy-table");
                hierarchy = api.Call(folder, "GetHierarchyTable");
                api.Columns(hierarchy, PropEntryId, PropDisplayName, PropFolderType);
                while (!Limited)
                {
                    progress.Operation(folderKey, "folder", "query-hierarchy");
                    List<PropertyBag> rows = api.Rows(hierarchy, job.BatchSize);
                    if (rows.Count == 0) break;
                    foreach (PropertyBag row in rows)
                    {
                        if (Limited) break;
                        // Skipping type 2 here avoids opening folders that Walk would not read
                        // anyway.
                        if (row.Number(PropFolderType, 1) == 2) continue;
                        byte[] entry = row.Bytes(PropEntryId);
                        if (entry == null || entry.Length == 0)
                            throw new InvalidDataException("Folder EntryID missing in hierarchy.");
                        string childId = JsonIo.Hex(entry);
                        string childKey = "folder|" + Prefix + "|" + childId;
                        object child = null;
                        try
                        {
                            progress.Operation(childKey, "folder", "open-folder");
                            child = api.OpenEntry(mailbox, entry, true);
                            // Paths join with one slash: "/" plus child "A" gives "/A", and "/A"
                            // plus "B" gives "/A/B".
                            Walk(child, path.TrimEnd('/') + "/" + row.Text(PropDisplayName), childId, depth + 1);
                        }
                        catch (UnsupportedApiException) { throw; }
                        catch (Exception exception)
                        {
                            // A failing child is recorded under its own key, and its siblings are
                            // still walked.
                            if (MapiAdapter.IsTransient(exception)) throw;
                            result.FolderErrors++;
                            output.Error(childKey, "folder", exception);
                        }
                        finally { MapiAdapter.Dispose(child); }
                    }
                }
            }
            catch (UnsupportedApiException) { throw; }
            catch (Exception exception)
            {
                if (MapiAdapter.IsTransient(exception)) throw;
                result.FolderErrors++;
                output.Error(folderKey, "hierarchy", exception);
            }
            finally { MapiAdapter.Dispose(hierarchy); }
        }

        private void Item(byte[] entry, string path, string folderId, string view)
        {
            string entryHex = JsonIo.Hex(entry);
            // The view is part of the key, so the same entry seen in the normal and soft-deleted
            // views is resumed, excluded and published as two separate items.
            string key = "item|" + Prefix + "|" + folderId + "|" + entryHex + "|" + view;
            result.Seen++;
            progress.Operation(key, "item", "resume-check");
            // An item already done, or whose earlier publish can still be recovered, counts as
            // resumed and is not reopened; this check comes before exclusions.
            if (output.IsDone(key) || output.RecoverPublished(key)) { result.Resumed++; return; }
            if (output.Exclusions.Contains(key)) { result.Excluded++; return; }

            object message = null;
            try
            {
                progress.Operation(key, "item", "open-message");
                message = api.OpenEntry(mailbox, entry, false);
                PropertyBag bag = api.Props(message, PropMessageClass);
                string messageClass = bag.Text(PropMessageClass);
                // The class is checked again from the message itself, which catches rows whose
                // table class was empty.
                if (messageClass.Length > 0 && !messageClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase))
                {
                    result.NonMail++;
                    return;
                }

                // The temporary folder holds message.eml and anything else the writer produces;
                // Publish takes that folder together with the metadata under this key.
                string workingFolder = output.Temporary();
                progress.Operation(key, "item", "read-and-write-mime");
                MimeWriter writer = new MimeWriter(api, workingFolder, job.MaxBodyMiB, progress.Tick);
                Dictionary<string, object> writeResult =
                    writer.Write(message, Path.Combine(workingFolder, "message.eml"), key, 0);

                Dictionary<string, object> identity = new Dictionary<string, object> {
                    { "container_kind", "rdb" },
                    { "server", job.ServerFqdn },
                    { "database_guid", job.DatabaseGuid },
                    { "mailbox_guid", job.MailboxGuid },
                    { "mailbox_name", job.MailboxName },
                    { "folder_path", path },
                    { "folder_entry_id", folderId },
                    { "entry_id_hex", entryHex },
                    { "view", view }
                };
                Dictionary<string, object> metadata = new Dictionary<string, object> {
                    { "source", identity },
                    { "item", writeResult },
                    { "provenance", new Dictionary<string, object> {
                        { "parser", "elrirex-rdb-server" },
                        { "parser_version", Worker.Version },
                        { "exchange_line", job.ExchangeLine },
                        { "provider", api.Assembly.GetName().FullName },
                        { "synthetic_eml", true },
                        { "source_was_modified", false }
                    }}
                };

                progress.Operation(key, "item", "publish-and-checkpoint");
                // Saved is incremented only after Publish returns, so an item that fails to
                // publish is not counted toward the limit.
                output.Publish(key, workingFolder, metadata);
                result.Saved++;
                Console.WriteLine("saved=" + result.Saved + " resumed=" + result.Resumed + " errors=" + result.ItemErrors +
                    " mailbox=" + job.MailboxGuid);
            }
            catch (UnsupportedApiException exception)
            {
                // Only the two attachment failures that start with these messages are recorded as
                // item errors; any other UnsupportedApiException aborts the run.
                if (!exception.Message.StartsWith("External/unsupported attachment") &&
                    !exception.Message.StartsWith("Attachment data stream"))
                    throw;
                result.ItemErrors++;
                output.Error(key, "item", exception);
            }
            catch (Exception exception)
            {
                if (MapiAdapter.IsTransient(exception)) throw;
                result.ItemErrors++;
                output.Error(key, "item", exception);
            }
            finally { MapiAdapter.Dispose(message); }
        }
    }
}
