/*
 * Runs the compiled parent stub under mono from its build folder and reads its first output line
 * to learn the window handle. A background thread then parses every later line as a JSON object
 * and queues it. Tests write commands to the stub's standard input and take events from the queue
 * with time limits. Until, Next and Positions remove every event they read, so events passed over
 * while waiting for another type are gone for later calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace Lannovik.MediaHost.Tests
{
    // Drives MediaHost through the desktop app's stand-in, as the app starts it: commands in, events out.
    internal sealed class DesktopApp : IDisposable
    {
        /// <summary>
        /// Five levels above the test binaries' folder, which is taken to be the repository root;
        /// the result depends on the build output layout.
        /// </summary>
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        /// <summary>
        /// The stub starts MediaHost.exe from its own base folder, so both executables must be
        /// built here.
        /// </summary>
        internal static readonly string Folder = Path.Combine(Root, "stubs/parent/bin/Debug/net48");
        internal static readonly string SampleUrl = new Uri(Path.Combine(Root, "tests/media/sample.mp4")).AbsoluteUri;

        private readonly Process _process;
        /// <summary>
        /// Filled only by the reader thread and drained only through Events.
        /// </summary>
        private readonly BlockingCollection<Dictionary<string, object>> _events = new BlockingCollection<Dictionary<string, object>>();
        internal readonly string ParentWindow;

        internal DesktopApp()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "DesktopApp.exe");
            start.WorkingDirectory = Folder;
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            _process = Process.Start(start);
            // The first line reads like "parentHwnd 12345", so index 1 after splitting on the
            // space is "12345"; reading it before the thread starts keeps this line out of the
            // event queue.
            ParentWindow = _process.StandardOutput.ReadLine().Split(' ')[1];
            Thread reader = new Thread(delegate ()
            {
                string line;
                while ((line = _process.StandardOutput.ReadLine()) != null)
                {
                    // Every later line must be a JSON object; JavaScriptSerializer yields numbers
                    // as int, long or decimal, which is why callers use Convert.ToInt64.
                    _events.Add((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(line));
                }
            });
            // A background thread stuck in ReadLine does not keep the test process alive.
            reader.IsBackground = true;
            reader.Start();
        }

        internal void Send(string command)
        {
            // Lets tests write JSON with single quotes inside C# strings; every apostrophe becomes
            // a double quote, including any inside values.
            _process.StandardInput.WriteLine(command.Replace('\'', '"'));
        }

        // The events up to and including the next one of the given type.
        internal List<Dictionary<string, object>> Until(string type)
        {
            List<Dictionary<string, object>> seen = new List<Dictionary<string, object>>();
            // The 10 seconds limit the whole search, not the wait for each event.
            foreach (Dictionary<string, object> value in Events(10000))
            {
                seen.Add(value);
                if ((string)value["type"] == type) return seen;
            }
            // Reached when the time runs out; events read while searching are not returned.
            throw new TimeoutException("no " + type + " event");
        }

        internal Dictionary<string, object> Next(string type)
        {
            List<Dictionary<string, object>> seen = Until(type);
            return seen[seen.Count - 1];
        }

        internal string NextError()
        {
            return (string)Next("error")["message"];
        }

        // The positions of the progress events that arrive within the given time.
        internal List<long> Positions(int milliseconds)
        {
            // Reads for the whole period and drops events of every other type.
            return Events(milliseconds).Where(value => (string)value["type"] == "progress").Select(value => Convert.ToInt64(value["positionMs"])).ToList();
        }

        private IEnumerable<Dictionary<string, object>> Events(int milliseconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            Dictionary<string, object> value;
            // The wait is the time left, clamped at zero; for 500 with 320 elapsed it waits 180
            // ms, and once past the deadline TryTake(0) still drains events already queued, then
            // ends.
            while (_events.TryTake(out value, Math.Max(0, milliseconds - (int)clock.ElapsedMilliseconds)))
            {
                yield return value;
            }
        }

        internal void Initialize()
        {
            Send("{'type':'initialize','parentHwnd':'" + ParentWindow + "','testMode':true}");
            Next("initialized");
        }

        internal Dictionary<string, object> Start(string options)
        {
            // options is appended raw after the url, so it must begin with a comma; the session id
            // here is always s1.
            Send("{'type':'start','sessionId':'s1','url':'" + SampleUrl + "'" + options + "}");
            return Next("ready");
        }

        internal int Exit(bool closeInput)
        {
            // Closing input ends the stub's reading loop, which disposes the pipe, so the host
            // sees a closed pipe.
            if (closeInput) _process.StandardInput.Close();
            // The stub returns the host's exit code as its own, so this is the host's code.
            Assert.True(_process.WaitForExit(10000));
            return _process.ExitCode;
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.Dispose();
        }
    }
}
