/*
 * Supplies the ValidJob and TempFolder helpers that the other test classes build on. It also
 * checks Worker.Main's exit codes and result file for bad arguments or bad jobs, and
 * Worker.Validate's refusal of out-of-range fields.
 */
using System;
using System.IO;
using Elrirex.Rdb;
using Xunit;

namespace Elrirex.Rdb.Tests
{
    public class WorkerTests
    {
        /// <summary>
        /// InstallBin is the test base directory, which ExportTests relies on to find the provider
        /// DLL and place the mailbox file. The GUIDs are new on every call, so jobs sharing a
        /// folder still get separate output paths. Both directories are absolute because Validate
        /// refuses relative ones.
        /// </summary>
        internal static Job ValidJob(string folder)
        {
            return new Job
            {
                InstallBin = AppDomain.CurrentDomain.BaseDirectory, ServerDn = "/o=Elrirex/ou=Exchange/cn=Configuration/cn=Servers/cn=EX01",
                ServerFqdn = "ex01.elrirex.test", DatabaseGuid = Guid.NewGuid().ToString(), MailboxGuid = Guid.NewGuid().ToString(),
                MailboxName = "Alex", ExchangeLine = "2019", Mode = "export",
                OutputDirectory = Path.Combine(folder, "out"), StateDirectory = Path.Combine(folder, "state")
            };
        }

        internal static string TempFolder()
        {
            // Each call gets a unique folder under the system temp path. Nothing here deletes it
            // afterwards.
            string path = Path.Combine(Path.GetTempPath(), "rdbworker-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        [Fact]
        public void MainAnswersVersionAndRefusesOtherArguments()
        {
            // Exit code 0 is expected only for --version. No arguments, or --job without a path,
            // both give 2.
            Assert.Equal(0, Worker.Main(new[] { "--version" }));
            Assert.Equal(2, Worker.Main(new string[0]));
            Assert.Equal(2, Worker.Main(new[] { "--job" }));
        }

        [Fact]
        public void MainWritesFailedResultForInvalidJobAndRefusesLooseJson()
        {
            string folder = TempFolder(), state = Path.Combine(folder, "state"), path = Path.Combine(folder, "job.json");
            Job job = ValidJob(folder);
            // Changing only the Exchange line makes the job invalid. Main still writes a failed
            // result.json into StateDirectory, holding the supported-families message, and exits
            // with 2.
            job.ExchangeLine = "2010";
            File.WriteAllText(path, JsonIo.Serialize(job));
            Assert.Equal(2, Worker.Main(new[] { "--job", path }));
            var result = JsonIo.Object(File.ReadAllText(Path.Combine(state, "result.json")));
            Assert.Equal("failed", JsonIo.Text(result, "Status"));
            Assert.Contains("Supported target families: Exchange 2013/2016/2019.", JsonIo.Text(result, "Error"));

            File.Delete(Path.Combine(state, "result.json"));
            // Turning the last "}" into ",}" leaves a trailing comma. Main must exit 2 without
            // writing any result, and the earlier result.json was deleted so its absence proves
            // this.
            File.WriteAllText(path, JsonIo.Serialize(ValidJob(folder)).TrimEnd('}') + ",}");
            Assert.Equal(2, Worker.Main(new[] { "--job", path }));
            Assert.False(File.Exists(Path.Combine(state, "result.json")));
        }

        [Fact]
        public void ValidateEnforcesModeGuidsLimitsTimeoutsAndAbsolutePaths()
        {
            string folder = TempFolder();
            Worker.Validate(ValidJob(folder));
            // Each lambda changes one field of a fresh valid job, so each ArgumentException can be
            // traced to that single change.
            var broken = new Action<Job>[]
            {
                job => job.Mode = "copy",
                job => job.DatabaseGuid = Guid.Empty.ToString(),
                job => job.MailboxGuid = Guid.Empty.ToString(),
                job => job.BatchSize = 0,
                job => job.BatchSize = 1001,
                job => job.MaxMessages = -1,
                job => job.MaxBodyMiB = 257,
                job => job.ConnectionTimeoutSeconds = 0,
                job => job.CallTimeoutSeconds = 86401,
                job => job.OutputDirectory = "out",
                job => job.StateDirectory = "state"
            };
            foreach (var breaking in broken)
            {
                Job job = ValidJob(folder);
                breaking(job);
                Assert.Throws<ArgumentException>(() => Worker.Validate(job));
            }
        }
    }
}
