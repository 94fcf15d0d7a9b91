/*
 * Entry point of the worker process. It loads and validates a job file, points native and managed
 * loading at the installed Exchange bin directory, and loads the store provider from there. It
 * then runs the Exporter and writes result.json atomically in the state directory, echoing the
 * result as JSON on stdout. The exit code is 0 for complete or limited, 3 for partial and 2 for
 * failed. Any exception also writes a failed result whose Retryable flag comes from the
 * transient-error check, provided the job was loaded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Elrirex.Rdb
{
    public static class Worker
    {
        public const String Version = "2.0.0-preview.2";

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern Boolean SetDllDirectory(String path);
        /// <summary>
        /// Set in Main before Resolve is registered, so Resolve always sees the install directory.
        /// </summary>
        private static String bin;

        private static Assembly Resolve(Object sender, ResolveEventArgs args)
        {
            String name = new AssemblyName(args.Name).Name;
            // Only Microsoft.Exchange.* names are resolved, and a name containing directory parts
            // is refused. Returning null leaves the name to the default loader.
            if (!name.StartsWith("Microsoft.Exchange.", StringComparison.Ordinal) || Path.GetFileName(name) != name) return null;
            String candidate = Path.Combine(bin, name + ".dll");
            return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
        }

        public static void Validate(Job job)
        {
            if (job.ExchangeLine != "2013" && job.ExchangeLine != "2016" && job.ExchangeLine != "2019")
                throw new ArgumentException("Supported target families: Exchange 2013/2016/2019.");
            if (job.Mode != "probe" && job.Mode != "export") throw new ArgumentException("Mode must be probe or export.");
            // Guid.Parse throws on malformed text, which Main reports as a failed run.
            if (Guid.Parse(job.DatabaseGuid) == Guid.Empty || Guid.Parse(job.MailboxGuid) == Guid.Empty)
                throw new ArgumentException("Both nonzero database and mailbox GUIDs are required.");
            if (String.IsNullOrWhiteSpace(job.ServerDn) || String.IsNullOrWhiteSpace(job.ServerFqdn))
                throw new ArgumentException("Actual server DN/FQDN required.");
            // BatchSize must be 1 to 1000 and MaxBodyMiB 1 to 256; MaxMessages 0 means unlimited.
            if (job.BatchSize < 1 || job.BatchSize > 1000 || job.MaxMessages < 0 || job.MaxBodyMiB < 1 || job.MaxBodyMiB > 256)
                throw new ArgumentException("Invalid batch/message/body limits.");
            if (job.ConnectionTimeoutSeconds < 1 || job.ConnectionTimeoutSeconds > 86400 ||
                job.CallTimeoutSeconds < 1 || job.CallTimeoutSeconds > 86400)
                throw new ArgumentException("Invalid RPC timeouts.");
            if (!Path.IsPathRooted(job.OutputDirectory) || !Path.IsPathRooted(job.StateDirectory))
                throw new ArgumentException("Output and state paths must be absolute.");
        }

        public static int Main(String[] args)
        {
            if (args.Length == 1 && args[0] == "--version") { Console.WriteLine(Version); return 0; }
            Job job = null;
            try
            {
                if (args.Length != 2 || args[0] != "--job")
                    throw new ArgumentException("Usage: RdbWorker.exe --job C:\\absolute\\job.json");

                job = JsonIo.Load<Job>(args[1]);
                Validate(job);
                bin = Path.GetFullPath(job.InstallBin);
                Progress live = new Progress(job.StateDirectory);
                live.Operation("", "startup", "load-installed-provider");
                if (!Environment.Is64BitProcess) throw new InvalidOperationException("Use the x64 worker on the Exchange server.");
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException("Real Exchange access requires Windows.");
                // Adding bin to the native DLL search path must happen before the provider
                // assembly loads, so that its native dependencies can be found.
                if (!SetDllDirectory(bin)) throw new IOException("Cannot configure Exchange native DLL directory.");
                AppDomain.CurrentDomain.AssemblyResolve += Resolve;
                Assembly provider = Assembly.LoadFrom(Path.Combine(bin, "Microsoft.Exchange.StoreProvider.dll"));
                Console.WriteLine("provider=" + provider.FullName + " file=" + FileVersionInfo.GetVersionInfo(provider.Location).FileVersion);
                // The using blocks dispose the store first and the adapter last.
                using (MapiAdapter api = new MapiAdapter(provider, Console.WriteLine, job.ConnectionTimeoutSeconds, job.CallTimeoutSeconds))
                using (DurableStore store = new DurableStore(job, live.Tick))
                {
                    Exporter exporter = new Exporter(api, job, store, live);
                    Result result = exporter.Run();
                    // A probe that reports complete but read no message counts as failed, so the
                    // caller can try another mailbox.
                    if (job.Mode == "probe" && result.Status == "complete" && result.Saved + result.Resumed == 0)
                    {
                        result.Status = "failed";
                        result.Error = "Probe opened the mailbox but found no readable IPM.Note messages. Select another MailboxGuid.";
                    }
                    JsonIo.Atomic(Path.Combine(job.StateDirectory, "result.json"), result);
                    Console.WriteLine(JsonIo.Serialize(result));
                    // Statuses map to exit codes; "limited" and "complete" both give 0.
                    return result.Status == "failed" ? 2 : (result.Status == "partial" ? 3 : 0);
                }
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.ToString());
                // A usage or job-loading error leaves no state directory, so only stderr and exit
                // code 2 report it.
                if (job != null && !String.IsNullOrEmpty(job.StateDirectory))
                {
                    try
                    {
                        JsonIo.Atomic(Path.Combine(job.StateDirectory, "result.json"), new Result
                        {
                            Status = "failed", Retryable = MapiAdapter.IsTransient(exception), Error = exception.ToString(),
                            MailboxGuid = job.MailboxGuid, ExchangeLine = job.ExchangeLine, FinishedUtc = DateTime.UtcNow.ToString("o")
                        });
                    }
                    catch (Exception secondary) { Console.Error.WriteLine(secondary.Message); }
                }
                return 2;
            }
        }
    }
}
