using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Elrirex.Rdb;
using Xunit;

namespace Elrirex.Rdb.Tests
{
    // Runs the export path against the StoreProvider stand-in (stubs/), joined as Worker.Main joins it.
    public class ExportTests
    {
        /// <summary>
        /// These become explicit 0x0FFF0102 entry ids on the Inbox and on the RTF-only mail, so Key
        /// can rebuild their item keys. Every other item gets the place-based id the stub derives
        /// from its position in the file.
        /// </summary>
        static readonly byte[] InboxId = { 0x1B }, RtfMailId = { 0x2B };

        /// <summary>
        /// Takes tag/value pairs and turns each tag into the eight-digit hex key the stub parses,
        /// e.g. 0x0037001FU gives "0037001F". Tags must be boxed uint, hence the U suffixes,
        /// because unboxing a boxed int as uint throws InvalidCastException. Byte arrays are stored
        /// as Base64 strings, which the stub's 0x0102 case decodes again. An odd count of arguments
        /// throws at i + 1.
        /// </summary>
        static Dictionary<string, object> Props(params object[] tagsAndValues)
        {
            var props = new Dictionary<string, object>();
            for (int i = 0; i < tagsAndValues.Length; i += 2)
            {
                object value = tagsAndValues[i + 1];
                props[((uint)tagsAndValues[i]).ToString("X8")] = value is byte[] ? Convert.ToBase64String((byte[])value) : value;
            }
            return props;
        }

        /// <summary>
        /// Every mail gets the same message class and a subject. The extra pairs in more are
        /// appended after them, so a repeated tag in more overwrites the earlier value in Props.
        /// </summary>
        static Dictionary<string, object> Mail(string subject, params object[] more)
        {
            return new Dictionary<string, object> { { "props", Props(new object[] { 0x001A001FU, "IPM.Note", 0x0037001FU, subject }.Concat(more).ToArray()) } };
        }

        static Dictionary<string, object> Folder(string name, params object[] more)
        {
            return new Dictionary<string, object> { { "props", Props(new object[] { 0x3001001FU, name }.Concat(more).ToArray()) } };
        }

        /// <summary>
        /// The five arguments map in order onto five attachment tags. The data tag is always
        /// written, so even an empty array becomes an empty Base64 string.
        /// </summary>
        static Dictionary<string, object> Attachment(int method, string name, string mime, string contentId, byte[] data)
        {
            return new Dictionary<string, object> { { "props", Props(0x37050003U, method, 0x3707001FU, name, 0x370E001FU, mime, 0x3712001FU, contentId, 0x37010102U, data) } };
        }

        // Writes the mailbox file that the stand-in serves; extra mails go into the Inbox.
        static Job Mailbox(params object[] extraInboxMails)
        {
            // This mail carries both a plain and an HTML body, and the HTML refers to cid:logo.
            // Together with the inline logo attachment (content id "logo"), the PDF and the
            // embedded note, this is what the first test needs to find multipart/mixed,
            // alternative and related nested in that order.
            var full = Mail("Grüße aus Köln", 0x0C1A001FU, "Alex Sender", 0x5D01001FU, "alex@elrirex.test", 0x1000001FU, "Hello plain",
                0x10130102U, Encoding.UTF8.GetBytes("<html><body><img src=\"cid:logo\">Hello html</body></html>"),
                0x00390040U, "2026-11-02T09:30:00Z");
            full["recipients"] = new object[] { Props(0x0C150003U, 1, 0x3001001FU, "Bo Reader", 0x39FE001FU, "bo@elrirex.test") };
            // Method 5 together with the "message" key makes the stub attach an embedded message.
            // The export later writes it as message/rfc822 with its own Subject.
            var embedded = Attachment(5, "Inner note", "", "", new byte[0]);
            embedded["message"] = Mail("Inner note", 0x1000001FU, "inner body");
            full["attachments"] = new object[] {
                Attachment(1, "logo.png", "image/png", "logo", new byte[] { 0x89, 0x50, 0x4E, 0x47 }),
                Attachment(1, "report.pdf", "application/pdf", "", Encoding.ASCII.GetBytes("%PDF-1.4 report")),
                embedded };
            var inbox = Folder("Inbox", 0x0FFF0102U, InboxId);
            // The third item is an IPM.Contact with no subject, and the first test counts it as
            // NonMail rather than Saved. Extra mails from the caller go after these three.
            inbox["messages"] = new object[] { full, Mail("Only RTF", 0x0FFF0102U, RtfMailId, 0x10090102U, FormatTests.CompressedRtf),
                new Dictionary<string, object> { { "props", Props(0x001A001FU, "IPM.Contact", 0x3001001FU, "Bo Reader") } } }.Concat(extraInboxMails).ToArray();
            // These two lists live in separate contents tables of the stub. Only the test that
            // sets IncludeAssociated and IncludeSoftDeleted expects them to be exported.
            inbox["associated"] = new object[] { Mail("Associated mail") };
            inbox["deleted"] = new object[] { Mail("Deleted mail") };
            var archive = Folder("Archive");
            archive["messages"] = new object[] { Mail("Archived mail") };
            // Found mail, like Archived mail, sits one level below the Inbox. The first test's
            // count of 3 saved items, with the contact counted as non-mail, leaves room for only
            // one of the two.
            var search = Folder("Finder", 0x36010003U, 2);
            search["messages"] = new object[] { Mail("Found mail") };
            inbox["folders"] = new object[] { archive, search };
            // The root has no "props" key, so the stub's root folder starts with no properties and
            // gets the place-based id "root".
            var root = new Dictionary<string, object> { { "folders", new object[] { inbox } } };

            Job job = WorkerTests.ValidJob(WorkerTests.TempFolder());
            // The stub looks for rdb/<database>/<mailbox>.json beside its own DLL. This works
            // because ValidJob sets InstallBin to the test base directory, the same folder Adapter
            // loads the provider from.
            string file = Path.Combine(job.InstallBin, "rdb", job.DatabaseGuid, job.MailboxGuid + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonIo.Serialize(root));
            return job;
        }

        static MapiAdapter Adapter(Job job)
        {
            // Loads the provider by path, not by reference, so the adapter sees whatever DLL sits
            // in InstallBin. Console.WriteLine becomes the adapter's log sink, and both timeouts
            // are taken from the job.
            Assembly provider = Assembly.LoadFrom(Path.Combine(job.InstallBin, "Microsoft.Exchange.StoreProvider.dll"));
            return new MapiAdapter(provider, Console.WriteLine, job.ConnectionTimeoutSeconds, job.CallTimeoutSeconds);
        }

        static Result Run(Job job)
        {
            // Validate runs first and throws ArgumentException on a bad job, before any folder is
            // created. The store ticks the same Progress object, and the using blocks dispose the
            // store before the adapter.
            Worker.Validate(job);
            Progress live = new Progress(job.StateDirectory);
            using (MapiAdapter api = Adapter(job))
            using (DurableStore store = new DurableStore(job, live.Tick))
                return new Exporter(api, job, store, live).Run();
        }

        static string Root(Job job) { return Path.Combine(job.OutputDirectory, job.DatabaseGuid, job.MailboxGuid); }

        static List<Dictionary<string, object>> Manifest(Job job)
        {
            var rows = new List<Dictionary<string, object>>();
            JsonIo.ReadLines(Path.Combine(Root(job), "manifest.jsonl"), rows.Add);
            return rows;
        }

        /// <summary>
        /// Takes the last matching row, because a later run can append rows for the same subject
        /// and the newest one holds the current bundle path. It throws if no row matches.
        /// </summary>
        static Dictionary<string, object> Row(Job job, string subject)
        {
            return Manifest(job).Last(r => JsonIo.Text((Dictionary<string, object>)r["item"], "subject") == subject);
        }

        /// <summary>
        /// The manifest's bundle value is relative, so it is joined onto the mailbox output root.
        /// </summary>
        static string Bundle(Job job, string subject) { return Path.Combine(Root(job), JsonIo.Text(Row(job, subject), "bundle")); }

        /// <summary>
        /// Rebuilds an item key as "item", database, mailbox, hex Inbox id, hex entry id and the
        /// view, joined by bars. "normal" is the view of the regular contents table, in contrast to
        /// the "associated" and "soft-deleted" endings checked below.
        /// </summary>
        static string Key(Job job, byte[] entry)
        {
            return "item|" + job.DatabaseGuid + "|" + job.MailboxGuid + "|" + JsonIo.Hex(InboxId) + "|" + JsonIo.Hex(entry) + "|normal";
        }

        [Fact]
        public void ExportWritesBundlesManifestAndCheckpoint()
        {
            Job job = Mailbox();
            Result result = Run(job);
            Assert.Equal("complete", result.Status);
            // Three saved items means both Inbox mails and one subfolder mail, with the contact
            // counted as NonMail. The manifest and the checkpoint each hold one line per saved
            // item.
            Assert.Equal(3, result.Saved);
            Assert.Equal(1, result.NonMail);
            string[] bundles = Directory.GetDirectories(Path.Combine(Root(job), "items"));
            Assert.Equal(3, bundles.Length);
            Assert.All(bundles, b => { Assert.True(File.Exists(Path.Combine(b, "message.eml"))); Assert.True(File.Exists(Path.Combine(b, "metadata.json"))); });
            Assert.Equal(3, Manifest(job).Count);
            Assert.Equal(3, File.ReadAllLines(Path.Combine(Root(job), "checkpoint-v3.jsonl")).Length);

            string eml = File.ReadAllText(Path.Combine(Bundle(job, "Grüße aus Köln"), "message.eml"));
            // Display names go through MimeWriter.Encoded even when they are plain ASCII. The
            // non-ASCII subject, by contrast, is expected as a single UTF-8 Base64 encoded word.
            Assert.Contains("From: " + MimeWriter.Encoded("Alex Sender") + " <alex@elrirex.test>\r\n", eml);
            Assert.Contains("To: " + MimeWriter.Encoded("Bo Reader") + " <bo@elrirex.test>\r\n", eml);
            Assert.Contains("Subject: =?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Grüße aus Köln")) + "?=\r\n", eml);
            int mixed = eml.IndexOf("Content-Type: multipart/mixed"), alternative = eml.IndexOf("Content-Type: multipart/alternative"),
                related = eml.IndexOf("Content-Type: multipart/related");
            Assert.True(mixed >= 0 && mixed < alternative && alternative < related);
            Assert.Contains("Content-ID: <logo>", eml);
            Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4 report")), eml);
            Assert.Contains("Content-Type: message/rfc822", eml);
            Assert.Contains("Subject: " + MimeWriter.Encoded("Inner note") + "\r\n", eml);

            // The RTF-only mail yields exactly one .rtf file in its bundle, holding the
            // decompressed text that FormatTests also expects.
            string rtf = Directory.GetFiles(Bundle(job, "Only RTF"), "*.rtf").Single();
            Assert.Equal(FormatTests.DecodedRtf, File.ReadAllText(rtf));
        }

        [Fact]
        public void ResumeSkipsSavedBundlesAndExportsADamagedOneAgain()
        {
            Job job = Mailbox();
            Run(job);
            // The second run finds all three items in the checkpoint with intact bundles, so
            // nothing is saved again.
            Result again = Run(job);
            Assert.Equal(0, again.Saved);
            Assert.Equal(3, again.Resumed);

            // With message.eml gone, that bundle counts as damaged and only that item is exported
            // again. This gives Saved 1 and Resumed 2.
            File.Delete(Path.Combine(Bundle(job, "Only RTF"), "message.eml"));
            Result repaired = Run(job);
            Assert.Equal(1, repaired.Saved);
            Assert.Equal(2, repaired.Resumed);
            Assert.True(File.Exists(Path.Combine(Bundle(job, "Only RTF"), "message.eml")));
        }

        [Fact]
        public void SkipListLeavesAnItemOut()
        {
            Job job = Mailbox();
            // The state directory must exist before skip.jsonl is written, since Run has not yet
            // created it. Leaving out one item makes the status "partial" even though no error
            // occurred.
            Directory.CreateDirectory(job.StateDirectory);
            File.WriteAllText(Path.Combine(job.StateDirectory, "skip.jsonl"), JsonIo.Serialize(new Dictionary<string, object> { { "key", Key(job, RtfMailId) } }) + "\n");
            Result result = Run(job);
            Assert.Equal(1, result.Excluded);
            Assert.Equal(2, result.Saved);
            Assert.Equal("partial", result.Status);
        }

        [Fact]
        public void MaxMessagesLimitsAndOptionalViewsAreExported()
        {
            Job limited = Mailbox();
            // With MaxMessages at 1, the run stops after one saved item and reports "limited"
            // instead of "complete".
            limited.MaxMessages = 1;
            Result result = Run(limited);
            Assert.Equal("limited", result.Status);
            Assert.Equal(1, result.Saved);

            Job views = Mailbox();
            views.IncludeAssociated = views.IncludeSoftDeleted = true;
            // Five is the three normal items plus one associated and one soft-deleted mail. Their
            // keys end in the view name.
            Assert.Equal(5, Run(views).Saved);
            Assert.EndsWith("|associated", JsonIo.Text(Row(views, "Associated mail"), "key"));
            Assert.EndsWith("|soft-deleted", JsonIo.Text(Row(views, "Deleted mail"), "key"));
        }

        [Fact]
        public void AttachmentByReferenceIsAnItemError()
        {
            var byReference = Mail("Linked file");
            // Attachment method 2 makes the whole extra mail an item error. It is not saved, so
            // Saved stays 3, and errors.jsonl holds exactly one line, which names the method.
            byReference["attachments"] = new object[] { Attachment(2, "share.docx", "", "", new byte[0]) };
            Job job = Mailbox(byReference);
            Result result = Run(job);
            Assert.Equal(1, result.ItemErrors);
            Assert.Equal(3, result.Saved);
            Assert.Equal("partial", result.Status);
            Assert.Contains("method=2", File.ReadAllLines(Path.Combine(Root(job), "errors.jsonl")).Single());
        }

        [Fact]
        public void CallRefusesMethodsOutsideTheReadOnlyList()
        {
            Job job = Mailbox();
            using (MapiAdapter api = Adapter(job))
                Assert.Throws<InvalidOperationException>(() => api.Call(new object(), "SaveChanges"));
        }
    }
}
