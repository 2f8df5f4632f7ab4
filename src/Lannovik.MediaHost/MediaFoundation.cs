/*
 * Declares the managed side of the Media Foundation player interop: COM interfaces for the player
 * and its media items, the PROPVARIANT and event structures they exchange, and a small record for
 * audio tracks. Native code calls PlayerCallback.OnMediaPlayerEvent with a pointer to an event
 * header. The callback forwards that pointer, tagged with the generation it was built with, to
 * MediaHostApplication.ReceiveMediaEvent. The pointed-to memory reads as MediaPlayerEventHeader
 * and, depending on EventType, as one of the larger event structs that begin with the same header.
 */
using System;
using System.Runtime.InteropServices;

namespace Lannovik.MediaHost {
    /// <summary>
    /// Describes one audio stream. Every field except Selected is fixed at construction, and
    /// Selected is a plain field that can change afterwards.
    /// </summary>
    internal sealed class AudioTrack {
        internal readonly int Index;
        internal readonly string Id;
        internal readonly uint StreamIndex;
        internal readonly string Label;
        internal readonly string Language;
        internal bool Selected;

        internal AudioTrack(int index, string id, uint streamIndex, string label, string language, bool selected) {
            Index = index;
            Id = id;
            StreamIndex = streamIndex;
            Label = label;
            // A null language is stored as an empty string, so Language is never null.
            Language = language ?? string.Empty;
            Selected = selected;
        }
    }

    internal static class MediaFoundationAttributes {
        internal static readonly Guid MF_MT_MAJOR_TYPE = new Guid("48EBA18E-F8C9-4687-BF11-0A74C9F96A8F");
        internal static readonly Guid MFMediaType_Audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
        internal static readonly Guid MF_SD_LANGUAGE = new Guid("00AF2180-BDC2-423C-ABCA-F503593BC121");
    }

    /// <summary>
    /// Mirrors the native PROPVARIANT in 24 bytes: a 2-byte type tag, three reserved words, then a
    /// payload at offset 8. Int64Value and PointerValue share offset 8, so only one is meaningful
    /// for a given VariantType. PointerValue2 at offset 16 holds a second pointer-sized payload.
    /// The explicit size keeps out parameters written by native code inside the struct.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct PropVariant {
        [FieldOffset(0)] internal ushort VariantType;
        [FieldOffset(2)] internal ushort Reserved1;
        [FieldOffset(4)] internal ushort Reserved2;
        [FieldOffset(6)] internal ushort Reserved3;
        [FieldOffset(8)] internal long Int64Value;
        [FieldOffset(8)] internal IntPtr PointerValue;
        [FieldOffset(16)] internal IntPtr PointerValue2;

        /// <summary>
        /// Builds a value tagged with type code 20 that carries a 64-bit integer in the shared
        /// payload slot.
        /// </summary>
        internal static PropVariant FromInt64(long value) { return new PropVariant { VariantType = 20, Int64Value = value }; }
        /// <summary>
        /// Returns the payload only for type codes 20, 21 and 64; any other tag, including 0, reads
        /// as 0. A 0 result therefore cannot tell a real zero from a value of another type.
        /// </summary>
        internal long AsInt64() { return VariantType == 20 || VariantType == 21 || VariantType == 64 ? Int64Value : 0; }
    }

    /// <summary>
    /// PreserveSig makes each method return the native HRESULT as an int instead of throwing, so
    /// callers must check it; negative means failure. Because the interface is IUnknown-based,
    /// declaration order is vtable order. Reordering, removing or inserting a method would call the
    /// wrong native slot.
    /// </summary>
    [ComImport]
    [Guid("90EB3E6B-ECBF-45CC-B1DA-C6FE3EA70D57")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFPMediaItem {
        [PreserveSig] int GetMediaPlayer(out IMFPMediaPlayer mediaPlayer);
        [PreserveSig] int GetURL(out IntPtr url);
        [PreserveSig] int GetObject(out IntPtr value);
        [PreserveSig] int GetUserData(out UIntPtr userData);
        [PreserveSig] int SetUserData(UIntPtr userData);
        [PreserveSig] int GetStartStopPosition(IntPtr startType, IntPtr startValue, IntPtr stopType, IntPtr stopValue);
        [PreserveSig] int SetStartStopPosition(IntPtr startType, IntPtr startValue, IntPtr stopType, IntPtr stopValue);
        [PreserveSig] int HasVideo(out int hasVideo, out int selected);
        [PreserveSig] int HasAudio(out int hasAudio, out int selected);
        [PreserveSig] int IsProtected(out int isProtected);
        [PreserveSig] int GetDuration(ref Guid positionType, out PropVariant duration);
        [PreserveSig] int GetNumberOfStreams(out uint streamCount);
        [PreserveSig] int GetStreamSelection(uint streamIndex, out int enabled);
        [PreserveSig] int SetStreamSelection(uint streamIndex, [MarshalAs(UnmanagedType.Bool)] bool enabled);
        [PreserveSig] int GetStreamAttribute(uint streamIndex, ref Guid attribute, out PropVariant value);
        [PreserveSig] int GetPresentationAttribute(ref Guid attribute, out PropVariant value);
        [PreserveSig] int GetCharacteristics(out uint characteristics);
        [PreserveSig] int SetStreamSink(uint streamIndex, [MarshalAs(UnmanagedType.IUnknown)] object mediaSink);
        [PreserveSig] int GetMetadata(out IntPtr metadataStore);
    }

    /// <summary>
    /// Follows the same rules as IMFPMediaItem: each method keeps its native vtable position and
    /// returns its HRESULT as an int.
    /// </summary>
    [ComImport]
    [Guid("A714590A-58AF-430a-85BF-44F5EC838D85")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFPMediaPlayer {
        [PreserveSig] int Play();
        [PreserveSig] int Pause();
        [PreserveSig] int Stop();
        [PreserveSig] int FrameStep();
        [PreserveSig] int SetPosition(ref Guid positionType, ref PropVariant position);
        [PreserveSig] int GetPosition(ref Guid positionType, out PropVariant position);
        [PreserveSig] int GetDuration(ref Guid positionType, out PropVariant duration);
        [PreserveSig] int SetRate(float rate);
        [PreserveSig] int GetRate(out float rate);
        [PreserveSig] int GetSupportedRates([MarshalAs(UnmanagedType.Bool)] bool forwardDirection, out float slowestRate, out float fastestRate);
        [PreserveSig] int GetState(out int state);
        /// <summary>
        /// The item out parameter is a raw IntPtr, so IntPtr.Zero can be passed. With sync false,
        /// the created item arrives later through a MediaItemCreated event.
        /// </summary>
        [PreserveSig] int CreateMediaItemFromURL([MarshalAs(UnmanagedType.LPWStr)] string url, [MarshalAs(UnmanagedType.Bool)] bool sync, UIntPtr userData, IntPtr mediaItem);
        [PreserveSig] int CreateMediaItemFromObject([MarshalAs(UnmanagedType.IUnknown)] object value, [MarshalAs(UnmanagedType.Bool)] bool sync, UIntPtr userData, IntPtr mediaItem);
        [PreserveSig] int SetMediaItem(IMFPMediaItem mediaItem);
        [PreserveSig] int ClearMediaItem();
        [PreserveSig] int GetMediaItem(out IMFPMediaItem mediaItem);
        [PreserveSig] int GetVolume(out float volume);
        [PreserveSig] int SetVolume(float volume);
        [PreserveSig] int GetBalance(out float balance);
        [PreserveSig] int SetBalance(float balance);
        [PreserveSig] int GetMute([MarshalAs(UnmanagedType.Bool)] out bool muted);
        [PreserveSig] int SetMute([MarshalAs(UnmanagedType.Bool)] bool muted);
        [PreserveSig] int GetNativeVideoSize(out NativeSize videoSize, out NativeSize aspectRatio);
        [PreserveSig] int GetIdealVideoSize(out NativeSize minimum, out NativeSize maximum);
        [PreserveSig] int SetVideoSourceRect(IntPtr sourceRect);
        [PreserveSig] int GetVideoSourceRect(IntPtr sourceRect);
        [PreserveSig] int SetAspectRatioMode(uint mode);
        [PreserveSig] int GetAspectRatioMode(out uint mode);
        [PreserveSig] int GetVideoWindow(out IntPtr window);
        [PreserveSig] int UpdateVideo();
        [PreserveSig] int SetBorderColor(uint color);
        [PreserveSig] int GetBorderColor(out uint color);
        [PreserveSig] int InsertEffect([MarshalAs(UnmanagedType.IUnknown)] object effect, [MarshalAs(UnmanagedType.Bool)] bool optional);
        [PreserveSig] int RemoveEffect([MarshalAs(UnmanagedType.IUnknown)] object effect);
        [PreserveSig] int RemoveAllEffects();
        [PreserveSig] int Shutdown();
    }

    /// <summary>
    /// A single-method callback interface; the event pointer is handed over as a raw IntPtr, so
    /// nothing is marshaled on the way in.
    /// </summary>
    [ComImport]
    [Guid("766C8FFB-5FDB-4fea-A28D-B912996F51BD")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFPMediaPlayerCallback {
        [PreserveSig] void OnMediaPlayerEvent(IntPtr eventHeader);
    }

    /// <summary>
    /// Forwards each native event pointer unchanged to the application and adds the generation
    /// number captured when this instance was created. Events from an older callback instance
    /// therefore carry an older generation.
    /// </summary>
    internal sealed class PlayerCallback : IMFPMediaPlayerCallback {
        private readonly MediaHostApplication _application;
        private readonly long _generation;

        internal PlayerCallback(MediaHostApplication application, long generation) {
            _application = application;
            _generation = generation;
        }

        public void OnMediaPlayerEvent(IntPtr eventHeader) {
            _application.ReceiveMediaEvent(eventHeader, _generation);
        }
    }

    /// <summary>
    /// Values must equal the native event codes, because EventType is read straight from native
    /// memory. Code 9 has no name here, so a header with that code shows up as an unnamed enum
    /// value.
    /// </summary>
    internal enum MediaPlayerEventType {
        PlaybackStarted = 0,
        Pause = 1,
        Stop = 2,
        PositionSet = 3,
        RateSet = 4,
        MediaItemCreated = 5,
        MediaItemSet = 6,
        FrameStep = 7,
        MediaItemCleared = 8,
        Error = 10,
        PlaybackEnded = 11
    }

    /// <summary>
    /// Sequential layout mirrors the native header field by field. The IntPtr fields change size
    /// and padding between 32- and 64-bit processes, which the marshaler follows only while field
    /// order stays unchanged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MediaPlayerEventHeader {
        internal MediaPlayerEventType EventType;
        internal int Result;
        internal IntPtr MediaPlayer;
        internal int State;
        internal IntPtr PropertyStore;
    }

    /// <summary>
    /// Starts with the header, so the same event pointer can be read first as
    /// MediaPlayerEventHeader and then, when EventType is MediaItemCreated, as this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MediaItemCreatedEvent {
        internal MediaPlayerEventHeader Header;
        internal IntPtr MediaItem;
        internal UIntPtr UserData;
    }

    /// <summary>
    /// Uses the same header-prefix layout for the MediaItemSet event; MediaItem is a raw interface
    /// pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MediaItemSetEvent {
        internal MediaPlayerEventHeader Header;
        internal IntPtr MediaItem;
    }
}
