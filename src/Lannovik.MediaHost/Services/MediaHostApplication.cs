/*
 * Runs a Media Foundation player inside a window parented to another process's window, and drives
 * it with newline-delimited JSON commands and events over a named pipe. Run connects to the pipe
 * and checks that its server is the direct parent process. It then reads a required initialize
 * command, starts Media Foundation, creates the video window and pumps Win32 messages until that
 * window is destroyed. A reader thread parses commands and the player callback copies native
 * events; both hand work to the window thread through an action queue and a posted message.
 * Outgoing events pass through a bounded queue drained by a writer thread, and progress snapshots
 * are coalesced. A generation counter discards callbacks that belong to a replaced or stopped
 * player.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Lannovik.MediaHost
{
    internal sealed class MediaHostApplication : IDisposable
    {
        /// <summary>
        /// Upper bound, in characters, for one JSON line in either direction. ReadBoundedLine
        /// throws past it, and every serializer here uses it as its MaxJsonLength.
        /// </summary>
        private const int MaxJsonLineLength = 128 * 1024;
        /// <summary>
        /// Private message posted to the video window by QueueAction; the window procedure answers
        /// it by draining the action queue.
        /// </summary>
        private const uint WM_APP_COMMAND = 0x8001;
        private const uint TimerId = 1;
        /// <summary>
        /// The timer period doubles as the minimum spacing between timer-driven progress events in
        /// OnTimer.
        /// </summary>
        private const uint TimerIntervalMs = 25;

        private readonly string _pipeName;
        private readonly JavaScriptSerializer _writerSerializer;
        /// <summary>
        /// Serializes WriteLine calls on the shared StreamWriter.
        /// </summary>
        private readonly object _writeGate = new object();
        /// <summary>
        /// Guards _actions, which the reader thread, the player callback path and the writer thread
        /// fill and the window thread drains.
        /// </summary>
        private readonly object _queueGate = new object();
        /// <summary>
        /// Guards _outboundEvents and _latestProgressJson, and the writer loop's check of
        /// _writerStopping, so that check and the queue state are read together.
        /// </summary>
        private readonly object _outboundGate = new object();
        private readonly Queue<Action> _actions = new Queue<Action>();
        private readonly Queue<string> _outboundEvents = new Queue<string>();
        /// <summary>
        /// Auto-reset, so a Set that lands before the writer reaches WaitOne is kept and not lost.
        /// </summary>
        private readonly AutoResetEvent _outboundSignal = new AutoResetEvent(false);
        /// <summary>
        /// Audio streams of the current media item, in stream order. AudioTrack.Index equals the
        /// track's position in this list, and Id is its stream index as text.
        /// </summary>
        private readonly List<AudioTrack> _audioTracks = new List<AudioTrack>();
        private NamedPipeClientStream _pipe;
        private StreamReader _reader;
        private StreamWriter _writer;
        private Thread _readerThread;
        private Thread _writerThread;
        /// <summary>
        /// Newest serialized progress event not yet written. A later progress event overwrites it,
        /// so at most one progress line waits at a time.
        /// </summary>
        private string _latestProgressJson;
        /// <summary>
        /// Set by Dispose and read on the writer thread without the lock held at the time of the
        /// write, hence volatile.
        /// </summary>
        private volatile bool _writerStopping;
        private IntPtr _parentWindow;
        private uint _parentProcessId;
        /// <summary>
        /// Zero until CreateVideoWindow succeeds. QueueAction posts wake-up messages only when it
        /// is nonzero, so actions queued earlier wait for the next post.
        /// </summary>
        private IntPtr _videoWindow;
        private IMFPMediaPlayer _player;
        private IMFPMediaItem _mediaItem;
        private PlayerCallback _callback;
        private bool _mediaFoundationStarted;
        private bool _disposed;
        private bool _testMode;
        private bool _requestedVisible;
        private bool _desiredMuted;
        private bool _wantsPlaying;
        private bool _ready;
        private bool _audioOnly;
        /// <summary>
        /// Whether outputStarted was the last output event reported. SetOutputActive emits only
        /// when this flips.
        /// </summary>
        private bool _outputActive;
        /// <summary>
        /// True between the initial SetPosition after the item is set and the PositionSet event
        /// that leads to CompleteInitialReady. Play, pause, rate and mute treat the session as not
        /// ready during it.
        /// </summary>
        private bool _initialPositionPending;
        /// <summary>
        /// Track-change state: pending, then waiting for a pause when playing, then waiting for the
        /// same item to be set again, then waiting for the restore seek. _trackRestoreNeedsReseek
        /// marks a target that changed after the restore seek went out.
        /// </summary>
        private bool _trackChangePending;
        private bool _trackChangeWaitingForPause;
        private bool _trackChangeWaitingForMediaItem;
        private bool _trackChangeWaitingForPosition;
        private bool _trackRestoreNeedsReseek;
        private bool _trackRestorePlaying;
        /// <summary>
        /// Transport-seek state: pending, then waiting for a pause if the player was playing, then
        /// waiting for the position. Resume and loop flags describe what to do once it lands.
        /// </summary>
        private bool _transportSeekPending;
        private bool _transportSeekWaitingForPause;
        private bool _transportSeekWaitingForPosition;
        private bool _transportSeekResume;
        private bool _transportSeekIsLoop;
        private bool _loopEnabled;
        private bool _loopSeeking;
        private long _loopStartMs;
        private long _loopEndMs;
        private long _loopSeekStartedTicks;
        private long _durationMs;
        private long _pendingStartMs;
        private long _trackRestorePositionMs;
        private int _nativeVideoWidth;
        private int _nativeVideoHeight;
        private long _lastProgressTicks;
        /// <summary>
        /// Incremented by every start and by every non-replacing stop. Callbacks, media item user
        /// data and queued handlers compare against it to drop stale work.
        /// </summary>
        private long _generation;
        /// <summary>
        /// Stamped on every outgoing event, progress included, so the receiver can order them.
        /// </summary>
        private long _eventSequence;
        /// <summary>
        /// Each transport seek request bumps the revision. The issued revision records which
        /// request the outstanding SetPosition carries, so a newer request can be detected when the
        /// position lands.
        /// </summary>
        private long _transportSeekRevision;
        private long _transportSeekIssuedRevision;
        private long _transportSeekTargetMs;
        /// <summary>
        /// _sessionKey is the invariant string used for comparisons. _sessionValue is the JSON
        /// value as received, echoed back in events.
        /// </summary>
        private string _sessionKey;
        private object _sessionValue;
        /// <summary>
        /// Track id from the start command, applied when the media item is created; when empty, a
        /// Portuguese-tagged track is preferred instead.
        /// </summary>
        private string _pendingTrackId;
        /// <summary>
        /// Index of the track being switched to, or -1 when no track change is running.
        /// </summary>
        private int _trackChangeIndex = -1;
        private double _desiredRate = 1.0;
        /// <summary>
        /// Kept in a field so the delegate given to native code through the window class stays
        /// reachable while the window can still receive messages.
        /// </summary>
        private WndProc _windowProcedure;
        /// <summary>
        /// Class atom returned by RegisterClassEx; nonzero means Dispose must unregister the class.
        /// </summary>
        private ushort _windowClass;

        /// <summary>
        /// Only stores the pipe name and prepares the outbound serializer; no I/O happens until
        /// Run.
        /// </summary>
        internal MediaHostApplication(string pipeName)
        {
            _pipeName = pipeName;
            _writerSerializer = new JavaScriptSerializer();
            _writerSerializer.MaxJsonLength = MaxJsonLineLength;
        }

        /// <summary>
        /// Order matters: the pipe and writer must exist before initialize handling can report
        /// errors, Media Foundation must start before a player can be created, and the window must
        /// exist before the reader can post actions. Returns 3, 4 or 5 for the setup failures
        /// below, and 0 once the message loop ends. Failures in connecting or in reading the first
        /// line are thrown, not returned.
        /// </summary>
        internal int Run()
        {
            ConnectAndAuthenticatePipe();
            // Started before the initialize command is read, so errors raised while validating it
            // can already be delivered.
            StartWriterThread();
            Dictionary<string, object> command = ReadInitialCommand();
            if (!InitializeFromCommand(command))
            {
                return 3;
            }
            int hr = NativeMethods.MFStartup(0x00020070, 0);
            if (hr < 0)
            {
                SendError(null, "MF_STARTUP_FAILED", hr);
                return 4;
            }
            // Recorded so Dispose calls MFShutdown only when MFStartup succeeded.
            _mediaFoundationStarted = true;
            NativeMethods.SetProcessDpiAwarenessContext(new IntPtr(-4));
            if (!CreateVideoWindow())
            {
                SendError(null, "VIDEO_WINDOW_CREATE_FAILED", Marshal.GetHRForLastWin32Error());
                return 5;
            }
            // Sent before the reader thread exists, so it is queued before any reply to a later
            // command.
            SendEvent(CreateEvent("initialized", null));
            StartReaderThread();
            // Drives OnTimer: parent-window liveness, loop-end detection and progress reporting.
            NativeMethods.SetTimer(_videoWindow, new UIntPtr(TimerId), TimerIntervalMs, IntPtr.Zero);
            NativeMessage message;
            // GetMessage returns 0 after PostQuitMessage, which the window procedure issues on
            // WM_DESTROY. It also stops on -1, so either ends Run with 0.
            while (NativeMethods.GetMessage(out message, IntPtr.Zero, 0, 0) > 0)
            {
                NativeMethods.TranslateMessage(ref message);
                NativeMethods.DispatchMessage(ref message);
            }
            return 0;
        }

        /// <summary>
        /// Connects within 10 seconds at Identification impersonation level, which lets the server
        /// identify this client but not act as it. The connection is accepted only if the pipe's
        /// server process is the direct parent of this process, and that id is saved for the
        /// parent-window ownership check. Both streams use UTF-8 without a byte order mark, with
        /// exceptions on invalid bytes, and leave the pipe open so Dispose can close all three
        /// separately.
        /// </summary>
        private void ConnectAndAuthenticatePipe()
        {
            _pipe = new NamedPipeClientStream(
                ".",
                _pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous,
                TokenImpersonationLevel.Identification);
            _pipe.Connect(10000);
            _pipe.ReadMode = PipeTransmissionMode.Byte;
            uint serverId;
            if (!NativeMethods.GetNamedPipeServerProcessId(_pipe.SafePipeHandle.DangerousGetHandle(), out serverId))
            {
                throw new InvalidOperationException("PIPE_SERVER_ID_UNAVAILABLE");
            }
            uint parentId = ProcessSecurity.GetDirectParentProcessId();
            // A parent id of 0 means it could not be found, and it is rejected the same as a
            // mismatch.
            if (parentId == 0 || serverId != parentId)
            {
                throw new UnauthorizedAccessException("PIPE_SERVER_NOT_PARENT");
            }
            _parentProcessId = serverId;
            UTF8Encoding encoding = new UTF8Encoding(false, true);
            _reader = new StreamReader(_pipe, encoding, false, 4096, true);
            _writer = new StreamWriter(_pipe, encoding, 4096, true);
            // "\n" matches the framing ReadBoundedLine expects, and AutoFlush pushes every event
            // line onto the pipe as it is written.
            _writer.NewLine = "\n";
            _writer.AutoFlush = true;
        }

        /// <summary>
        /// The first line must be a JSON object whose type is exactly "initialize". End of stream
        /// throws EndOfStreamException, and malformed JSON lets the serializer's exception leave
        /// Run.
        /// </summary>
        private Dictionary<string, object> ReadInitialCommand()
        {
            string line = ReadBoundedLine(_reader);
            if (line == null)
            {
                throw new EndOfStreamException();
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = MaxJsonLineLength;
            object value = serializer.DeserializeObject(line);
            Dictionary<string, object> command = value as Dictionary<string, object>;
            if (command == null || !string.Equals(Json.GetString(command, "type"), "initialize", StringComparison.Ordinal))
            {
                throw new InvalidDataException("INITIALIZE_REQUIRED");
            }
            return command;
        }

        /// <summary>
        /// parentHwnd must be a decimal string parsed with NumberStyles.None, so "1311024" passes
        /// while "-5", "+5" or " 12" fail. Zero is accepted only in test mode, where the video
        /// window becomes a top-level popup. Any nonzero handle must name an existing window owned
        /// by the process verified as the pipe server. testMode is read before these checks so the
        /// zero case can consult it.
        /// </summary>
        private bool InitializeFromCommand(Dictionary<string, object> command)
        {
            string parentValue = Json.GetString(command, "parentHwnd");
            long parentInteger;
            if (!long.TryParse(parentValue, NumberStyles.None, CultureInfo.InvariantCulture, out parentInteger) || parentInteger < 0)
            {
                SendError(null, "INVALID_PARENT_WINDOW", unchecked((int)0x80070057));
                return false;
            }
            _testMode = Json.GetBoolean(command, "testMode", false);

            _parentWindow = new IntPtr(parentInteger);
            // In test mode with no parent window, the ownership check below is skipped entirely.
            if (_parentWindow == IntPtr.Zero)
            {
                if (!_testMode)
                {
                    SendError(null, "INVALID_PARENT_WINDOW", unchecked((int)0x80070057));
                    return false;
                }
                return true;
            }
            if (!NativeMethods.IsWindow(_parentWindow))
            {
                SendError(null, "INVALID_PARENT_WINDOW", unchecked((int)0x80070057));
                return false;
            }
            uint owner;
            NativeMethods.GetWindowThreadProcessId(_parentWindow, out owner);
            if (owner == 0 || owner != _parentProcessId)
            {
                SendError(null, "PARENT_WINDOW_OWNER_MISMATCH", unchecked((int)0x80070005));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Registers a window class named with this process id, then creates a 1x1 window at the
        /// origin. It is a child of the parent window, or a popup when the parent is zero. It stays
        /// hidden until ApplyWindowVisibility shows it, and SetFrame later gives it its real
        /// position and size.
        /// </summary>
        private bool CreateVideoWindow()
        {
            // Assigned to the field before registration so the same delegate instance is both
            // registered and kept reachable.
            _windowProcedure = WindowProcedure;
            string className = "LannovikMediaHost_" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
            WindowClassEx windowClass = new WindowClassEx();
            windowClass.cbSize = (uint)Marshal.SizeOf(typeof(WindowClassEx));
            windowClass.style = 0x0003;
            windowClass.lpfnWndProc = _windowProcedure;
            windowClass.hInstance = NativeMethods.GetModuleHandle(null);
            windowClass.hCursor = NativeMethods.LoadCursor(IntPtr.Zero, new IntPtr(32512));
            windowClass.hbrBackground = NativeMethods.GetStockObject(4);
            windowClass.lpszClassName = className;
            _windowClass = NativeMethods.RegisterClassEx(ref windowClass);
            if (_windowClass == 0)
            {
                return false;
            }

            // WS_POPUP or WS_CHILD, each with WS_CLIPSIBLINGS | WS_CLIPCHILDREN.
            uint style = _parentWindow == IntPtr.Zero ? 0x86000000u : 0x46000000u;
            // WS_EX_NOACTIVATE | WS_EX_TRANSPARENT | WS_EX_NOPARENTNOTIFY.
            _videoWindow = NativeMethods.CreateWindowEx(
                0x08000024u,
                className,
                "",
                style,
                0,
                0,
                1,
                1,
                _parentWindow,
                IntPtr.Zero,
                windowClass.hInstance,
                IntPtr.Zero);
            return _videoWindow != IntPtr.Zero;
        }

        /// <summary>
        /// Background thread, so it does not keep the process alive once the message loop returns.
        /// </summary>
        private void StartReaderThread()
        {
            _readerThread = new Thread(PipeReaderLoop);
            _readerThread.IsBackground = true;
            _readerThread.Name = "LANNOVIK media command reader";
            _readerThread.Start();
        }

        private void StartWriterThread()
        {
            _writerThread = new Thread(PipeWriterLoop);
            _writerThread.IsBackground = true;
            _writerThread.Name = "LANNOVIK media event writer";
            _writerThread.Start();
        }

        /// <summary>
        /// Writes queued events first, then the latest progress snapshot, and exits on stopping
        /// only once both are empty, so Dispose lets pending events drain first. A write failure
        /// queues a shutdown and ends the thread.
        /// </summary>
        private void PipeWriterLoop()
        {
            while (true)
            {
                string value = null;
                lock (_outboundGate)
                {
                    if (_outboundEvents.Count > 0)
                    {
                        value = _outboundEvents.Dequeue();
                    }
                    else if (_latestProgressJson != null)
                    {
                        value = _latestProgressJson;
                        _latestProgressJson = null;
                    }
                    else if (_writerStopping)
                    {
                        break;
                    }
                }
                if (value == null)
                {
                    // Nothing to send: sleep until SendEvent or Dispose sets the signal, then
                    // re-check under the lock.
                    _outboundSignal.WaitOne();
                    continue;
                }
                try
                {
                    lock (_writeGate)
                    {
                        _writer.WriteLine(value);
                    }
                }
                catch
                {
                    QueueAction(ShutdownFromPipe);
                    break;
                }
            }
        }

        /// <summary>
        /// Parses each line on this thread and hands the work to the window thread. Bad JSON
        /// becomes an INVALID_JSON error and a non-object value such as an array becomes
        /// INVALID_COMMAND. Both are rejected-request codes, so playback continues. An over-length
        /// line, invalid UTF-8 or a broken pipe throws, and it is swallowed. Both that and end of
        /// stream reach the finally block, which queues a shutdown.
        /// </summary>
        private void PipeReaderLoop()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = MaxJsonLineLength;
            Action invalidJson = null;
            Action invalidCommand = null;
            try
            {
                while (!_disposed)
                {
                    string line = ReadBoundedLine(_reader);
                    if (line == null)
                    {
                        break;
                    }
                    Dictionary<string, object> command = null;
                    try
                    {
                        command = serializer.DeserializeObject(line) as Dictionary<string, object>;
                    }
                    catch
                    {
                        // The error delegates are built once and reused for every later bad line.
                        if (invalidJson == null)
                        {
                            invalidJson = delegate { SendError(_sessionValue, "INVALID_JSON", unchecked((int)0x80070057)); };
                        }
                        QueueAction(invalidJson);
                        continue;
                    }
                    if (command == null)
                    {
                        if (invalidCommand == null)
                        {
                            invalidCommand = delegate { SendError(_sessionValue, "INVALID_COMMAND", unchecked((int)0x80070057)); };
                        }
                        QueueAction(invalidCommand);
                        continue;
                    }
                    // command is declared inside the loop body, so each queued delegate captures
                    // its own dictionary.
                    QueueAction(delegate { HandleCommand(command); });
                }
            }
            catch
            {
            }
            finally
            {
                QueueAction(ShutdownFromPipe);
            }
        }

        /// <summary>
        /// Reads one character at a time. Line feed ends a line and carriage returns are dropped
        /// wherever they appear, so "a\r\nb\n" yields "a" then "b". End of stream returns any
        /// partial line, or null when nothing was read. The length check follows the append, so
        /// exactly MaxJsonLineLength characters pass and one more throws.
        /// </summary>
        private static string ReadBoundedLine(StreamReader reader)
        {
            StringBuilder builder = new StringBuilder();
            while (true)
            {
                int value = reader.Read();
                if (value < 0)
                {
                    return builder.Length == 0 ? null : builder.ToString();
                }
                if (value == '\n')
                {
                    return builder.ToString();
                }
                if (value == '\r')
                {
                    continue;
                }
                builder.Append((char)value);
                if (builder.Length > MaxJsonLineLength)
                {
                    throw new InvalidDataException("JSON_LINE_TOO_LONG");
                }
            }
        }

        /// <summary>
        /// Dropped silently once disposed. The enqueue happens under the lock, but the post happens
        /// outside it. Several posts can find the queue already emptied by an earlier drain, which
        /// is harmless since DrainActions stops at an empty queue.
        /// </summary>
        private void QueueAction(Action action)
        {
            if (action == null || _disposed)
            {
                return;
            }
            lock (_queueGate)
            {
                _actions.Enqueue(action);
            }
            if (_videoWindow != IntPtr.Zero)
            {
                NativeMethods.PostMessage(_videoWindow, WM_APP_COMMAND, UIntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Takes one action at a time under the lock and runs it outside the lock, so an action can
        /// queue more work without deadlock. Anything queued meanwhile is run in the same drain. A
        /// throwing action becomes COMMAND_FAILED, which is not a rejected-request code, so it also
        /// stops playback.
        /// </summary>
        private void DrainActions()
        {
            while (true)
            {
                Action action;
                lock (_queueGate)
                {
                    if (_actions.Count == 0)
                    {
                        break;
                    }
                    action = _actions.Dequeue();
                }
                try
                {
                    action();
                }
                catch
                {
                    SendError(_sessionValue, "COMMAND_FAILED", unchecked((int)0x80004005));
                }
            }
        }

        /// <summary>
        /// start needs no session match because it creates the session. frame and visible accept a
        /// missing sessionId, shutdown ignores it, and the other commands are silently ignored
        /// unless the session matches. A seek without "resume" keeps the current play intent.
        /// </summary>
        private void HandleCommand(Dictionary<string, object> command)
        {
            string type = Json.GetString(command, "type");
            if (string.IsNullOrEmpty(type))
            {
                SendError(Json.Get(command, "sessionId"), "INVALID_COMMAND", unchecked((int)0x80070057));
                return;
            }
            switch (type)
            {
                case "start":
                    StartMedia(command);
                    break;
                case "play":
                    if (MatchesSession(command)) Play();
                    break;
                case "pause":
                    if (MatchesSession(command)) Pause();
                    break;
                case "stop":
                    if (MatchesSession(command)) StopMedia(false);
                    break;
                case "seek":
                    if (MatchesSession(command)) Seek(Json.GetInt64(command, "positionMs", -1), Json.GetBoolean(command, "resume", _wantsPlaying));
                    break;
                case "rate":
                    if (MatchesSession(command)) SetRate(Json.GetDouble(command, "rate", 1.0));
                    break;
                case "mute":
                    if (MatchesSession(command)) SetMuted(Json.GetBoolean(command, "muted", true));
                    break;
                case "track":
                    if (MatchesSession(command)) SetTrack(command);
                    break;
                case "loop":
                    if (MatchesSession(command)) SetLoop(command);
                    break;
                case "frame":
                    if (Json.Get(command, "sessionId") == null || MatchesSession(command)) SetFrame(command);
                    break;
                case "visible":
                    if (Json.Get(command, "sessionId") == null || MatchesSession(command)) SetVisible(Json.GetBoolean(command, "visible", false));
                    break;
                case "shutdown":
                    ShutdownFromPipe();
                    break;
                default:
                    SendError(Json.Get(command, "sessionId"), "UNKNOWN_COMMAND", unchecked((int)0x80070057));
                    break;
            }
        }

        /// <summary>
        /// Validates the session id and URL before touching current playback, so a rejected start
        /// leaves the running session alone. It then stops and shuts down the old player, bumps the
        /// generation and resets all per-session state from the command. It creates a muted player
        /// and asks it to open the URL asynchronously with the generation as user data. Opening
        /// continues in HandleMediaItemCreated.
        /// </summary>
        private void StartMedia(Dictionary<string, object> command)
        {
            object sessionValue = Json.Get(command, "sessionId");
            string sessionKey = Json.AsInvariantString(sessionValue);
            if (sessionValue == null || string.IsNullOrEmpty(sessionKey))
            {
                SendError(sessionValue, "SESSION_REQUIRED", unchecked((int)0x80070057));
                return;
            }
            string rawUrl = Json.GetString(command, "url");
            Uri uri;
            if (!UrlPolicy.TryValidate(rawUrl, _testMode, out uri))
            {
                SendError(sessionValue, "MEDIA_URL_REJECTED", unchecked((int)0x80070005));
                return;
            }

            StopMedia(true);
            ShutdownPlayer();
            long generation = Interlocked.Increment(ref _generation);
            _sessionValue = sessionValue;
            _sessionKey = sessionKey;
            _ready = false;
            _durationMs = 0;
            _pendingStartMs = Math.Max(0, Json.GetInt64(command, "startMs", 0));
            _desiredRate = 1.0;
            _desiredMuted = Json.GetBoolean(command, "muted", false);
            // Play intent falls back from shouldPlay to autoPlay to play, and defaults to false
            // when none is present.
            _wantsPlaying = Json.GetBoolean(command, "shouldPlay", Json.GetBoolean(command, "autoPlay", Json.GetBoolean(command, "play", false)));
            _audioOnly = Json.GetBoolean(command, "isAudio", false);
            // Visibility defaults to hidden for audio and shown for video; the window still
            // appears only after ready.
            _requestedVisible = Json.GetBoolean(command, "visible", !_audioOnly);
            _pendingTrackId = Json.GetString(command, "trackId");
            _loopEnabled = false;
            _loopSeeking = false;
            _initialPositionPending = false;
            ResetTrackChange();
            ResetTransportSeek();
            _audioTracks.Clear();
            Dictionary<string, object> frame = Json.GetDictionary(command, "frame");
            if (frame != null)
            {
                // The frame dictionary is passed directly; SetFrame falls back to its argument
                // when it has no nested "frame".
                SetFrame(frame);
            }
            ApplyWindowVisibility();

            int hr = CreatePlayer(generation);
            if (hr < 0)
            {
                SendError(_sessionValue, "PLAYER_CREATE_FAILED", hr);
                return;
            }
            _player.SetMute(true);
            // Out-of-range start rates fall back to 1.0 silently, unlike the rate command, which
            // rejects them. The rate is applied only once the player reports the item set.
            _desiredRate = NormalizeRate(Json.GetDouble(command, "rate", 1.0));
            hr = _player.CreateMediaItemFromURL(rawUrl, false, new UIntPtr((ulong)generation), IntPtr.Zero);
            uri = null;
            rawUrl = null;
            if (hr < 0)
            {
                SendError(_sessionValue, "MEDIA_OPEN_FAILED", hr);
            }
        }

        /// <summary>
        /// Creates the player bound to a callback carrying this generation, so events from a
        /// later-replaced player are recognizable. A success result with a null player becomes a
        /// generic failure code. The player starts muted, and audio is unmuted only where playback
        /// is wanted.
        /// </summary>
        private int CreatePlayer(long generation)
        {
            _callback = new PlayerCallback(this, generation);
            IMFPMediaPlayer createdPlayer;
            int hr = NativeMethods.MFPCreateMediaPlayer(null, false, 0x00000001, _callback, _videoWindow, out createdPlayer);
            if (hr < 0 || createdPlayer == null)
            {
                _player = null;
                return hr < 0 ? hr : unchecked((int)0x80004005);
            }
            _player = createdPlayer;
            _player.SetBorderColor(0x00000000);
            _player.SetAspectRatioMode(1); // MFVideoARMode_PreservePicture
            _player.SetMute(true);
            return 0;
        }

        /// <summary>
        /// The fields are cleared before the native calls, so a throw part-way still leaves this
        /// instance without the old player. The exception is swallowed.
        /// </summary>
        private void ShutdownPlayer()
        {
            IMFPMediaPlayer player = _player;
            _player = null;
            _mediaItem = null;
            if (player == null)
            {
                return;
            }
            try
            {
                player.SetMute(true);
                player.Stop();
                player.ClearMediaItem();
                player.Shutdown();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Owns one reference added in ReceiveMediaEvent, and every path releases it exactly once.
        /// The wrapper from GetObjectForIUnknown holds its own reference. Stale generations are
        /// dropped quietly, and a failure of the current generation is reported. The generation is
        /// stored on the item so later events can be matched. After tracks are enumerated, a
        /// requested track id must exist or the session stops here with TRACK_REJECTED. Otherwise a
        /// Portuguese-tagged track is chosen quietly, and the item goes to the player, continuing
        /// in HandleMediaItemSet.
        /// </summary>
        private void HandleMediaItemCreated(IntPtr mediaItemPointer, long generation, int eventHr)
        {
            if (eventHr < 0)
            {
                if (generation == _generation)
                {
                    SendError(_sessionValue, "MEDIA_OPEN_FAILED", eventHr);
                }
                ReleaseAddedReference(mediaItemPointer);
                return;
            }
            if (generation != _generation || mediaItemPointer == IntPtr.Zero)
            {
                ReleaseAddedReference(mediaItemPointer);
                return;
            }
            IMFPMediaItem mediaItem = null;
            try
            {
                mediaItem = Marshal.GetObjectForIUnknown(mediaItemPointer) as IMFPMediaItem;
            }
            finally
            {
                ReleaseAddedReference(mediaItemPointer);
            }
            if (mediaItem == null)
            {
                SendError(_sessionValue, "MEDIA_ITEM_INVALID", unchecked((int)0x80004005));
                return;
            }
            mediaItem.SetUserData(new UIntPtr((ulong)generation));
            _mediaItem = mediaItem;

            EnumerateAudioTracks(mediaItem);
            if (!string.IsNullOrEmpty(_pendingTrackId))
            {
                if (!SelectTrackOnItem(_pendingTrackId, false)) return;
            }
            else
            {
                AudioTrack portuguese = FindPreferredPortugueseTrack();
                if (portuguese != null && !portuguese.Selected)
                {
                    SelectTrackOnItem(portuguese.Id, false, false);
                }
            }

            int hr = _player.SetMediaItem(mediaItem);
            if (hr < 0)
            {
                SendError(_sessionValue, "MEDIA_SET_FAILED", hr);
            }
        }

        /// <summary>
        /// Ignores items that are not, by COM identity, the current one. It serves two flows. After
        /// a track change re-sets the same item, it seeks back to the saved position. On first
        /// open, it reads the duration and native size, applies a non-default rate and seeks to
        /// startMs. In both cases the PositionSet event moves things on.
        /// </summary>
        private void HandleMediaItemSet(IntPtr mediaItemPointer, int eventHr)
        {
            if (eventHr < 0)
            {
                ReleaseAddedReference(mediaItemPointer);
                SendError(_sessionValue, "MEDIA_SET_FAILED", eventHr);
                return;
            }
            IMFPMediaItem eventMediaItem = null;
            try
            {
                if (mediaItemPointer != IntPtr.Zero)
                {
                    eventMediaItem = Marshal.GetObjectForIUnknown(mediaItemPointer) as IMFPMediaItem;
                }
            }
            finally
            {
                ReleaseAddedReference(mediaItemPointer);
            }
            if (_mediaItem == null || eventMediaItem == null || !ComIdentity.IsSame(_mediaItem, eventMediaItem))
            {
                return;
            }

            if (_trackChangeWaitingForMediaItem)
            {
                _trackChangeWaitingForMediaItem = false;
                _trackChangeWaitingForPosition = true;
                _player.SetMute(true);
                if (SeekPosition(_trackRestorePositionMs, "SEEK_FAILED") < 0)
                {
                    ResetTrackChange();
                }
                return;
            }

            _durationMs = ReadDuration(_mediaItem);
            NativeSize videoSize;
            NativeSize aspectRatio;
            if (_player.GetNativeVideoSize(out videoSize, out aspectRatio) < 0)
            {
                // Audio-only or failed queries leave the size at zero, and the ready event reports
                // zero for audio in any case.
                videoSize.Width = 0;
                videoSize.Height = 0;
            }
            _nativeVideoWidth = Math.Max(0, videoSize.Width);
            _nativeVideoHeight = Math.Max(0, videoSize.Height);
            _initialPositionPending = true;
            _player.SetMute(true);
            if (_desiredRate != 1.0)
            {
                _player.SetRate((float)_desiredRate);
            }
            if (SeekPosition(_pendingStartMs, "SEEK_FAILED") < 0)
            {
                _initialPositionPending = false;
            }
        }

        /// <summary>
        /// Sends ready, with duration, size, tracks and the selected index, before starting
        /// playback, so the receiver sees ready ahead of any playing event. The rate is re-applied
        /// because it may have changed while seeks were pending. If play is not wanted, the player
        /// stays muted and paused at startMs.
        /// </summary>
        private void CompleteInitialReady()
        {
            _ready = true;
            _player.SetRate((float)_desiredRate);
            _player.UpdateVideo();
            ApplyWindowVisibility();
            Dictionary<string, object> readyEvent = CreateEvent("ready", _sessionValue);
            readyEvent["durationMs"] = _durationMs;
            readyEvent["width"] = _audioOnly ? 0 : _nativeVideoWidth;
            readyEvent["height"] = _audioOnly ? 0 : _nativeVideoHeight;
            readyEvent["tracks"] = SerializeAudioTracks();
            readyEvent["selectedTrack"] = GetSelectedTrackIndex();
            SendEvent(readyEvent);

            if (_wantsPlaying)
            {
                _player.SetMute(_desiredMuted);
                int hr = _player.Play();
                if (hr < 0)
                {
                    _player.SetMute(true);
                    SendError(_sessionValue, "PLAY_FAILED", hr);
                }
            }
            else
            {
                _player.SetMute(true);
            }
        }

        /// <summary>
        /// The intent is recorded first so deferred paths pick it up: during a transport seek only
        /// the resume flag flips. Before ready or mid track-change, CompleteInitialReady or
        /// CompleteTrackChange reads _wantsPlaying later. Audio is unmuted just before Play.
        /// </summary>
        private void Play()
        {
            _wantsPlaying = true;
            if (_transportSeekPending)
            {
                _transportSeekResume = true;
                return;
            }
            if (!_ready || _player == null || _trackChangePending)
            {
                return;
            }
            _player.SetMute(_desiredMuted);
            int hr = _player.Play();
            if (hr < 0)
            {
                _player.SetMute(true);
                SendError(_sessionValue, "PLAY_FAILED", hr);
            }
        }

        /// <summary>
        /// Mutes at once even when the pause itself has to wait. Before ready, clearing the intent
        /// is enough because CompleteInitialReady then stays paused. During a transport seek,
        /// clearing resume makes its completion send paused. During a track change, the call is
        /// made only while the change still waits for its pause; later stages read the intent in
        /// CompleteTrackChange.
        /// </summary>
        private void Pause()
        {
            _wantsPlaying = false;
            if (_player == null)
            {
                return;
            }
            _player.SetMute(true);
            if (!_ready || _initialPositionPending)
            {
                return;
            }
            if (_transportSeekPending)
            {
                _transportSeekResume = false;
                return;
            }
            if (_trackChangePending && !_trackChangeWaitingForPause)
            {
                return;
            }
            int hr = _player.Pause();
            if (hr < 0)
            {
                SendError(_sessionValue, "PAUSE_FAILED", hr);
            }
        }

        /// <summary>
        /// With replacing true, it only clears per-session state and keeps the player, visibility
        /// and generation for StartMedia to handle. With replacing false, it also hides the window,
        /// sends stopped for the ending session and shuts the player down. It also bumps the
        /// generation so in-flight callbacks are dropped. outputStopped, if output was active, goes
        /// out before stopped.
        /// </summary>
        private void StopMedia(bool replacing)
        {
            object endedSession = _sessionValue;
            if (_player != null)
            {
                _wantsPlaying = false;
                _player.SetMute(true);
                _player.Stop();
                _player.ClearMediaItem();
            }
            _ready = false;
            _mediaItem = null;
            _durationMs = 0;
            _loopEnabled = false;
            _loopSeeking = false;
            _initialPositionPending = false;
            ResetTrackChange();
            ResetTransportSeek();
            _audioTracks.Clear();
            SetOutputActive(false);
            if (!replacing)
            {
                _requestedVisible = false;
                ApplyWindowVisibility();
                if (endedSession != null) SendEvent(CreateEvent("stopped", endedSession));
                ShutdownPlayer();
                Interlocked.Increment(ref _generation);
            }
        }

        /// <summary>
        /// Ignored before ready or for negative positions. A known duration caps the target, e.g. a
        /// 90000 ms seek in a 60000 ms item goes to 60000.
        /// </summary>
        private void Seek(long positionMs, bool resume)
        {
            if (!_ready || positionMs < 0)
            {
                return;
            }
            if (_durationMs > 0 && positionMs > _durationMs)
            {
                positionMs = _durationMs;
            }
            BeginTransportSeek(positionMs, resume, false);
        }

        /// <summary>
        /// During a track change, the target is folded into the restore position. If that restore
        /// seek is already out, a re-seek is flagged for when it lands. Otherwise each call bumps
        /// the revision and overwrites the target, and a call while one is pending stops there. For
        /// example, seeks to 10000 then 20000 while the first SetPosition is out: revision 2 is
        /// recorded, the PositionSet for revision 1 triggers a new SetPosition to 20000, and the
        /// next one completes.
        /// </summary>
        private void BeginTransportSeek(long positionMs, bool resume, bool isLoop)
        {
            if (_player == null || !_ready)
            {
                return;
            }
            if (_durationMs > 0 && positionMs > _durationMs) positionMs = _durationMs;

            if (_trackChangePending)
            {
                _trackRestorePositionMs = Math.Max(0, positionMs);
                _trackRestorePlaying = resume;
                _wantsPlaying = resume;
                _loopSeeking = isLoop;
                _player.SetMute(true);
                SetOutputActive(false);
                if (_trackChangeWaitingForPosition)
                {
                    _trackRestoreNeedsReseek = true;
                }
                return;
            }
            ++_transportSeekRevision;
            _transportSeekTargetMs = Math.Max(0, positionMs);
            _transportSeekResume = resume;
            _transportSeekIsLoop = isLoop;
            _wantsPlaying = resume;
            _loopSeeking = isLoop;
            _player.SetMute(true);
            SetOutputActive(false);
            if (_transportSeekPending)
            {
                return;
            }
            _transportSeekPending = true;
            int state;
            // The code treats GetState's value 2 as playing. The seek then waits for the Pause
            // event, which calls IssueTransportPosition.
            bool playing = _player.GetState(out state) >= 0 && state == 2;
            if (playing)
            {
                _transportSeekWaitingForPause = true;
                int hr = _player.Pause();
                if (hr < 0)
                {
                    ResetTransportSeek();
                    SendError(_sessionValue, "SEEK_FAILED", hr);
                }
            }
            else
            {
                IssueTransportPosition();
            }
        }

        /// <summary>
        /// Records which revision this position request carries before sending it. On failure,
        /// SeekPosition has already reported the error, so only the seek state is reset here.
        /// </summary>
        private void IssueTransportPosition()
        {
            if (!_transportSeekPending)
            {
                return;
            }
            _transportSeekWaitingForPause = false;
            _transportSeekWaitingForPosition = true;
            _transportSeekIssuedRevision = _transportSeekRevision;
            string code = _transportSeekIsLoop ? "LOOP_SEEK_FAILED" : "SEEK_FAILED";
            if (SeekPosition(_transportSeekTargetMs, code) < 0)
            {
                ResetTransportSeek();
            }
        }

        /// <summary>
        /// Resumes only if both the seek's resume flag and the current intent still say play, so a
        /// Pause during the seek wins. It re-applies the buffered rate and sends a progress event
        /// with isPlaying false at the target. That progress goes through the coalescing slot and
        /// can be overtaken by a later timer snapshot. It then plays, or stays muted and sends
        /// paused.
        /// </summary>
        private void CompleteTransportPosition()
        {
            if (!_transportSeekPending || !_transportSeekWaitingForPosition)
            {
                return;
            }
            if (_transportSeekIssuedRevision != _transportSeekRevision)
            {
                // A newer transport seek was requested after this position request completed.
                IssueTransportPosition();
                return;
            }

            bool resume = _transportSeekResume && _wantsPlaying;
            long position = _transportSeekTargetMs;
            ResetTransportSeek();
            _player.SetRate((float)_desiredRate);
            Dictionary<string, object> progress = CreateEvent("progress", _sessionValue);
            progress["positionMs"] = position;
            progress["durationMs"] = _durationMs;
            progress["isPlaying"] = false;
            SendEvent(progress);

            if (resume)
            {
                _player.SetMute(_desiredMuted);
                int hr = _player.Play();
                if (hr < 0)
                {
                    _player.SetMute(true);
                    SendError(_sessionValue, "PLAY_FAILED", hr);
                }
            }
            else
            {
                _player.SetMute(true);
                SendEvent(CreateEvent("paused", _sessionValue));
            }
        }

        /// <summary>
        /// Also clears _loopSeeking. The revision counter itself keeps counting.
        /// </summary>
        private void ResetTransportSeek()
        {
            _transportSeekPending = false;
            _transportSeekWaitingForPause = false;
            _transportSeekWaitingForPosition = false;
            _transportSeekResume = false;
            _transportSeekIsLoop = false;
            _transportSeekTargetMs = 0;
            _transportSeekIssuedRevision = 0;
            _loopSeeking = false;
        }

        /// <summary>
        /// Clamps to a known duration, then converts milliseconds by multiplying by 10000, e.g.
        /// 1500 ms becomes 15,000,000. The checked block makes an overflowing position throw, and
        /// the caller's handler reports COMMAND_FAILED or WINDOW_EVENT_FAILED. Errors are reported
        /// here with the caller's code, and callers only undo their own state.
        /// </summary>
        private int SeekPosition(long positionMs, string errorCode = "SEEK_FAILED")
        {
            if (_durationMs > 0 && positionMs > _durationMs)
            {
                positionMs = _durationMs;
            }
            checked
            {
                PropVariant value = PropVariant.FromInt64(positionMs * 10000L);
                Guid timeFormat = Guid.Empty;
                int hr = _player.SetPosition(ref timeFormat, ref value);
                if (hr < 0)
                {
                    SendError(_sessionValue, errorCode, hr);
                }
                return hr;
            }
        }

        /// <summary>
        /// Accepts 0.25 to 4.0 inclusive. NaN, infinities and anything outside that range send
        /// RATE_REJECTED, which leaves playback running. While the session is not ready or a seek
        /// or track change is pending, the rate is only stored; the completion paths apply
        /// _desiredRate.
        /// </summary>
        private void SetRate(double requestedRate)
        {
            if (double.IsNaN(requestedRate) || double.IsInfinity(requestedRate) || requestedRate < 0.25 || requestedRate > 4.0)
            {
                SendError(_sessionValue, "RATE_REJECTED", unchecked((int)0x80070057));
                return;
            }
            // Keep rate changes buffered until the Media Foundation seek completes.
            _desiredRate = requestedRate;
            if (_player == null || !_ready || _initialPositionPending || _transportSeekPending || _trackChangePending)
            {
                return;
            }
            int hr = _player.SetRate((float)requestedRate);
            if (hr < 0)
            {
                SendError(_sessionValue, "RATE_FAILED", hr);
            }
        }

        /// <summary>
        /// Same range as SetRate, but returns 1.0 instead of rejecting, e.g. 8.0 becomes 1.0 while
        /// 0.5 stays 0.5.
        /// </summary>
        private static double NormalizeRate(double requestedRate)
        {
            const double defaultRate = 1.0;
            if (double.IsNaN(requestedRate) || double.IsInfinity(requestedRate) || requestedRate < 0.25 || requestedRate > 4.0)
            {
                return defaultRate;
            }
            return requestedRate;
        }

        /// <summary>
        /// Audio is on only if no gate applies, play is wanted and mute is off. Unmuting while
        /// paused stores the wish, and Play or a completion path applies it later.
        /// </summary>
        private void SetMuted(bool muted)
        {
            _desiredMuted = muted;
            if (_player != null)
            {
                bool gate = !_ready || _initialPositionPending || _transportSeekPending || _trackChangePending;
                _player.SetMute(gate || !_wantsPlaying || _desiredMuted);
            }
        }

        /// <summary>
        /// An index from 0 to int.MaxValue wins and is checked against the track list in
        /// BeginTrackChange. Otherwise "trackId" or else "id" is looked up, and an unknown id sends
        /// TRACK_REJECTED. A command with neither does nothing. Ignored before ready.
        /// </summary>
        private void SetTrack(Dictionary<string, object> command)
        {
            if (!_ready)
            {
                return;
            }
            long requestedIndex = Json.GetInt64(command, "index", -1);
            if (requestedIndex >= 0 && requestedIndex <= int.MaxValue)
            {
                BeginTrackChange((int)requestedIndex);
                return;
            }
            string requestedId = Json.GetString(command, "trackId", Json.GetString(command, "id"));
            if (!string.IsNullOrEmpty(requestedId))
            {
                for (int index = 0; index < _audioTracks.Count; index++)
                {
                    if (string.Equals(_audioTracks[index].Id, requestedId, StringComparison.Ordinal))
                    {
                        BeginTrackChange(_audioTracks[index].Index);
                        return;
                    }
                }
                SendError(_sessionValue, "TRACK_REJECTED", unchecked((int)0x80070057));
            }
        }

        /// <summary>
        /// Convenience overload that reports failures.
        /// </summary>
        private bool SelectTrackOnItem(string trackId, bool emitEvent)
        {
            return SelectTrackOnItem(trackId, emitEvent, true);
        }

        /// <summary>
        /// Sets the selection on every audio stream, enabling only the chosen one; non-audio
        /// streams are left untouched. On the first failing call it restores each stream to its
        /// recorded Selected flag, ignoring those results. It then reports failure unless silenced.
        /// The flags change only after all calls succeed, so they always describe the last
        /// successful selection.
        /// </summary>
        private bool SelectTrackOnItem(string trackId, bool emitEvent, bool reportFailure)
        {
            if (_mediaItem == null)
            {
                return false;
            }
            AudioTrack selected = null;
            for (int index = 0; index < _audioTracks.Count; index++)
            {
                if (string.Equals(_audioTracks[index].Id, trackId, StringComparison.Ordinal))
                {
                    selected = _audioTracks[index];
                    break;
                }
            }
            if (selected == null)
            {
                if (reportFailure)
                {
                    SendError(_sessionValue, "TRACK_REJECTED", unchecked((int)0x80070057));
                }
                return false;
            }
            bool changeSucceeded = true;
            for (int index = 0; index < _audioTracks.Count; index++)
            {
                AudioTrack track = _audioTracks[index];
                int hr = _mediaItem.SetStreamSelection(track.StreamIndex, track == selected);
                if (hr < 0)
                {
                    changeSucceeded = false;
                    break;
                }
            }
            if (!changeSucceeded)
            {
                for (int index = 0; index < _audioTracks.Count; index++)
                {
                    AudioTrack track = _audioTracks[index];
                    _mediaItem.SetStreamSelection(track.StreamIndex, track.Selected);
                }
                if (reportFailure)
                {
                    SendError(_sessionValue, "TRACK_CHANGE_FAILED", unchecked((int)0x80004005));
                }
                return false;
            }
            for (int index = 0; index < _audioTracks.Count; index++)
            {
                _audioTracks[index].Selected = _audioTracks[index] == selected;
            }
            if (emitEvent)
            {
                Dictionary<string, object> trackChanged = CreateEvent("trackChanged", _sessionValue);
                trackChanged["selectedTrack"] = selected.Index;
                SendEvent(trackChanged);
            }
            return true;
        }

        /// <summary>
        /// Maps a list index to its id; an index not in the list always reports TRACK_REJECTED,
        /// regardless of any flag.
        /// </summary>
        private bool SelectTrackOnItem(int index, bool emitEvent)
        {
            AudioTrack selected = null;
            for (int candidate = 0; candidate < _audioTracks.Count; candidate++)
            {
                if (_audioTracks[candidate].Index == index)
                {
                    selected = _audioTracks[candidate];
                    break;
                }
            }
            if (selected == null)
            {
                SendError(_sessionValue, "TRACK_REJECTED", unchecked((int)0x80070057));
                return false;
            }
            return SelectTrackOnItem(selected.Id, emitEvent);
        }

        /// <summary>
        /// Ignored quietly while another track change or a transport seek is running. A track that
        /// is already selected is answered with trackChanged and no player work. Otherwise the
        /// current position and play intent are saved. A playing player is paused first, and its
        /// Pause event calls ApplyTrackChangeSelection; a paused one goes straight there.
        /// </summary>
        private void BeginTrackChange(int index)
        {
            if (_mediaItem == null || _trackChangePending || _transportSeekPending)
            {
                return;
            }
            AudioTrack requested = null;
            for (int candidate = 0; candidate < _audioTracks.Count; candidate++)
            {
                if (_audioTracks[candidate].Index == index)
                {
                    requested = _audioTracks[candidate];
                    break;
                }
            }
            if (requested == null)
            {
                SendError(_sessionValue, "TRACK_REJECTED", unchecked((int)0x80070057));
                return;
            }
            if (requested.Selected)
            {
                Dictionary<string, object> alreadySelected = CreateEvent("trackChanged", _sessionValue);
                alreadySelected["selectedTrack"] = requested.Index;
                SendEvent(alreadySelected);
                return;
            }

            _trackChangePending = true;
            _trackChangeIndex = index;
            _trackRestorePositionMs = ReadPosition();
            _trackRestorePlaying = _wantsPlaying;
            _player.SetMute(true);
            if (_trackRestorePlaying)
            {
                _trackChangeWaitingForPause = true;
                int hr = _player.Pause();
                if (hr < 0)
                {
                    ResetTrackChange();
                    SendError(_sessionValue, "TRACK_CHANGE_FAILED", hr);
                }
                return;
            }
            ApplyTrackChangeSelection();
        }

        /// <summary>
        /// Changes stream selection, then sets the same media item on the player again. Its
        /// MediaItemSet event seeks back to the saved position, and that PositionSet completes the
        /// change. Any failure abandons the change; a bad index has already been reported by
        /// SelectTrackOnItem.
        /// </summary>
        private void ApplyTrackChangeSelection()
        {
            _trackChangeWaitingForPause = false;
            if (!_trackChangePending || !SelectTrackOnItem(_trackChangeIndex, false))
            {
                ResetTrackChange();
                return;
            }
            _trackChangeWaitingForMediaItem = true;
            int hr = _player.SetMediaItem(_mediaItem);
            if (hr < 0)
            {
                ResetTrackChange();
                SendError(_sessionValue, "TRACK_CHANGE_FAILED", hr);
            }
        }

        /// <summary>
        /// Reads the selected index before clearing state. Resumes from the current _wantsPlaying,
        /// not the saved one, so a Play, Pause or seek made during the change decides the outcome.
        /// Reapplies the buffered rate.
        /// </summary>
        private void CompleteTrackChange()
        {
            int selectedTrack = GetSelectedTrackIndex();
            _trackChangeWaitingForPosition = false;
            _trackRestoreNeedsReseek = false;
            _trackChangePending = false;
            _trackChangeIndex = -1;
            _loopSeeking = false;
            _player.SetRate((float)_desiredRate);
            if (_wantsPlaying)
            {
                _player.SetMute(_desiredMuted);
                _player.Play();
            }
            else
            {
                _player.SetMute(true);
            }
            Dictionary<string, object> trackChanged = CreateEvent("trackChanged", _sessionValue);
            trackChanged["selectedTrack"] = selectedTrack;
            SendEvent(trackChanged);
        }

        /// <summary>
        /// Also clears _loopSeeking, as any interrupted loop restart is abandoned with the change.
        /// </summary>
        private void ResetTrackChange()
        {
            _trackChangePending = false;
            _trackChangeWaitingForPause = false;
            _trackChangeWaitingForMediaItem = false;
            _trackChangeWaitingForPosition = false;
            _trackRestoreNeedsReseek = false;
            _trackRestorePlaying = false;
            _trackRestorePositionMs = 0;
            _trackChangeIndex = -1;
            _loopSeeking = false;
        }

        /// <summary>
        /// Invalid bounds disable looping rather than report an error. A known duration caps the
        /// end, e.g. start 5000, end 90000 in a 60000 ms item loops 5000 to 60000. Start 60000, end
        /// 70000 in the same item collapses to an empty range and disables it. Settings made before
        /// the duration is known are not capped.
        /// </summary>
        private void SetLoop(Dictionary<string, object> command)
        {
            long start = Json.GetInt64(command, "startMs", -1);
            long end = Json.GetInt64(command, "endMs", -1);
            if (start < 0 || end <= start)
            {
                _loopEnabled = false;
                _loopSeeking = false;
                return;
            }
            if (_durationMs > 0 && end > _durationMs)
            {
                end = _durationMs;
            }
            if (end <= start)
            {
                _loopEnabled = false;
                _loopSeeking = false;
                return;
            }
            _loopStartMs = start;
            _loopEndMs = end;
            _loopEnabled = true;
            _loopSeeking = false;
        }

        /// <summary>
        /// Accepts a flat frame or one nested under "frame", preferring left/top over x/y. Position
        /// is clamped to the 16-bit signed range and size to 0 to 16384, e.g. x -40000 becomes
        /// -32768 and width 20000 becomes 16384. The window is never sized below 1x1, so a zero
        /// width or height hides it instead.
        /// </summary>
        private void SetFrame(Dictionary<string, object> command)
        {
            Dictionary<string, object> frame = Json.GetDictionary(command, "frame");
            if (frame != null)
            {
                command = frame;
            }
            int x = Json.GetInt32(command, "left", Json.GetInt32(command, "x", 0));
            int y = Json.GetInt32(command, "top", Json.GetInt32(command, "y", 0));
            int width = Json.GetInt32(command, "width", 0);
            int height = Json.GetInt32(command, "height", 0);
            x = Math.Max(short.MinValue, Math.Min(short.MaxValue, x));
            y = Math.Max(short.MinValue, Math.Min(short.MaxValue, y));
            width = Math.Max(0, Math.Min(16384, width));
            height = Math.Max(0, Math.Min(16384, height));
            NativePoint rendererOffset;
            // Frame coordinates are taken as relative to the renderer child window when one is
            // found, and shifted into the parent's client space.
            if (TryGetRendererOffset(out rendererOffset))
            {
                x += rendererOffset.X;
                y += rendererOffset.Y;
            }
            // SWP_NOACTIVATE | SWP_NOOWNERZORDER.
            NativeMethods.SetWindowPos(
                _videoWindow,
                IntPtr.Zero,
                x,
                y,
                Math.Max(1, width),
                Math.Max(1, height),
                0x0210u);
            if (_player != null)
            {
                _player.UpdateVideo();
            }
            if (width == 0 || height == 0)
            {
                NativeMethods.ShowWindow(_videoWindow, 0);
            }
            else
            {
                ApplyWindowVisibility();
            }
        }

        /// <summary>
        /// Finds the first child of the parent with a fixed class name and maps that child's client
        /// origin into the parent's client coordinates. For example, a child starting 80 pixels
        /// down the parent's client area yields offset (0, 80), so a frame top of 10 lands at 90.
        /// Returns false without a parent, without that child, or if either conversion fails.
        /// </summary>
        private bool TryGetRendererOffset(out NativePoint offset)
        {
            offset = default(NativePoint);
            if (_parentWindow == IntPtr.Zero || !NativeMethods.IsWindow(_parentWindow))
            {
                return false;
            }
            IntPtr renderer = NativeMethods.FindWindowEx(_parentWindow, IntPtr.Zero, "Chrome_RenderWidgetHostHWND", null);
            if (renderer == IntPtr.Zero)
            {
                return false;
            }
            NativePoint rendererOrigin = default(NativePoint);
            if (!NativeMethods.ClientToScreen(renderer, ref rendererOrigin) ||
                !NativeMethods.ScreenToClient(_parentWindow, ref rendererOrigin))
            {
                return false;
            }
            offset = rendererOrigin;
            return true;
        }

        /// <summary>
        /// Records the request only; ApplyWindowVisibility decides whether the window actually
        /// appears.
        /// </summary>
        private void SetVisible(bool visible)
        {
            _requestedVisible = visible;
            ApplyWindowVisibility();
        }

        /// <summary>
        /// Shown only when requested, ready and not audio-only, so a visible request before ready
        /// takes effect in CompleteInitialReady.
        /// </summary>
        private void ApplyWindowVisibility()
        {
            if (_videoWindow != IntPtr.Zero)
            {
                // SW_SHOWNA or SW_HIDE.
                NativeMethods.ShowWindow(_videoWindow, (_requestedVisible && _ready && !_audioOnly) ? 8 : 0);
            }
        }

        /// <summary>
        /// Rebuilds the track list, skipping everything when the stream count cannot be read or
        /// exceeds 1024. Streams whose major type is unreadable or not audio are skipped. Labels
        /// fall back to a count of audio tracks found so far. For example, streams video 0, audio 1
        /// without language, audio 2 tagged "en" give track 0 with id "1" and label "Audio 1", and
        /// track 1 with id "2" and label "en".
        /// </summary>
        private void EnumerateAudioTracks(IMFPMediaItem item)
        {
            _audioTracks.Clear();
            uint streamCount;
            if (item.GetNumberOfStreams(out streamCount) < 0 || streamCount > 1024)
            {
                return;
            }
            for (uint streamIndex = 0; streamIndex < streamCount; streamIndex++)
            {
                Guid mediaType;
                if (!TryReadGuidAttribute(item, streamIndex, MediaFoundationAttributes.MF_MT_MAJOR_TYPE, out mediaType) ||
                    mediaType != MediaFoundationAttributes.MFMediaType_Audio)
                {
                    continue;
                }
                int enabled;
                bool selected = item.GetStreamSelection(streamIndex, out enabled) >= 0 && enabled != 0;
                string language = TryReadStringAttribute(item, streamIndex, MediaFoundationAttributes.MF_SD_LANGUAGE);
                string label = string.IsNullOrWhiteSpace(language) ? "Audio " + (_audioTracks.Count + 1).ToString(CultureInfo.InvariantCulture) : language;
                int index = _audioTracks.Count;
                _audioTracks.Add(new AudioTrack(index, streamIndex.ToString(CultureInfo.InvariantCulture), streamIndex, label, language, selected));
            }
        }

        /// <summary>
        /// Lowest rank wins and ties keep the earlier track. The comparison is strict and unmatched
        /// tags rank int.MaxValue, so null is returned when no track has a Portuguese tag.
        /// </summary>
        private AudioTrack FindPreferredPortugueseTrack()
        {
            AudioTrack bestTrack = null;
            int bestRank = int.MaxValue;
            for (int index = 0; index < _audioTracks.Count; index++)
            {
                AudioTrack candidate = _audioTracks[index];
                int rank = PortugueseLanguageRank(candidate.Language);
                if (rank < bestRank)
                {
                    bestTrack = candidate;
                    bestRank = rank;
                }
            }
            return bestTrack;
        }

        /// <summary>
        /// Splits on hyphens and underscores, lowercases and rejoins with hyphens, then ranks:
        /// "pt_BR" becomes "pt-br" for 0, "PT-pt" gives 1, "pt" 2, "por" 3. Any other tag starting
        /// with "pt" or "por", such as "pt-AO", gives 4. Empty or non-matching tags get
        /// int.MaxValue.
        /// </summary>
        private static int PortugueseLanguageRank(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return int.MaxValue;
            }
            string[] parts = value.Trim().Split(new char[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return int.MaxValue;
            }
            string[] normalized = new string[parts.Length];
            for (int index = 0; index < parts.Length; index++)
            {
                normalized[index] = parts[index].Trim().ToLowerInvariant();
                if (normalized[index].Length == 0)
                {
                    return int.MaxValue;
                }
            }
            string fullTag = string.Join("-", normalized);
            if (fullTag == "pt-br")
            {
                return 0;
            }
            if (fullTag == "pt-pt")
            {
                return 1;
            }
            if (fullTag == "pt")
            {
                return 2;
            }
            if (fullTag == "por")
            {
                return 3;
            }
            return normalized[0] == "pt" || normalized[0] == "por" ? 4 : int.MaxValue;
        }

        /// <summary>
        /// Accepts only variant type 72 with a non-null pointer and copies a Guid from that
        /// pointer. The variant is cleared in every case, including the failure returns.
        /// </summary>
        private static bool TryReadGuidAttribute(IMFPMediaItem item, uint streamIndex, Guid key, out Guid value)
        {
            value = Guid.Empty;
            PropVariant attribute = new PropVariant();
            try
            {
                int hr = item.GetStreamAttribute(streamIndex, ref key, out attribute);
                if (hr < 0 || attribute.VariantType != 72 || attribute.PointerValue == IntPtr.Zero)
                {
                    return false;
                }
                value = (Guid)Marshal.PtrToStructure(attribute.PointerValue, typeof(Guid));
                return true;
            }
            finally
            {
                NativeMethods.PropVariantClear(ref attribute);
            }
        }

        /// <summary>
        /// Variant type 31 is read as a null-terminated UTF-16 string and type 8 with
        /// PtrToStringBSTR. Every other type, a null pointer or a failed read gives an empty
        /// string. The variant is always cleared afterwards.
        /// </summary>
        private static string TryReadStringAttribute(IMFPMediaItem item, uint streamIndex, Guid key)
        {
            PropVariant attribute = new PropVariant();
            try
            {
                int hr = item.GetStreamAttribute(streamIndex, ref key, out attribute);
                if (hr < 0 || attribute.PointerValue == IntPtr.Zero)
                {
                    return string.Empty;
                }
                if (attribute.VariantType == 31)
                {
                    return Marshal.PtrToStringUni(attribute.PointerValue) ?? string.Empty;
                }
                if (attribute.VariantType == 8)
                {
                    return Marshal.PtrToStringBSTR(attribute.PointerValue) ?? string.Empty;
                }
                return string.Empty;
            }
            finally
            {
                NativeMethods.PropVariantClear(ref attribute);
            }
        }

        /// <summary>
        /// Each entry carries index, id, label, language and selected, in list order, as sent in
        /// the ready event.
        /// </summary>
        private object[] SerializeAudioTracks()
        {
            object[] tracks = new object[_audioTracks.Count];
            for (int index = 0; index < _audioTracks.Count; index++)
            {
                AudioTrack track = _audioTracks[index];
                Dictionary<string, object> value = new Dictionary<string, object>();
                value["index"] = track.Index;
                value["id"] = track.Id;
                value["label"] = track.Label;
                value["language"] = track.Language;
                value["selected"] = track.Selected;
                tracks[index] = value;
            }
            return tracks;
        }

        /// <summary>
        /// Falls back to the first track when none is flagged selected, and to -1 when there are no
        /// audio tracks.
        /// </summary>
        private int GetSelectedTrackIndex()
        {
            for (int index = 0; index < _audioTracks.Count; index++)
            {
                if (_audioTracks[index].Selected)
                {
                    return _audioTracks[index].Index;
                }
            }
            return _audioTracks.Count == 0 ? -1 : _audioTracks[0].Index;
        }

        /// <summary>
        /// Divides by 10000 to get milliseconds and floors negatives at 0. A failed read also gives
        /// 0, which means unknown and turns off every duration clamp, since they test _durationMs
        /// &gt; 0.
        /// </summary>
        private long ReadDuration(IMFPMediaItem item)
        {
            PropVariant value = new PropVariant();
            Guid timeFormat = Guid.Empty;
            try
            {
                int hr = item.GetDuration(ref timeFormat, out value);
                if (hr < 0)
                {
                    return 0;
                }
                return Math.Max(0, value.AsInt64() / 10000L);
            }
            finally
            {
                NativeMethods.PropVariantClear(ref value);
            }
        }

        /// <summary>
        /// Reports 0 before ready or when the player cannot give a position, e.g. a value of
        /// 15,000,000 reads as 1500 ms.
        /// </summary>
        private long ReadPosition()
        {
            if (_player == null || !_ready)
            {
                return 0;
            }
            PropVariant value = new PropVariant();
            Guid timeFormat = Guid.Empty;
            try
            {
                int hr = _player.GetPosition(ref timeFormat, out value);
                if (hr < 0)
                {
                    return 0;
                }
                return Math.Max(0, value.AsInt64() / 10000L);
            }
            finally
            {
                NativeMethods.PropVariantClear(ref value);
            }
        }

        /// <summary>
        /// Shuts the host down when a nonzero parent window no longer exists. Once ready, it
        /// restarts a loop when playback passes the loop end and nothing else is repositioning,
        /// reporting the loop start rather than the stale position. Progress goes out at most once
        /// per timer period. isPlaying needs both the play intent and active output.
        /// </summary>
        private void OnTimer()
        {
            if (_parentWindow != IntPtr.Zero && !NativeMethods.IsWindow(_parentWindow))
            {
                ShutdownFromPipe();
                return;
            }
            if (!_ready || _sessionValue == null)
            {
                return;
            }
            long position = ReadPosition();
            long now = Stopwatch.GetTimestamp();
            if (_loopEnabled && _wantsPlaying && !_transportSeekPending && !_trackChangePending && position >= _loopEndMs)
            {
                _loopSeekStartedTicks = now;
                BeginTransportSeek(_loopStartMs, true, true);
                position = _loopStartMs;
            }
            if (_lastProgressTicks == 0 || ElapsedMilliseconds(_lastProgressTicks, now) >= TimerIntervalMs)
            {
                _lastProgressTicks = now;
                Dictionary<string, object> progressEvent = CreateEvent("progress", _sessionValue);
                progressEvent["positionMs"] = position;
                progressEvent["durationMs"] = _durationMs;
                progressEvent["isPlaying"] = _wantsPlaying && _outputActive;
                SendEvent(progressEvent);
            }
        }

        /// <summary>
        /// Returns 0 for an unset start or a clock that has not advanced. Otherwise it converts
        /// ticks using Stopwatch.Frequency, e.g. 300,000 ticks at 10,000,000 per second is 30 ms.
        /// </summary>
        private static long ElapsedMilliseconds(long start, long end)
        {
            if (start <= 0 || end <= start)
            {
                return 0;
            }
            return (long)(((end - start) * 1000.0) / Stopwatch.Frequency);
        }

        /// <summary>
        /// Never matches a command without sessionId or when no session has been started; ids
        /// compare as invariant strings, ordinally.
        /// </summary>
        private bool MatchesSession(Dictionary<string, object> command)
        {
            object sessionId = Json.Get(command, "sessionId");
            return sessionId != null && _sessionKey != null &&
                   string.Equals(Json.AsInvariantString(sessionId), _sessionKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Copies the header and, for events that carry a media item, takes a reference. The
        /// pointer then stays usable until the queued handler releases it. Events from an older
        /// generation are dropped here without taking any reference. For MediaItemCreated the
        /// generation comes from the user data given to CreateMediaItemFromURL, which
        /// HandleMediaItemCreated checks separately.
        /// </summary>
        internal void ReceiveMediaEvent(IntPtr eventHeaderPointer, long callbackGeneration)
        {
            if (eventHeaderPointer == IntPtr.Zero || _disposed || callbackGeneration != Interlocked.Read(ref _generation))
            {
                return;
            }
            MediaPlayerEventHeader header;
            try
            {
                header = (MediaPlayerEventHeader)Marshal.PtrToStructure(eventHeaderPointer, typeof(MediaPlayerEventHeader));
            }
            catch
            {
                return;
            }
            IntPtr mediaItemPointer = IntPtr.Zero;
            long eventGeneration = callbackGeneration;
            if (header.EventType == MediaPlayerEventType.MediaItemCreated)
            {
                MediaItemCreatedEvent createdEvent = (MediaItemCreatedEvent)Marshal.PtrToStructure(eventHeaderPointer, typeof(MediaItemCreatedEvent));
                mediaItemPointer = createdEvent.MediaItem;
                eventGeneration = (long)createdEvent.UserData.ToUInt64();
                AddReference(mediaItemPointer);
            }
            else if (HasMediaItemPayload(header.EventType))
            {
                MediaItemSetEvent mediaEvent = (MediaItemSetEvent)Marshal.PtrToStructure(eventHeaderPointer, typeof(MediaItemSetEvent));
                mediaItemPointer = mediaEvent.MediaItem;
                AddReference(mediaItemPointer);
            }
            QueueAction(delegate { HandleMediaEvent(header.EventType, header.Result, mediaItemPointer, eventGeneration, callbackGeneration); });
        }

        /// <summary>
        /// Event types whose payload is read through the MediaItemSetEvent layout to obtain an item
        /// pointer.
        /// </summary>
        private static bool HasMediaItemPayload(MediaPlayerEventType type)
        {
            return type == MediaPlayerEventType.PlaybackStarted ||
                   type == MediaPlayerEventType.Pause ||
                   type == MediaPlayerEventType.Stop ||
                   type == MediaPlayerEventType.PositionSet ||
                   type == MediaPlayerEventType.RateSet ||
                   type == MediaPlayerEventType.MediaItemSet ||
                   type == MediaPlayerEventType.FrameStep ||
                   type == MediaPlayerEventType.MediaItemCleared ||
                   type == MediaPlayerEventType.PlaybackEnded;
        }

        /// <summary>
        /// Rechecks the generation because a start or stop may have run between queueing and
        /// handling, and releases the reference if so. A started event that is not wanted is muted
        /// and paused, unless a pause is already in flight. An unplanned pause while play is wanted
        /// resumes. PositionSet serves the track-change restore first, then the initial seek, then
        /// transport seeks. Playback end restarts a loop when one is active and play is wanted, and
        /// otherwise reports ended.
        /// </summary>
        private void HandleMediaEvent(MediaPlayerEventType type, int hr, IntPtr mediaItemPointer, long eventGeneration, long callbackGeneration)
        {
            if (callbackGeneration != Interlocked.Read(ref _generation))
            {
                ReleaseAddedReference(mediaItemPointer);
                return;
            }
            if (type == MediaPlayerEventType.MediaItemCreated)
            {
                HandleMediaItemCreated(mediaItemPointer, eventGeneration, hr);
                return;
            }
            if (type == MediaPlayerEventType.MediaItemSet)
            {
                HandleMediaItemSet(mediaItemPointer, hr);
                return;
            }
            // IsCurrentEventMediaItem releases the added reference on every path, so returning
            // here leaks nothing.
            if (HasMediaItemPayload(type) && !IsCurrentEventMediaItem(mediaItemPointer, callbackGeneration))
            {
                return;
            }
            // Any failed or error event goes through SendError, which stops playback.
            if (hr < 0 || type == MediaPlayerEventType.Error)
            {
                SendError(_sessionValue, "MEDIA_EVENT_FAILED", hr);
                return;
            }
            if (type == MediaPlayerEventType.PlaybackStarted)
            {
                if (!_ready || _initialPositionPending || !_wantsPlaying || _transportSeekPending || _trackChangePending)
                {
                    _player.SetMute(true);
                    if (!_transportSeekWaitingForPause && !_trackChangeWaitingForPause)
                    {
                        _player.Pause();
                    }
                    return;
                }
                SetOutputActive(true);
                Dictionary<string, object> playing = CreateEvent("playing", _sessionValue);
                playing["positionMs"] = ReadPosition();
                SendEvent(playing);
                return;
            }
            if (type == MediaPlayerEventType.Pause)
            {
                SetOutputActive(false);
                if (_transportSeekWaitingForPause)
                {
                    IssueTransportPosition();
                    return;
                }
                if (_trackChangeWaitingForPause)
                {
                    ApplyTrackChangeSelection();
                    return;
                }
                if (!_ready || _initialPositionPending || _transportSeekPending || _trackChangePending)
                {
                    return;
                }
                if (_wantsPlaying)
                {
                    _player.SetMute(_desiredMuted);
                    _player.Play();
                    return;
                }
                Dictionary<string, object> paused = CreateEvent("paused", _sessionValue);
                paused["positionMs"] = ReadPosition();
                SendEvent(paused);
                return;
            }
            if (type == MediaPlayerEventType.PositionSet)
            {
                if (_trackChangeWaitingForPosition)
                {
                    if (_trackRestoreNeedsReseek)
                    {
                        _trackRestoreNeedsReseek = false;
                        _player.SetMute(true);
                        if (SeekPosition(_trackRestorePositionMs, "TRACK_CHANGE_FAILED") < 0)
                        {
                            ResetTrackChange();
                        }
                    }
                    else
                    {
                        CompleteTrackChange();
                    }
                    return;
                }
                if (_initialPositionPending)
                {
                    _initialPositionPending = false;
                    CompleteInitialReady();
                    return;
                }
                if (_transportSeekWaitingForPosition)
                {
                    CompleteTransportPosition();
                    return;
                }
            }
            else if (type == MediaPlayerEventType.PlaybackEnded)
            {
                if (_loopEnabled && _wantsPlaying)
                {
                    _loopSeekStartedTicks = Stopwatch.GetTimestamp();
                    BeginTransportSeek(_loopStartMs, true, true);
                    return;
                }
                _wantsPlaying = false;
                _player.SetMute(true);
                SetOutputActive(false);
                Dictionary<string, object> ended = CreateEvent("ended", _sessionValue);
                ended["positionMs"] = _durationMs;
                ended["durationMs"] = _durationMs;
                SendEvent(ended);
            }
        }

        /// <summary>
        /// The item must be the current one by COM identity and carry the callback's generation as
        /// user data; both guard against events from an item the player has since replaced.
        /// </summary>
        private bool IsCurrentEventMediaItem(IntPtr mediaItemPointer, long callbackGeneration)
        {
            if (mediaItemPointer == IntPtr.Zero || _mediaItem == null)
            {
                ReleaseAddedReference(mediaItemPointer);
                return false;
            }
            IMFPMediaItem eventMediaItem = null;
            try
            {
                eventMediaItem = Marshal.GetObjectForIUnknown(mediaItemPointer) as IMFPMediaItem;
            }
            finally
            {
                ReleaseAddedReference(mediaItemPointer);
            }
            if (eventMediaItem == null || !ComIdentity.IsSame(_mediaItem, eventMediaItem))
            {
                return false;
            }
            UIntPtr userData;
            return eventMediaItem.GetUserData(out userData) >= 0 && (long)userData.ToUInt64() == callbackGeneration;
        }

        /// <summary>
        /// Paired with ReleaseAddedReference; both ignore a zero pointer so callers need not check.
        /// </summary>
        private static void AddReference(IntPtr pointer)
        {
            if (pointer != IntPtr.Zero)
            {
                Marshal.AddRef(pointer);
            }
        }

        private static void ReleaseAddedReference(IntPtr pointer)
        {
            if (pointer != IntPtr.Zero)
            {
                Marshal.Release(pointer);
            }
        }

        /// <summary>
        /// Rejected-request codes report without touching playback. Every other code stops the
        /// player, clears the play intent and marks output inactive. The HRESULT is formatted as
        /// eight uppercase hex digits of its unsigned value, e.g. -1 becomes "0xFFFFFFFF".
        /// </summary>
        private void SendError(object sessionId, string code, int hr)
        {
            bool rejectedRequest = code == "RATE_REJECTED" || code == "TRACK_REJECTED" || code == "UNKNOWN_COMMAND" || code == "INVALID_JSON" || code == "INVALID_COMMAND";
            if (!rejectedRequest)
            {
                _wantsPlaying = false;
                if (_player != null)
                {
                    _player.SetMute(true);
                    _player.Stop();
                }
                SetOutputActive(false);
            }
            Dictionary<string, object> error = CreateEvent("error", sessionId);
            error["code"] = ErrorNumber(code);
            error["message"] = "Windows native media playback failed (" + code + ").";
            error["hresult"] = "0x" + unchecked((uint)hr).ToString("X8", CultureInfo.InvariantCulture);
            SendEvent(error);
        }

        /// <summary>
        /// Codes not listed, including the rejected-request codes, COMMAND_FAILED and
        /// WINDOW_EVENT_FAILED, all map to 4001.
        /// </summary>
        private static int ErrorNumber(string code)
        {
            switch (code)
            {
                case "MEDIA_URL_REJECTED": return 4101;
                case "MEDIA_OPEN_FAILED": return 4102;
                case "MEDIA_SET_FAILED": return 4103;
                case "PLAY_FAILED": return 4104;
                case "PAUSE_FAILED": return 4105;
                case "SEEK_FAILED": return 4106;
                case "RATE_FAILED": return 4107;
                case "TRACK_CHANGE_FAILED": return 4108;
                case "LOOP_SEEK_FAILED": return 4109;
                case "MF_STARTUP_FAILED": return 4110;
                case "PLAYER_CREATE_FAILED": return 4111;
                default: return 4001;
            }
        }

        /// <summary>
        /// Emits only on a real change and only while a session value exists, so repeated calls
        /// cost nothing.
        /// </summary>
        private void SetOutputActive(bool active)
        {
            if (_outputActive == active)
            {
                return;
            }
            _outputActive = active;
            if (_sessionValue != null)
            {
                SendEvent(CreateEvent(active ? "outputStarted" : "outputStopped", _sessionValue));
            }
        }

        private static Dictionary<string, object> CreateEvent(string type, object sessionId)
        {
            Dictionary<string, object> value = new Dictionary<string, object>();
            value["type"] = type;
            value["sessionId"] = sessionId;
            return value;
        }

        /// <summary>
        /// The sequence number is taken before queueing, so a progress event replaced in the slot
        /// leaves a gap in the sequence. Non-progress events are capped at 256 pending. At the cap
        /// the new event is dropped and a shutdown is queued. Serialization or other failures are
        /// swallowed, and after Dispose nothing is sent.
        /// </summary>
        private void SendEvent(Dictionary<string, object> value)
        {
            if (_writer == null || value == null || _disposed)
            {
                return;
            }
            try
            {
                value["eventSequence"] = Interlocked.Increment(ref _eventSequence);
                string json = _writerSerializer.Serialize(value);
                bool ephemeralProgress = string.Equals(Json.GetString(value, "type"), "progress", StringComparison.Ordinal);
                lock (_outboundGate)
                {
                    if (ephemeralProgress)
                    {
                        // Progress snapshots are advisory: only the latest one is kept, and it never
                        // displaces queued acknowledgements or lifecycle events.
                        _latestProgressJson = json;
                    }
                    else
                    {
                        if (_outboundEvents.Count >= 256)
                        {
                            QueueAction(ShutdownFromPipe);
                            return;
                        }
                        _outboundEvents.Enqueue(json);
                    }
                }
                _outboundSignal.Set();
            }
            catch
            {
            }
        }

        /// <summary>
        /// WM_DESTROY posts the quit message that ends Run's loop, WM_ERASEBKGND returns 1, and hit
        /// tests return -1 rather than reaching DefWindowProc. A throw in a handler sends
        /// WINDOW_EVENT_FAILED, which stops playback, and the message then falls through to
        /// DefWindowProc.
        /// </summary>
        private IntPtr WindowProcedure(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam)
        {
            try
            {
                switch (message)
                {
                    case WM_APP_COMMAND:
                        DrainActions();
                        return IntPtr.Zero;
                    case 0x0113: // WM_TIMER
                        OnTimer();
                        return IntPtr.Zero;
                    case 0x000F: // WM_PAINT
                    {
                        NativePaint paint;
                        NativeMethods.BeginPaint(window, out paint);
                        if (_player != null)
                        {
                            _player.UpdateVideo();
                        }
                        NativeMethods.EndPaint(window, ref paint);
                        return IntPtr.Zero;
                    }
                    case 0x0005: // WM_SIZE
                        if (_player != null) _player.UpdateVideo();
                        return IntPtr.Zero;
                    case 0x0010: // WM_CLOSE
                        ShutdownFromPipe();
                        return IntPtr.Zero;
                    case 0x0002: // WM_DESTROY
                        NativeMethods.PostQuitMessage(0);
                        return IntPtr.Zero;
                    case 0x0014: // WM_ERASEBKGND
                        return new IntPtr(1);
                    case 0x0084: // WM_NCHITTEST
                        return new IntPtr(-1);
                }
            }
            catch
            {
                SendError(_sessionValue, "WINDOW_EVENT_FAILED", unchecked((int)0x80004005));
            }
            return NativeMethods.DefWindowProc(window, message, wParam, lParam);
        }

        /// <summary>
        /// Stops the player and destroys the window; the resulting WM_DESTROY ends the message loop
        /// and Run returns 0. Full cleanup is left to Dispose. Without a window there is nothing to
        /// destroy, so the quit message is posted directly.
        /// </summary>
        private void ShutdownFromPipe()
        {
            if (_disposed)
            {
                return;
            }
            if (_player != null)
            {
                _player.SetMute(true);
                _player.Stop();
            }
            if (_videoWindow != IntPtr.Zero)
            {
                NativeMethods.DestroyWindow(_videoWindow);
            }
            else
            {
                NativeMethods.PostQuitMessage(0);
            }
        }

        /// <summary>
        /// Runs once. Setting _disposed first stops new events and actions, and the writer is told
        /// to stop once its queue is drained. The player, window, class and Media Foundation are
        /// then torn down in reverse order of setup. The writer is given up to 500 ms to finish
        /// before the streams and pipe are closed, and another 500 ms afterwards. Joins are skipped
        /// when Dispose runs on the writer thread itself, and the signal is disposed last because
        /// the writer waits on it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _writerStopping = true;
            _outboundSignal.Set();
            if (_videoWindow != IntPtr.Zero)
            {
                NativeMethods.KillTimer(_videoWindow, new UIntPtr(TimerId));
            }
            if (_player != null)
            {
                try
                {
                    _player.SetMute(true);
                    _player.Stop();
                    _player.ClearMediaItem();
                    _player.Shutdown();
                }
                catch
                {
                }
                _player = null;
            }
            _mediaItem = null;
            if (_videoWindow != IntPtr.Zero && NativeMethods.IsWindow(_videoWindow))
            {
                NativeMethods.DestroyWindow(_videoWindow);
            }
            _videoWindow = IntPtr.Zero;
            if (_windowClass != 0)
            {
                NativeMethods.UnregisterClass(new IntPtr(_windowClass), NativeMethods.GetModuleHandle(null));
                _windowClass = 0;
            }
            if (_mediaFoundationStarted)
            {
                NativeMethods.MFShutdown();
                _mediaFoundationStarted = false;
            }
            if (_writerThread != null && !ReferenceEquals(_writerThread, Thread.CurrentThread))
            {
                try { _writerThread.Join(500); } catch { }
            }
            try
            {
                if (_writer != null) _writer.Dispose();
            }
            catch
            {
            }
            try
            {
                if (_reader != null) _reader.Dispose();
            }
            catch
            {
            }
            try
            {
                if (_pipe != null) _pipe.Dispose();
            }
            catch
            {
            }
            if (_writerThread != null && !ReferenceEquals(_writerThread, Thread.CurrentThread) && _writerThread.IsAlive)
            {
                try { _writerThread.Join(500); } catch { }
            }
            try
            {
                _outboundSignal.Dispose();
            }
            catch
            {
            }
        }
    }
}
