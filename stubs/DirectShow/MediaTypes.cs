// Stand-in for DirectShow's media types and their .NET wrappers, which don't exist on these
// machines: GUIDs and layouts are DirectShow's own; a media type keeps its format block in
// unmanaged memory as DirectShow does.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace DirectShow
{
    /// <summary>
    /// Only MERIT_NORMAL's value is defined in this stub. DirectShow's merit scale has further
    /// levels, such as MERIT_PREFERRED and MERIT_DO_NOT_USE.
    /// </summary>
    public enum Merit { Normal = 0x00600000 }

    /// <summary>
    /// Only None is defined in this stub, out of DirectShow's AnalogVideo_* values.
    /// </summary>
    public enum AnalogVideoStandard { None = 0 }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
    }

    public static class MediaSubType
    {
        public static readonly Guid RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
    }

    public static class FormatType
    {
        public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
        public static readonly Guid VideoInfo2 = new Guid("f72a76a0-eb0a-11d0-ace4-0000c0cc16ba");
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class BitmapInfoHeader
    {
        public int Size = 40;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int ImageSize;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;

        /// <summary>The image's size in bytes, each row padded to a whole DWORD.</summary>
        public int GetBitmapSize()
        {
            return ((Width * BitCount + 31) / 32) * 4 * Math.Abs(Height);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public RECT SrcRect;
        public RECT TargetRect;
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader = new BitmapInfoHeader();
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader2
    {
        public RECT SrcRect;
        public RECT TargetRect;
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public int InterlaceFlags;
        public int CopyProtectFlags;
        public int PictAspectRatioX;
        public int PictAspectRatioY;
        public int ControlFlags;
        public int Reserved2;
        public BitmapInfoHeader BmiHeader = new BitmapInfoHeader();
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoStreamConfigCaps
    {
        public Guid guid;
        public AnalogVideoStandard VideoStandard;
        public Size InputSize;
        public Size MinCroppingSize;
        public Size MaxCroppingSize;
        public int CropGranularityX;
        public int CropGranularityY;
        public int CropAlignX;
        public int CropAlignY;
        public Size MinOutputSize;
        public Size MaxOutputSize;
        public int OutputGranularityX;
        public int OutputGranularityY;
        public int StretchTapsX;
        public int StretchTapsY;
        public int ShrinkTapsX;
        public int ShrinkTapsY;
        public long MinFrameInterval;
        public long MaxFrameInterval;
        public int MinBitsPerSecond;
        public int MaxBitsPerSecond;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public bool fixedSizeSamples;
        public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr unkPtr;
        public int formatSize;
        public IntPtr formatPtr;

        /// <summary>Writes the header into a new format block of this type.</summary>
        public static void SetFormat(ref AMMediaType mt, ref VideoInfoHeader vih)
        {
            mt.Free();
            mt.formatType = FormatType.VideoInfo;
            mt.formatSize = Marshal.SizeOf(typeof(VideoInfoHeader));
            mt.formatPtr = Marshal.AllocCoTaskMem(mt.formatSize);
            Marshal.StructureToPtr(vih, mt.formatPtr, false);
        }

        public void Free()
        {
            // Only the format block is freed here, and unkPtr is left as it was. DirectShow's
            // FreeMediaType also releases pUnk and sets it to null.
            if (formatPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(formatPtr);
                formatPtr = IntPtr.Zero;
                formatSize = 0;
            }
        }

        T Format<T>(Guid type, int offset) where T : class
        {
            if (formatPtr == IntPtr.Zero || formatType != type || formatSize < offset + Marshal.SizeOf(typeof(T)))
                return null;
            return (T)Marshal.PtrToStructure(formatPtr + offset, typeof(T));
        }

        public static explicit operator VideoInfoHeader(AMMediaType mt)
        {
            return mt?.Format<VideoInfoHeader>(FormatType.VideoInfo, 0);
        }

        public static explicit operator VideoInfoHeader2(AMMediaType mt)
        {
            return mt?.Format<VideoInfoHeader2>(FormatType.VideoInfo2, 0);
        }

        public static explicit operator BitmapInfoHeader(AMMediaType mt)
        {
            return mt?.Format<BitmapInfoHeader>(FormatType.VideoInfo, (int)Marshal.OffsetOf(typeof(VideoInfoHeader), "BmiHeader"))
                ?? mt?.Format<BitmapInfoHeader>(FormatType.VideoInfo2, (int)Marshal.OffsetOf(typeof(VideoInfoHeader2), "BmiHeader"));
        }
    }
}
