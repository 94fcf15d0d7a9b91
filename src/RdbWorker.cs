/*
 * Defines a mailbox export job and its result, plus a file store that lets an export resume after
 * interruption. JsonIo reads and writes JSON with strict parsing, atomic file replacement, durable
 * JSONL appends with repair of a torn tail, SHA-256 hashing and checks that paths stay inside a
 * root. DurableStore holds an exclusive lock file for one database and mailbox pair. It then
 * replays the checkpoint log, keeping only keys whose bundles still validate on disk. Each item is
 * built in a temporary directory, and Publish stamps its metadata and moves it into place. Confirm
 * then appends the manifest line before the checkpoint line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Elrirex.Rdb
{
    public sealed class Job
    {
        public string InstallBin, ServerDn, ServerFqdn, AdminLegacyDn;
        public string DatabaseGuid, MailboxGuid, MailboxName, ExchangeLine;
        public string OutputDirectory, StateDirectory, Mode;
        /// <summary>
        /// Fields absent from the loaded job JSON keep these initial values, so BatchSize is 100
        /// and MaxBodyMiB is 64 unless set, and MaxMessages stays 0.
        /// </summary>
        public int MaxMessages, BatchSize = 100, MaxBodyMiB = 64;
        public int ConnectionTimeoutSeconds = 60, CallTimeoutSeconds = 120;
        /// <summary>
        /// VerifyResume makes ValidateBundle rehash every listed file; without it only file
        /// presence and size are compared.
        /// </summary>
        public bool IncludeAssociated, IncludeSoftDeleted, VerifyResume;
    }

    public sealed class Result
    {
        /// <summary>
        /// Status starts as "running", and StartedUtc is stamped in round-trip "o" format when the
        /// Result object is constructed.
        /// </summary>
        public string Status = "running", Error = string.Empty, WorkerVersion = Worker.Version;
        public string MailboxGuid, ExchangeLine, StartedUtc = DateTime.UtcNow.ToString("o"), FinishedUtc;
        public bool Retryable;
        public int Saved, Resumed, Seen, NonMail, ItemErrors, FolderErrors, Excluded, Folders;
    }

    public static class JsonIo
    {
        /// <summary>
        /// No BOM is written, and invalid UTF-8 throws an ArgumentException-derived error on
        /// decode, which is why readers here catch ArgumentException.
        /// </summary>
        public static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        public static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 64 }; }
        public static string Serialize(object value) { return Serializer().Serialize(value); }
        public static T Load<T>(string path)
        {
            string text = File.ReadAllText(path, Utf8);
            StrictJson.Verify(text);
            return Serializer().Deserialize<T>(text);
        }
        public static Dictionary<string, object> Object(string json)
        {
            StrictJson.Verify(json);
            var value = Serializer().DeserializeObject(json) as Dictionary<string, object>;
            if (value == null) throw new InvalidDataException("JSON object expected.");
            return value;
        }
        public static string Text(Dictionary<string, object> value, string key)
        {
            object found; return value.TryGetValue(key, out found) && found != null ? Convert.ToString(found, CultureInfo.InvariantCulture) : string.Empty;
        }
        public static long Number(Dictionary<string, object> value, string key)
        {
            object found; if (!value.TryGetValue(key, out found)) throw new InvalidDataException("Missing JSON field: " + key);
            return Convert.ToInt64(found, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Writes to a uniquely named sibling file opened with CreateNew and flushed to disk, then
        /// replaces or renames it over the target. Readers therefore see either the old content or
        /// the new content, never a partial write.
        /// </summary>
        public static void Atomic(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = Utf8.GetBytes(Serialize(value) + "\n");
                stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        public static void Append(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            byte[] line = Utf8.GetBytes(Serialize(value) + "\n");
            // Each record is one write plus its newline, flushed to disk; ReadLines treats only
            // newline-terminated bytes as committed.
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read)) { stream.Write(line,0,line.Length); stream.Flush(true); }
        }
        public static void ReadLines(string path, Action<Dictionary<string, object>> consume)
        {
            if (!File.Exists(path)) return;
            // Opened for writing because a damaged or unterminated tail is repaired in place.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                // position counts bytes consumed so far; lastGoodEnd is the offset just past the
                // most recent newline, i.e. the end of the last committed record.
                var buffer = new byte[64*1024]; var text = new MemoryStream(); long position = 0; long lastGoodEnd = 0;
                for (int read; (read = stream.Read(buffer,0,buffer.Length)) > 0; )
                {
                    // A single line that grows past 8 MiB aborts the read rather than buffering
                    // without limit.
                    for (int index=0;index<read;index++)
                    {
                        position++;
                        if (buffer[index]==10)
                        {
                            // Blank lines are skipped; a complete line that fails to parse throws
                            // out of Object and stops the whole read.
                            if (text.Length>0) consume(Object(Utf8.GetString(text.ToArray())));
                            text.SetLength(0); lastGoodEnd = position;
                        }
                        else { text.WriteByte(buffer[index]); if(text.Length>8*1024*1024) throw new InvalidDataException("JSONL record exceeds 8 MiB."); }
                    }
                }
                if (text.Length>0)
                {
                    Dictionary<string, object> value = null;
                    try { value = Object(Utf8.GetString(text.ToArray())); } catch (ArgumentException) {} catch (InvalidDataException) {}
                    // Example: for the bytes {} then newline then {"k, lastGoodEnd is 3 and the
                    // unparsable fragment is cut off, leaving 3 bytes. If the unterminated tail
                    // does parse, it is consumed and given a newline so the next Append starts on
                    // its own line.
                    if(value==null)
                    {
                        // A durable append appears only after a newline.  A syntactically
                        // invalid final fragment is therefore an interrupted append and
                        // may be truncated.  A structurally invalid record containing a
                        // valid newline is corruption, even if UTF-8 decoding succeeds.
                        stream.SetLength(lastGoodEnd); stream.Flush(true);
                    }
                    else { consume(value); stream.Seek(0,SeekOrigin.End); stream.WriteByte(10); stream.Flush(true); }
                }
            }
        }
        public static string Hash(string value) { using(var sha=SHA256.Create()) return Hex(sha.ComputeHash(Utf8.GetBytes(value))); }
        public static string FileHash(string path) { return FileHash(path,delegate{}); }
        /// <summary>
        /// Hashes in 64 KiB blocks and invokes pulse once per block, so callers get a callback
        /// during long hashes.
        /// </summary>
        public static string FileHash(string path,Action pulse)
        {
            using(var stream=File.OpenRead(path)) using(var sha=SHA256.Create())
            {
                var buffer=new byte[64*1024];
                for(int n; (n=stream.Read(buffer,0,buffer.Length))>0; ) { sha.TransformBlock(buffer,0,n,buffer,0); pulse(); }
                sha.TransformFinalBlock(new byte[0],0,0);
                return Hex(sha.Hash);
            }
        }
        /// <summary>
        /// Lowercase hex, so a 32-byte SHA-256 becomes the 64 characters the checkpoint reader
        /// requires.
        /// </summary>
        public static string Hex(byte[] value) { var s=new StringBuilder(value.Length*2); foreach(byte b in value) s.Append(b.ToString("x2")); return s.ToString(); }
        /// <summary>
        /// Rejects empty or rooted input, then requires the resolved path to begin with the root
        /// plus a separator, ignoring case. Example: root C:\out with relative ..\x resolves to
        /// C:\x and throws; "." resolves to the root itself and also throws.
        /// </summary>
        public static string Inside(string root,string relative)
        {
            if(string.IsNullOrEmpty(relative)||Path.IsPathRooted(relative)) throw new InvalidDataException("Invalid relative export path.");
            string full=Path.GetFullPath(Path.Combine(root,relative)), prefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            if(!full.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Export path escapes its directory.");
            return full;
        }
    }

    public sealed class DurableStore : IDisposable
    {
        /// <summary>
        /// fileLock is opened with FileShare.None and held until Dispose, so a second store for the
        /// same mailbox directory fails to open meanwhile.
        /// </summary>
        private readonly Job job; private readonly FileStream fileLock;
        private readonly string root, checkpoint, manifest, scope;
        /// <summary>
        /// Keys counted as finished, filled by checkpoint replay and by Confirm.
        /// </summary>
        private readonly HashSet<string> done = new HashSet<string>(StringComparer.Ordinal);
        private readonly Action pulse;
        /// <summary>
        /// Keys loaded from skip.jsonl in the state directory; records with a blank key are
        /// ignored.
        /// </summary>
        public readonly HashSet<string> Exclusions = new HashSet<string>(StringComparer.Ordinal);
        public DurableStore(Job value) : this(value,delegate{}) {}
        public DurableStore(Job value,Action live)
        {
            pulse=live;
            job = value;
            // Parsing and reformatting the GUIDs in D format makes differently written forms of
            // the same GUID give one scope and one root; a malformed GUID throws here.
            scope = "server-rdb-v3|" + Guid.Parse(job.DatabaseGuid).ToString("D") + "|" + Guid.Parse(job.MailboxGuid).ToString("D");
            root = Path.Combine(Path.GetFullPath(job.OutputDirectory), Guid.Parse(job.DatabaseGuid).ToString("D"), Guid.Parse(job.MailboxGuid).ToString("D"));
            Directory.CreateDirectory(root); Directory.CreateDirectory(job.StateDirectory);
            fileLock = new FileStream(Path.Combine(root,"export.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
            checkpoint=Path.Combine(root,"checkpoint-v3.jsonl"); manifest=Path.Combine(root,"manifest.jsonl");
            // If replay throws, the lock is released before rethrowing, because the caller never
            // receives an object to dispose.
            try
            {
                // The manifest is read with a no-op consumer only so its tail is checked and
                // repaired before new lines are appended.
                JsonIo.ReadLines(manifest,delegate(Dictionary<string,object> row){});
                JsonIo.ReadLines(checkpoint,delegate(Dictionary<string,object> row)
                {
                    pulse();
                    // A record with another version or scope aborts construction rather than being
                    // skipped.
                    if(JsonIo.Number(row,"version")!=3||JsonIo.Text(row,"scope")!=scope) throw new InvalidDataException("Checkpoint scope/version mismatch.");
                    string key=JsonIo.Text(row,"key"), bundle=JsonIo.Text(row,"bundle"), metadataHash=JsonIo.Text(row,"metadata_sha256");
                    if(string.IsNullOrEmpty(key)||string.IsNullOrEmpty(bundle)||metadataHash.Length!=64) throw new InvalidDataException("Incomplete checkpoint record.");
                    // A checkpointed key whose bundle no longer validates is simply not marked
                    // done, so it is exported again.
                    if(ValidateBundle(bundle,metadataHash)) done.Add(key);
                });
                JsonIo.ReadLines(Path.Combine(job.StateDirectory,"skip.jsonl"),delegate(Dictionary<string,object> row)
                {
                    string key=JsonIo.Text(row,"key"); if(!string.IsNullOrEmpty(key)) Exclusions.Add(key);
                });
            }
            catch { fileLock.Dispose(); throw; }
        }
        public string Root { get { return root; } }
        public bool IsDone(string key) { return done.Contains(key); }
        /// <summary>
        /// Returns true only if metadata.json exists, matches the expected hash when one is given,
        /// parses, and names this scope and bundle. Every listed file must also exist with its
        /// recorded size. A null expected hash skips the first hash check, as Publish and
        /// RecoverPublished do.
        /// </summary>
        public bool ValidateBundle(string relative,string expectedMetadataHash)
        {
            string directory=JsonIo.Inside(root,relative), metadataPath=Path.Combine(directory,"metadata.json");
            if(!File.Exists(metadataPath)) return false;
            if(!string.IsNullOrEmpty(expectedMetadataHash) && JsonIo.FileHash(metadataPath,pulse)!=expectedMetadataHash) return false;
            Dictionary<string,object> metadata;
            try { metadata=JsonIo.Object(File.ReadAllText(metadataPath,JsonIo.Utf8)); } catch(ArgumentException) { return false; } catch(InvalidDataException) { return false; }
            if(JsonIo.Text(metadata,"scope")!=scope || JsonIo.Text(metadata,"bundle")!=relative) return false;
            object filesValue;
            if(!metadata.TryGetValue("files",out filesValue) || !(filesValue is IEnumerable)) return false;
            int messages=0;
            foreach(object fileValue in (IEnumerable)filesValue)
            {
                Dictionary<string,object> file=fileValue as Dictionary<string,object>; if(file==null) return false;
                // Each listed name goes through Inside, so metadata cannot point outside the
                // bundle directory.
                string name=JsonIo.Text(file,"name"), path=JsonIo.Inside(directory,name);
                if(!File.Exists(path)) return false;
                if(new FileInfo(path).Length!=JsonIo.Number(file,"size")) return false;
                if(job.VerifyResume && JsonIo.FileHash(path,pulse)!=JsonIo.Text(file,"sha256")) return false;
                if(name=="message.eml") messages++;
            }
            // A bundle listing zero or several message.eml entries is rejected.
            return messages==1;
        }
        /// <summary>
        /// Maps any key to items/ plus 64 hex characters, so the same key always lands in the same
        /// fixed-length directory name.
        /// </summary>
        public string Relative(string key) { return "items/" + JsonIo.Hash(key); }
        public string Temporary()
        {
            // Created under root so the later Directory.Move stays within one volume.
            string path=Path.Combine(root,".partial-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path;
        }
        /// <summary>
        /// The caller fills the temporary directory first. Every file except metadata.json is
        /// listed with its size and hash, and metadata.json is written last. The directory is then
        /// moved to its final name and confirmed.
        /// </summary>
        public void Publish(string key,string temporary,Dictionary<string,object> metadata)
        {
            string relative=Relative(key), final=JsonIo.Inside(root,relative); Directory.CreateDirectory(Path.GetDirectoryName(final));
            metadata["version"]=3; metadata["scope"]=scope; metadata["key"]=key; metadata["bundle"]=relative;
            var files=new List<object>();
            foreach(string path in Directory.GetFiles(temporary,"*",SearchOption.AllDirectories))
            {
                if(Path.GetFileName(path)=="metadata.json") continue;
                // Names are relative to the temporary directory with forward slashes, matching
                // what ValidateBundle resolves inside the final directory.
                string name=path.Substring(temporary.Length+1).Replace('\\','/');
                files.Add(new Dictionary<string,object>{{"name",name},{"size",new FileInfo(path).Length},{"sha256",JsonIo.FileHash(path,pulse)}});
            }
            metadata["files"]=files;
            JsonIo.Atomic(Path.Combine(temporary,"metadata.json"),metadata);
            // A bundle already at the final path that validates is confirmed as is. An invalid one
            // is renamed aside with a .damaged- suffix so the move can proceed.
            if(Directory.Exists(final))
            {
                if(ValidateBundle(relative,null)) { Confirm(key,relative); return; }
                Directory.Move(final,final+".damaged-"+Guid.NewGuid().ToString("N"));
            }
            Directory.Move(temporary,final); Confirm(key,relative);
        }
        /// <summary>
        /// Confirms a bundle that reached its final path without being checkpointed; returns false
        /// if it is absent or invalid.
        /// </summary>
        public bool RecoverPublished(string key)
        {
            string relative=Relative(key); if(!ValidateBundle(relative,null)) return false;
            Confirm(key,relative); return true;
        }
        /// <summary>
        /// Rereads metadata.json from disk and checks its key before logging. The manifest line is
        /// appended before the checkpoint line, and the checkpoint stores the hash of the metadata
        /// file as published.
        /// </summary>
        private void Confirm(string key,string relative)
        {
            string metadataPath=Path.Combine(JsonIo.Inside(root,relative),"metadata.json");
            Dictionary<string,object> metadata=JsonIo.Object(File.ReadAllText(metadataPath,JsonIo.Utf8));
            if(JsonIo.Text(metadata,"key")!=key) throw new InvalidDataException("Published bundle source key differs.");
            JsonIo.Append(manifest,metadata);
            JsonIo.Append(checkpoint,new Dictionary<string,object>{{"version",3},{"scope",scope},{"key",key},{"bundle",relative},{"metadata_sha256",JsonIo.FileHash(metadataPath)}});
            done.Add(key);
        }
        public void Error(string key,string phase,Exception error)
        {
            string path=Path.Combine(root,"errors.jsonl");
            // One JSONL line per failure with time, key, phase, exception type and message; no
            // stack trace is recorded.
            JsonIo.Append(path,new Dictionary<string,object>{{"utc",DateTime.UtcNow.ToString("o")},{"key",key},{"phase",phase},{"exception",error.GetType().FullName},{"error",error.Message}});
        }
        public void Dispose() { fileLock.Dispose(); }
    }

    public sealed class UnsupportedApiException : Exception { public UnsupportedApiException(string message):base(message){} }

    public sealed class PropertyBag
    {
        public readonly Dictionary<uint,object> Values=new Dictionary<uint,object>();
        public readonly Dictionary<uint,string> Errors=new Dictionary<uint,string>();
        /// <summary>
        /// Looks up by the tag shifted right 16 bits, so tag 0x1234001F reads key 0x1234 whatever
        /// its low half is, and Values must be filled under shifted keys.
        /// </summary>
        public object Get(uint tag){ object value; return Values.TryGetValue(tag>>16,out value)?value:null; }
        public string Text(uint tag){ object value=Get(tag); return value==null?string.Empty:Convert.ToString(value,CultureInfo.InvariantCulture); }
        public byte[] Bytes(uint tag){ return Get(tag) as byte[]; }
        /// <summary>
        /// fallback applies only when the value is missing; a present value that cannot convert to
        /// Int32 throws.
        /// </summary>
        public int Number(uint tag,int fallback){ object value=Get(tag); return value==null?fallback:Convert.ToInt32(value,CultureInfo.InvariantCulture); }
    }
}
