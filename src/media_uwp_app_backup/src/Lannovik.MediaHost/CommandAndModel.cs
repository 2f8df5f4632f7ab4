using System;
using System.Runtime.InteropServices;

namespace Lannovik.MediaHost {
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
            Language = language ?? string.Empty;
            Selected = selected;
        }
    }

    internal static class MediaFoundationAttributes {
        internal static readonly Guid MF_MT_MAJOR_TYPE = new Guid("48EBA18E-F8C9-4687-BF11-0A74C9F96A8F");
        internal static readonly Guid MFMediaType_Audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
        internal static readonly Guid MF_SD_LANGUAGE = new Guid("00AF2180-BDC2-423C-ABCA-F503593BC121");
    }

    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct PropVariant {
        [FieldOffset(0)] internal ushort VariantType;
        [FieldOffset(2)] internal ushort Reserved1;
        [FieldOffset(4)] internal ushort Reserved2;
        [FieldOffset(6)] internal ushort Reserved3;
        [FieldOffset(8)] internal long Int64Value;
        [FieldOffset(8)] internal IntPtr PointerValue;
        [FieldOffset(16)] internal IntPtr PointerValue2;

        internal static PropVariant FromInt64(long value) { return new PropVariant { VariantType = 20, Int64Value = value }; }
        internal long AsInt64() { return VariantType == 20 || VariantType == 21 || VariantType == 64 ? Int64Value : 0; }
    }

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
}
