/*
 * Each host test starts a separate parent stub with a host behind it and plays out a command and
 * event exchange, checking event fields, exit codes and, through xwininfo, the X window tree.
 * Events are taken in order from a single queue, so each Next call skips past earlier events of
 * other types. In one case the stub is bypassed: the test itself creates the pipe and launches the
 * host through a shell, so that the pipe's creator is not the host's parent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using Xunit;

namespace Lannovik.MediaHost.Tests
{
    public class HostTests
    {
        [Fact]
        public void InitializeTakesTheAppsWindowAndRefusesAnInvalidOneOrAForeignParent()
        {
            using (DesktopApp app = new DesktopApp())
            {
                app.Initialize();
            }
            using (DesktopApp app = new DesktopApp())
            {
                // 12345 is used as a handle that is not the app's window; without testMode, the
                // host answers an error and exits with code 3 while its input is still open.
                app.Send("{'type':'initialize','parentHwnd':'12345'}");
                Assert.Contains("(INVALID_PARENT_WINDOW)", app.NextError());
                Assert.Equal(3, app.Exit(false));
            }
            string pipeName = "lannovik-media-" + Guid.NewGuid().ToString("N");
            using (NamedPipeServerStream pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                IAsyncResult connecting = pipe.BeginWaitForConnection(null, null);
                // The trailing exit $? stops sh from replacing itself with mono, so the host's
                // parent is the shell while the pipe belongs to this test process.
                ProcessStartInfo start = new ProcessStartInfo("sh", "-c 'mono MediaHost.exe --pipe " + pipeName + "; exit $?'");
                start.WorkingDirectory = DesktopApp.Folder;
                start.UseShellExecute = false;
                using (Process host = Process.Start(start))
                {
                    Assert.True(host.WaitForExit(15000));
                    // The connection completing shows the host reached the pipe before refusing
                    // the foreign parent with code 1.
                    Assert.True(connecting.IsCompleted);
                    Assert.Equal(1, host.ExitCode);
                }
            }
        }

        [Fact]
        public void StartAnswersReadyWithTheFileAndPortugueseSelectedAndANewSessionReplacesIt()
        {
            using (DesktopApp app = new DesktopApp())
            {
                app.Initialize();
                Dictionary<string, object> ready = app.Start("");
                // The sample is 4000 ms long with a 64 by 36 frame.
                Assert.Equal(4000, Convert.ToInt64(ready["durationMs"]));
                Assert.Equal(new object[] { 64, 36 }, new[] { ready["width"], ready["height"] });
                object[] tracks = (object[])ready["tracks"];
                Assert.Equal(new[] { "eng", "por" }, tracks.Select(track => ((Dictionary<string, object>)track)["language"]));
                // Index 1 is the "por" track, so the Portuguese track is chosen without being
                // asked for.
                Assert.Equal(1, ready["selectedTrack"]);
                // A second start with a new session id replaces the first, and its ready event
                // carries s2.
                app.Send("{'type':'start','sessionId':'s2','url':'" + DesktopApp.SampleUrl + "'}");
                Assert.Equal("s2", app.Next("ready")["sessionId"]);
            }
        }

        [Fact]
        public void PlayStartsOutputAndPauseAnswersPaused()
        {
            using (DesktopApp app = new DesktopApp())
            {
                app.Initialize();
                app.Start(",'shouldPlay':true");
                // Until returns every event through "playing", so outputStarted must arrive no
                // later than that.
                Assert.Contains(app.Until("playing"), value => (string)value["type"] == "outputStarted");
                List<long> positions = app.Positions(500);
                // Progress positions seen within 500 ms must rise while playing.
                Assert.True(positions.Last() > positions.First());
                app.Send("{'type':'pause','sessionId':'s1'}");
                app.Next("paused");
            }
        }

        [Fact]
        public void SeekAnswersProgressAtTheTargetAndResumesWhenAsked()
        {
            using (DesktopApp app = new DesktopApp())
            {
                app.Initialize();
                app.Start("");
                app.Send("{'type':'seek','sessionId':'s1','positionMs':1000}");
                app.Next("paused");
                // A progress event at exactly 1000 must arrive within 300 ms of the pause.
                Assert.Contains(1000L, app.Positions(300));
                app.Send("{'type':'seek','sessionId':'s1','positionMs':2000,'resume':true}");
                // With resume, playback restarts near the target; 500 ms of slack allows for
                // progress already made.
                Assert.InRange(Convert.ToInt64(app.Next("playing")["positionMs"]), 2000, 2500);
            }
        }

        [Fact]
        public void RateInsideTheRangeSpeedsPlaybackAndOneOutsideIsRefusedWithoutStoppingIt()
        {
            using (DesktopApp app = new DesktopApp())
            {
                app.Initialize();
                app.Start(",'shouldPlay':true");
                app.Next("playing");
                app.Send("{'type':'rate','sessionId':'s1','rate':2.0}");
                // The first 600 ms are thrown away so the new rate has taken effect; at 2x, 500 ms
                // should advance about 1000 ms, and 750 to 1200 is accepted.
                app.Positions(600);
                List<long> positions = app.Positions(500);
                Assert.InRange(positions.Last() - positions.First(), 750, 1200);
                // 9 lies outside the accepted range; the error must leave playback running, as the
                // positions afterwards show.
                app.Send("{'type':'rate','sessionId':'s1','rate':9}");
                Assert.Contains("(RATE_REJECTED)", app.NextError());
                positions = app.Positions(300);
                Assert.True(positions.Last() > positions.First());
            }
        }

        [Fact]
        public void TrackChangesByIndexAndByIdAndRefusesAnUnknownOne()
        {
            using (DesktopApp app = new DesktopApp())
            {
                app.Initialize();
                app.Start("");
                app.Send("{'type':'track','sessionId':'s1','index':0}");
                Assert.Equal(0, app.Next("trackChanged")["selectedTrack"]);
                // Track id "2" selects index 1, so ids and indexes differ for this file.
                app.Send("{'type':'track','sessionId':'s1','trackId':'2'}");
                Assert.Equal(1, app.Next("trackChanged")["selectedTrack"]);
                app.Send("{'type':'track','sessionId':'s1','trackId':'9'}");
                Assert.Contains("(TRACK_REJECTED)", app.NextError());
            }
        }

        [Fact]
        public void LoopKeepsPositionsBetweenItsEnds()
        {
            using (DesktopApp app = new DesktopApp())
            {
                app.Initialize();
                app.Start(",'startMs':500,'shouldPlay':true");
                // Playback already starts at 500, the loop's start, so every position seen should
                // fall between 500 and 1500.
                app.Send("{'type':'loop','sessionId':'s1','startMs':500,'endMs':1500}");
                List<long> positions = app.Positions(2500);
                Assert.All(positions, position => Assert.InRange(position, 500, 1500));
                // Zip pairs each position with the next one; for [1400, 1490, 510] it gives
                // [false, true], and a single true shows a wrap back to the start.
                Assert.Contains(positions.Zip(positions.Skip(1), (before, after) => after < before), wrapped => wrapped);
            }
        }

        [Fact]
        public void FramePlacesTheVideoWindowBelowTheWebViewAndVisibleShowsIt()
        {
            using (DesktopApp app = new DesktopApp())
            {
                app.Initialize();
                // The frame is placed relative to the web view, which the stub places at y 40, so
                // top 20 becomes y 60 in the parent while left stays 10.
                app.Start(",'frame':{'left':10,'top':20,'width':320,'height':180},'visible':true");
                // xwininfo -tree lists one child per line with its id, name and geometry; exactly
                // one child must match.
                string window = Children(app.ParentWindow).Single(line => line.Contains("LannovikMediaHost_"));
                Assert.Contains("320x180+10+60", window);
                // The first token of the trimmed line is the window id.
                Assert.Contains("IsViewable", XWindowInfo("-id " + window.Trim().Split(' ')[0]));
                app.Send("{'type':'visible','sessionId':'s1','visible':false}");
                // The marker has an unknown type and so answers an error; waiting for it gives a
                // point after the visible command has been read.
                app.Send("{'type':'marker'}");
                app.NextError();
                Assert.Contains("IsUnMapped", XWindowInfo("-id " + window.Trim().Split(' ')[0]));
            }
        }

        [Fact]
        public void PlayingToTheEndAnswersEndedAndStopAnswersStopped()
        {
            using (DesktopApp app = new DesktopApp())
            {
                app.Initialize();
                app.Start(",'startMs':3500,'shouldPlay':true");
                Assert.Equal(4000, Convert.ToInt64(app.Next("ended")["positionMs"]));
                app.Send("{'type':'stop','sessionId':'s1'}");
                app.Next("stopped");
            }
        }

        [Fact]
        public void WrongCommandsAnswerErrorsAndAnotherSessionsCommandIsIgnored()
        {
            // A file with the .mp4 extension but text content passes the URL check here and fails
            // when opened.
            string notMedia = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mp4");
            File.WriteAllText(notMedia, "not media");
            using (DesktopApp app = new DesktopApp())
            {
                app.Initialize();
                app.Send("{not json");
                Assert.Contains("(INVALID_JSON)", app.NextError());
                // Valid JSON that is not an object.
                app.Send("[1,2]");
                Assert.Contains("(INVALID_COMMAND)", app.NextError());
                app.Send("{'type':'dance'}");
                Assert.Contains("(UNKNOWN_COMMAND)", app.NextError());
                app.Send("{'type':'start','url':'" + DesktopApp.SampleUrl + "'}");
                Assert.Contains("(SESSION_REQUIRED)", app.NextError());
                // An https host outside the host's list.
                app.Send("{'type':'start','sessionId':'s1','url':'https://example.com/video.mp4'}");
                Assert.Contains("(MEDIA_URL_REJECTED)", app.NextError());
                app.Send("{'type':'start','sessionId':'s1','url':'" + new Uri(notMedia).AbsoluteUri + "'}");
                Assert.Contains("(MEDIA_OPEN_FAILED)", app.NextError());
                app.Start(",'shouldPlay':true");
                app.Next("playing");
                // A pause for another session must be ignored; the marker's error afterwards shows
                // that no paused event arrived before it.
                app.Send("{'type':'pause','sessionId':'s2'}");
                app.Send("{'type':'marker'}");
                Assert.DoesNotContain(app.Until("error"), value => (string)value["type"] == "paused");
            }
            File.Delete(notMedia);
        }

        [Fact]
        public void ShutdownOrAClosedPipeEndsTheHostWithExitCodeZero()
        {
            using (DesktopApp app = new DesktopApp())
            {
                app.Initialize();
                // Shutdown ends the host with code 0 while its input is still open.
                app.Send("{'type':'shutdown'}");
                Assert.Equal(0, app.Exit(false));
            }
            using (DesktopApp app = new DesktopApp())
            {
                app.Initialize();
                // With input closed the stub disposes the pipe, and the host also exits with 0.
                Assert.Equal(0, app.Exit(true));
            }
        }

        private static IEnumerable<string> Children(string window)
        {
            return XWindowInfo("-tree -id " + window).Split('\n');
        }

        private static string XWindowInfo(string arguments)
        {
            // Returns all of xwininfo's output, so the tests need a running X display.
            ProcessStartInfo start = new ProcessStartInfo("xwininfo", arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                return process.StandardOutput.ReadToEnd();
            }
        }
    }
}
