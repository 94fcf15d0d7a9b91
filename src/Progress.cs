/*
 * Records the current operation's key, kind and phase in progress.json inside the given directory,
 * rewritten through JsonIo.Atomic. Operation switches the operation and writes at once, while Tick
 * rewrites the same values at most once every two seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace Elrirex.Rdb
{
    public sealed class Progress
    {
        private readonly string path;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Starting at -10000 lets the first unforced Tick write at once, because elapsed time
        /// minus -10000 already exceeds the 2000 ms gap.
        /// </summary>
        private long last = -10000;
        private string key = string.Empty;
        private string kind = "startup";
        private string phase = "initialization";

        public Progress(string directory)
        {
            Directory.CreateDirectory(directory);
            path = Path.Combine(directory, "progress.json");
        }

        public void Operation(string nextKey, string nextKind, string nextPhase)
        {
            key = nextKey; kind = nextKind; phase = nextPhase; Tick(true);
        }

        public void Tick()
        {
            Tick(false);
        }

        private void Tick(bool force)
        {
            if (!force && clock.ElapsedMilliseconds - last < 2000)
            {
                return;
            }
            JsonIo.Atomic(path, new Dictionary<string, object> {
                { "utc", DateTime.UtcNow.ToString("o") }, { "key", key }, { "kind", kind }, { "phase", phase } });
            last = clock.ElapsedMilliseconds;
        }
    }
}
