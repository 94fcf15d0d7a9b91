/*
 * Wraps a store-provider assembly that is reached only through reflection, so one adapter works
 * with whichever of two type layouts the supplied assembly has. The constructor finds the store
 * and property-tag types; OpenMailbox scans the static logon overloads, binds each one by
 * parameter name through TryBindLogon, ranks the usable ones and invokes the winner. Call does the
 * same kind of binding for instance methods on an allow-list, and the helpers for entries,
 * attachments, properties, rows and streams all go through it. Results come back as PropertyBag
 * objects built by Decode. A WindowsIdentity is created on first need, shared by later logons and
 * released by Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;

namespace Elrirex.Rdb
{
    // Selects the server-side store entry at runtime, supplies the administrative flag by name,
    // and fails if logon is impossible.
    public sealed class MapiAdapter : IDisposable
    {
        /// <summary>
        /// Only public members are searched, so non-public overloads are never candidates in
        /// OpenMailbox or Call.
        /// </summary>
        const BindingFlags Instance = BindingFlags.Public | BindingFlags.Instance;
        const BindingFlags Static = BindingFlags.Public | BindingFlags.Static;
        /// <summary>
        /// Call checks the method name against this set before any reflection, so a name outside it
        /// throws without being looked up.
        /// </summary>
        static readonly HashSet<string> Allowed = new HashSet<string>(new[] {
            "OpenEntry","OpenFolder","OpenMessage","GetHierarchyTable","GetContentsTable","GetRecipientTable","GetAttachmentTable",
            "GetProps","SetColumns","QueryRows","OpenAttach","OpenAttachment","OpenEmbeddedMessage","OpenStream"
        });
        /// <summary>
        /// Both types are resolved once in the constructor, and tagType is required to be an enum
        /// there, so later code can call Enum.ToObject on it.
        /// </summary>
        readonly Type storeType, tagType;
        readonly Action<string> trace;
        readonly TimeSpan connectionTimeout, callTimeout;
        /// <summary>
        /// Created lazily by TryBindLogon the first time an overload takes a WindowsIdentity, then
        /// reused for every later logon until Dispose releases it.
        /// </summary>
        WindowsIdentity identity;
        public readonly Assembly Assembly;

        /// <summary>
        /// Defaults to 60 seconds for connecting and 120 seconds per call.
        /// </summary>
        public MapiAdapter(Assembly assembly, Action<string> logger) : this(assembly, logger, 60, 120) { }
        public MapiAdapter(Assembly assembly, Action<string> logger, int connectionSeconds, int callSeconds)
        {
            if (connectionSeconds < 1 || callSeconds < 1) throw new ArgumentOutOfRangeException("RPC timeouts must be positive.");
            connectionTimeout = TimeSpan.FromSeconds(connectionSeconds); callTimeout = TimeSpan.FromSeconds(callSeconds);
            Assembly = assembly; trace = logger ?? delegate { };
            // The first namespace is tried before the second; the PropTag lookup below uses the
            // same order.
            storeType = assembly.GetType("Microsoft.Mapi.MapiStore", false) ?? assembly.GetType("Microsoft.Exchange.StoreProvider.MapiStore", false);
            tagType = assembly.GetType("Microsoft.Mapi.PropTag", false) ?? assembly.GetType("Microsoft.Exchange.StoreProvider.PropTag", false);
            if (storeType == null || tagType == null || !tagType.IsEnum) throw new UnsupportedApiException("Installed StoreProvider has no recognized MapiStore/PropTag types.");
        }

        /// <summary>
        /// Builds a text such as "Ns.Type.Method(System.Guid mailboxGuid, System.String serverDn)",
        /// which is used in logs, in error messages and as the last, ordinal tie-break when ranking
        /// overloads.
        /// </summary>
        public static string Signature(MethodInfo method) { return method.DeclaringType.FullName + "." + method.Name + "(" + string.Join(", ", method.GetParameters().Select(p => p.ParameterType.FullName + " " + p.Name).ToArray()) + ")"; }
        /// <summary>
        /// Strips underscores and lower-cases the text, so "Use_Admin_Privilege" and
        /// "UseAdminPrivilege" both become "useadminprivilege"; enum member names and parameter
        /// names are compared in this form.
        /// </summary>
        static string Name(string value) { return value.Replace("_", string.Empty).ToLowerInvariant(); }

        public static object Flag(Type type, params string[] names)
        {
            if (!type.IsEnum) throw new UnsupportedApiException("Expected enum: " + type.FullName);
            // The candidate names are tried in the order given, and the first one that matches any
            // enum member wins.
            foreach (string name in names) { string resolved = Enum.GetNames(type).FirstOrDefault(n => Name(n) == Name(name)); if (resolved != null) return Enum.Parse(type, resolved); }
            throw new UnsupportedApiException("Required flag missing in " + type.FullName + ": " + string.Join("/", names));
        }

        // Combines values of the same flags enum by OR-ing their raw values.
        static object CombineFlags(Type type, params object[] values) {
            ulong bits=0;
            // The raw values are OR-ed together, so 0x1 and 0x8 give 0x9; a zero from OptionalFlag
            // adds no bits.
            foreach(object v in values) bits |= Convert.ToUInt64(v, CultureInfo.InvariantCulture);
            return Enum.ToObject(type, bits);
        }
        // Returns the named flag from the enum if present, otherwise the enum's zero value.
        static object OptionalFlag(Type type, params string[] names) {
            // Only a lookup failure is caught, so a missing optional flag becomes zero rather than
            // an error.
            try { return Flag(type, names); }
            catch (UnsupportedApiException) { return Enum.ToObject(type, 0); }
        }

        public object OpenMailbox(string serverDn, string serverFqdn, string userDn, Guid mailbox, Guid database, Action pulse)
        {
            // Empty GUIDs are rejected before any overload is examined.
            if (mailbox == Guid.Empty || database == Guid.Empty) throw new ArgumentException("Both nonzero mailbox and RDB GUIDs are required.");
            List<KeyValuePair<MethodInfo, object[]>> matches = new List<KeyValuePair<MethodInfo, object[]>>();
            List<string> rejected = new List<string>();
            foreach (MethodInfo method in storeType.GetMethods(Static).Where(m => m.Name == "OpenMailboxNoRedirect" || m.Name == "OpenMailbox"))
            {
                // Every overload that fails to bind is kept by its signature, so the error below
                // can list what the assembly offers.
                object[] args; if (TryBindLogon(method, serverDn, serverFqdn, userDn, mailbox, database, out args)) matches.Add(new KeyValuePair<MethodInfo, object[]>(method, args));
                else rejected.Add(Signature(method));
            }
            if (matches.Count == 0) throw new UnsupportedApiException("No recognized OpenMailbox overload accepting BOTH GUIDs and administrative store access. Available signatures: " + string.Join("; ", rejected));
            // Ranking puts OpenMailboxNoRedirect first, then overloads taking a WindowsIdentity,
            // then fewer parameters, then signature text; a nine-parameter NoRedirect overload
            // that takes an identity beats a seven-parameter one that does not.
            var chosen = matches.OrderBy(c => c.Key.Name == "OpenMailboxNoRedirect" ? 0 : 1).ThenBy(c => c.Key.GetParameters().Any(p => p.ParameterType == typeof(WindowsIdentity)) ? 0 : 1).ThenBy(c => c.Value.Length).ThenBy(c => Signature(c.Key), StringComparer.Ordinal).First();
            // pulse is called once here, after the chosen signature is logged and before the logon
            // call is made.
            trace("LOGON: " + Signature(chosen.Key)); pulse();
            // Log every enum argument of the chosen logon so the administrative flag is auditable.
            foreach (var argument in chosen.Key.GetParameters().Select((p,i)=>new{Parameter=p,Value=chosen.Value[i]})) { if (argument.Parameter.ParameterType.IsEnum) trace("LOGON FLAGS: "+argument.Parameter.Name+"="+argument.Value); }
            // Invoke unwraps TargetInvocationException, so callers and IsMissing/IsTransient see
            // the provider's own exception type.
            object store = Invoke(chosen.Key, null, chosen.Value);
            if (store == null) throw new IOException("OpenMailbox returned null (possible wrong server). No ordinary-mailbox fallback is allowed.");
            // An object of the wrong type is disposed before throwing, so it is not left open.
            if (!storeType.IsInstanceOfType(store)) { Dispose(store); throw new UnsupportedApiException("OpenMailbox returned an unexpected object."); }
            return store;
        }

        /// <summary>
        /// A parameter binds only when its type and normalized name match a known pair, or when it
        /// has a real default value; any other parameter rejects the whole overload. The branches
        /// are tested in order, and the first one that matches sets the argument.
        /// </summary>
        bool TryBindLogon(MethodInfo method, string serverDn, string fqdn, string userDn, Guid mailbox, Guid database, out object[] args)
        {
            ParameterInfo[] parameters = method.GetParameters(); args = new object[parameters.Length]; bool hasMailbox=false, hasDatabase=false, hasFlags=false, hasServerDn=false;
            for (int i=0;i<parameters.Length;i++)
            {
                ParameterInfo p=parameters[i]; Type t=p.ParameterType; string n=Name(p.Name??string.Empty);
                if (t==typeof(Guid) && (n=="guidmailbox"||n=="mailboxguid")) { args[i]=mailbox; hasMailbox=true; }
                else if (t==typeof(Guid) && (n=="guidmdb"||n=="mdbguid"||n=="databaseguid")) { args[i]=database; hasDatabase=true; }
                else if (t==typeof(string)&&n=="serverdn") { args[i]=serverDn; hasServerDn=true; }
                else if (t==typeof(string)&&(n=="servername"||n=="serverfqdn")) { args[i]=fqdn; hasServerDn=true; }
                else if (t==typeof(string)&&n=="userdn") args[i]=string.IsNullOrEmpty(userDn)?null:userDn;
                else if (t==typeof(string)&&(n=="username"||n=="domainname"||n=="password"||n=="httpproxyservername")) args[i]=null;
                else if (t==typeof(string)&&(n=="applicationid"||n=="clientinfostring")) args[i]="Client=Management;Action=ElrirexRdbReader";
                // Open the store with the administrative-privilege flag and, where present, NoMail and
                // OverrideHomeMdb; every flag is resolved by name from the enum.
                else if (t.IsEnum && (t.Name=="OpenStoreFlag" || t.Name=="OpenStoreFlags") && (n=="storeflags"||n=="openstoreflags")) { try { object admin=Flag(t,"UseAdminPrivilege"); if (Convert.ToUInt64(admin)==0) return false; args[i]=CombineFlags(t, admin, OptionalFlag(t,"NoMail"), OptionalFlag(t,"OverrideHomeMdb")); hasFlags=true; } catch (UnsupportedApiException) { return false; } }
                // Connect flags are left at zero.
                else if (t.IsEnum && (t.Name=="ConnectFlag"||t.Name=="ConnectFlags") && n=="connectflags") args[i]=Enum.ToObject(t,0);
                else if (t==typeof(CultureInfo)) args[i]=CultureInfo.InvariantCulture;
                else if (t==typeof(TimeSpan) && n=="connectiontimeout") args[i]=connectionTimeout;
                else if (t==typeof(TimeSpan) && n=="calltimeout") args[i]=callTimeout;
                else if (t==typeof(byte[])&&(n=="tenantpartitionhint"||n=="tenanthint")) args[i]=null;
                else if (t==typeof(WindowsIdentity)) { if (identity==null) identity=WindowsIdentity.GetCurrent(); args[i]=identity; }
                else if (!t.IsValueType && t.Name == "ClientIdentityInfo" && n == "clientidentity") args[i] = null;
                else if (t==typeof(string).MakeByRefType() && p.IsOut && n=="correctserverdn") args[i] = null;
                else if (t==typeof(bool) && (n=="isreadonly"||n=="readonly")) args[i]=true;
                else if (p.IsOptional && p.DefaultValue!=Missing.Value && p.DefaultValue!=DBNull.Value) args[i]=p.DefaultValue;
                else return false;
            }
            // Binding every parameter is not enough: an overload that takes the mailbox GUID, the
            // server DN and the store flags but no database GUID still returns false. A server
            // FQDN parameter also counts as the server here.
            return hasMailbox && hasDatabase && hasFlags && hasServerDn;
        }
        /// <summary>
        /// Rethrows the exception raised inside the called method instead of the reflection
        /// wrapper; a wrapper with no inner exception is rethrown as is.
        /// </summary>
        public static object Invoke(MethodInfo method, object target, object[] args) { try { return method.Invoke(target,args); } catch (TargetInvocationException e) { if (e.InnerException!=null) throw e.InnerException; throw; } }
        /// <summary>
        /// Supplied values are matched by position. Parameters after them are filled in by name:
        /// zero for flag enums and int flags, true for read-only, zero for out ints and out object
        /// types, otherwise the declared default. If none of these applies, the overload is
        /// dropped.
        /// </summary>
        public object Call(object target, string methodName, params object[] supplied)
        {
            // The allow-list check happens before the target is inspected.
            if (!Allowed.Contains(methodName)) throw new InvalidOperationException("Mailbox modifying/unknown operation is not allowed: " + methodName);
            List<KeyValuePair<MethodInfo,object[]>> matches=new List<KeyValuePair<MethodInfo,object[]>>();
            foreach (MethodInfo method in target.GetType().GetMethods(Instance).Where(m=>m.Name==methodName))
            {
                // An overload with fewer parameters than the values supplied cannot take them all,
                // so it is skipped.
                ParameterInfo[] parameters=method.GetParameters(); if (parameters.Length<supplied.Length) continue;
                object[] args=new object[parameters.Length]; bool ok=true;
                for (int i=0;i<parameters.Length && ok;i++)
                {
                    ParameterInfo p=parameters[i]; Type type=p.ParameterType;
                    if (i<supplied.Length)
                    {
                        object value=supplied[i];
                        // null is accepted only for a byte[] parameter; a null for any other
                        // parameter type rejects the overload.
                        if (value==null && type==typeof(byte[])) args[i]=null;
                        else if (value!=null && type.IsInstanceOfType(value)) args[i]=value;
                        else if (value is uint && type==tagType) args[i]=Enum.ToObject(type,(uint)value);
                        else ok=false;
                    }
                    else { string n=Name(p.Name??string.Empty); if (type.IsEnum&&type!=tagType&&(n.Contains("flags")||n=="flag")) args[i]=Enum.ToObject(type,0); else if (type==typeof(int)&&(n=="flags"||n=="flag")) args[i]=0; else if (type==typeof(bool)&&(n=="isreadonly"||n=="readonly")) args[i]=true; else if (type==typeof(int).MakeByRefType()&&p.IsOut) args[i]=0; else if (type.IsByRef&&p.IsOut&&type.GetElementType().IsEnum&&n=="objecttype") args[i]=Enum.ToObject(type.GetElementType(),0); else if (p.IsOptional && p.DefaultValue!=Missing.Value && p.DefaultValue!=DBNull.Value) args[i]=p.DefaultValue; else ok=false; }
                }
                if (ok) matches.Add(new KeyValuePair<MethodInfo,object[]>(method,args));
            }
            if (matches.Count==0) throw new UnsupportedApiException("No recognized "+target.GetType().FullName+"."+methodName+" signature. Available: "+string.Join("; ",target.GetType().GetMethods(Instance).Where(m=>m.Name==methodName).Select(Signature).ToArray()));
            // Fewest parameters wins, so QueryRows(int) is preferred over QueryRows(int, flags);
            // equal lengths fall back to ordinal signature order.
            var chosen=matches.OrderBy(b=>b.Value.Length).ThenBy(b=>Signature(b.Key),StringComparer.Ordinal).First();
            // Values written to out parameters stay in chosen.Value and are not passed back to the
            // caller.
            return Invoke(chosen.Key,target,chosen.Value);
        }
        public object OpenEntry(object store, byte[] id, bool folder)
        {
            // Only a signature mismatch falls back to OpenFolder or OpenMessage; a provider error
            // from OpenEntry propagates.
            try { return Call(store, "OpenEntry", id); }
            catch (UnsupportedApiException) { return Call(store, folder ? "OpenFolder" : "OpenMessage", id); }
        }
        public object OpenAttach(object message, int number)
        {
            // The boxed int must be an instance of the parameter type, so only an overload whose
            // first parameter is int can bind here.
            try { return Call(message, "OpenAttach", number); }
            catch (UnsupportedApiException) { return Call(message, "OpenAttachment", number); }
        }
        public object Embedded(object attachment) { return Call(attachment, "OpenEmbeddedMessage"); }
        /// <summary>
        /// Converts raw tag numbers into an array of the tag enum, which Call accepts because an
        /// array of tagType is an instance of that array parameter type.
        /// </summary>
        Array Tags(uint[] tags) { Array array=Array.CreateInstance(tagType,tags.Length); for(int i=0;i<tags.Length;i++) array.SetValue(Enum.ToObject(tagType,tags[i]),i); return array; }
        public PropertyBag Props(object target, params uint[] tags) { return Decode(Call(target,"GetProps",Tags(tags))); }
        public void Columns(object table, params uint[] tags) { Call(table,"SetColumns",Tags(tags)); }
        /// <summary>
        /// count is passed to QueryRows as given, and each returned row is decoded into its own
        /// PropertyBag.
        /// </summary>
        public List<PropertyBag> Rows(object table, int count)
        {
            IEnumerable enumerable = Call(table,"QueryRows",count) as IEnumerable; if (enumerable == null) throw new UnsupportedApiException("QueryRows did not return enumerable rows.");
            List<PropertyBag> rows = new List<PropertyBag>(); foreach(object row in enumerable) rows.Add(Decode(row)); return rows;
        }
        /// <summary>
        /// For each name in turn, a non-indexed property is tried first and then a field; returns
        /// null for a null input or when no name matches.
        /// </summary>
        public static object Member(object value, params string[] names)
        {
            if (value == null) return null;
            foreach (string name in names) { PropertyInfo property = value.GetType().GetProperty(name, Instance); if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(value, null); FieldInfo field = value.GetType().GetField(name, Instance); if (field != null) return field.GetValue(value); }
            return null;
        }
        /// <summary>
        /// An int is reinterpreted bit for bit, so -1 becomes 4294967295; any other type goes
        /// through Convert.ToUInt32.
        /// </summary>
        public static uint TagNumber(object value) { return value is int ? unchecked((uint)(int)value) : Convert.ToUInt32(value, CultureInfo.InvariantCulture); }
        public static PropertyBag Decode(object values)
        {
            IEnumerable props = values as IEnumerable; if (props == null) throw new UnsupportedApiException("Unrecognized PropValue collection.");
            PropertyBag bag = new PropertyBag();
            foreach (object prop in props)
            {
                object rawTag = Member(prop, "PropTag", "Tag"); if (rawTag == null) throw new UnsupportedApiException("PropValue has neither PropTag nor Tag."); uint tag = TagNumber(rawTag); object value = Member(prop, "Value", "RawValue");
                // The low 16 bits give the property type and the high 16 bits the property ID: tag
                // 0x0037000A has type 10 and is stored as text in Errors[0x0037], while 0x0037001F
                // goes to Values[0x0037]. A repeated ID overwrites the earlier entry.
                if ((tag & 0xffffu) == 10u) bag.Errors[tag >> 16] = Convert.ToString(value, CultureInfo.InvariantCulture); else bag.Values[tag >> 16] = value;
            }
            return bag;
        }
        public Stream TryStream(object target, uint tag)
        {
            // If the result is not a Stream, it is disposed, and the exception thrown here is
            // caught by the handler just below, so the method returns null.
            try { object value = Call(target, "OpenStream", tag); Stream stream = value as Stream; if (stream == null) { Dispose(value); throw new UnsupportedApiException("OpenStream did not return System.IO.Stream."); } return stream; }
            catch (UnsupportedApiException) { return null; }
            catch (Exception e) { if (IsMissing(e)) return null; throw; }
        }
        /// <summary>
        /// Matches on the exception's type name, so any type whose name contains "NotFound",
        /// "NotSupported" or "NoSupport" counts as missing.
        /// </summary>
        public static bool IsMissing(Exception e) { string n=e.GetType().Name; return n.Contains("NotFound")||n.Contains("NotSupported")||n.Contains("NoSupport"); }
        /// <summary>
        /// Same name-based test as IsMissing, against substrings such as "Timeout", "ServerBusy",
        /// "MdbOffline" or "WrongServer".
        /// </summary>
        public static bool IsTransient(Exception e) { string n=e.GetType().Name; return n.Contains("Network")||n.Contains("Timeout")||n.Contains("ServerBusy")||n.Contains("Retryable")||n.Contains("MdbOffline")||n.Contains("WrongServer"); }
        public static void Dispose(object value) { IDisposable disposable = value as IDisposable; if (disposable != null) disposable.Dispose(); }
        /// <summary>
        /// Releases only the cached identity; stores and other objects returned by the adapter are
        /// disposed by whoever holds them.
        /// </summary>
        public void Dispose() { if (identity != null) { identity.Dispose(); identity = null; } }
    }

    /// <summary>
    /// Plain node for a tree of parts; Children is created with the object and is read-only, so it
    /// is never null.
    /// </summary>
    public sealed class MimePart { public string ContentType, File, Name, ContentId, Boundary; public bool Inline, Embedded; public readonly List<MimePart> Children = new List<MimePart>(); }
}
