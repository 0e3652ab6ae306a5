/*
 * Gathers the library's native interop: performance-counter imports from kernel32, one
 * pointer-based import from a native module, and a scoped timer that writes elapsed milliseconds
 * to Trace. It also has a FourCC packer, plus sequential-layout structs and uint enums whose field
 * order and values must match the native side.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace EnhancerLib
{
    public static class Utility
    {
        private const string MODULE_KERNEL = "kernel32.dll";
        private const string MODULE_MATH = "pluginaux_4.0.0.4.dll";

        /// <summary>
        /// The counter functions return false on failure, and ScopedTimeProfile ignores both return
        /// values.
        /// </summary>
        [DllImport(MODULE_KERNEL)]
        public static extern bool QueryPerformanceFrequency(out long lpFrequency);

        [DllImport(MODULE_KERNEL)]
        public static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        /// <summary>
        /// Every struct argument goes by raw pointer, so callers need an unsafe context and fixed
        /// or stack addresses. CustomParameters is declared sequential so its layout lines up with
        /// the native one.
        /// </summary>
        [DllImport(MODULE_MATH, CallingConvention = CallingConvention.StdCall)]
        public unsafe static extern int EVNOROMath_GetParameters(CustomParameters* ptOutParams, Point* ptUsrPos, Rectangle* ptUsrRoi, Rectangle* ptSrcRoi, Point* ptCenter, int nRadius, int nThetaScroll, int bUpsideDown);

        /// <summary>
        /// Meant for a using block. Construction reads the counter frequency and the start count,
        /// and Dispose reads the counter again and writes the difference in milliseconds.
        /// </summary>
        public class ScopedTimeProfile : IDisposable
        {
            public ScopedTimeProfile()
            {
                Utility.QueryPerformanceFrequency(out m_Frequency);
                Utility.QueryPerformanceCounter(out m_CountBegin);
            }

            ~ScopedTimeProfile()
            {
                this.Dispose(true);
            }

            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// m_bDisposed limits the measurement to one Trace line even if Dispose runs again.
            /// When the finalizer makes the call instead, the measured time runs until
            /// finalization.
            /// </summary>
            private void Dispose(Boolean bDisposing)
            {
                if (m_bDisposed == false)
                {
                    if (bDisposing == true)
                    {
                        Utility.QueryPerformanceCounter(out m_CountCheck);
                        // Ticks are scaled to milliseconds before dividing. With a frequency of
                        // 10,000,000 Hz and 25,000 ticks elapsed, 25,000,000 / 10,000,000 gives
                        // 2.5 ms.
                        m_ElapseTime = ((m_CountCheck - m_CountBegin) * 1000) / (double)m_Frequency;

                        Trace.WriteLine(m_ElapseTime.ToString() + " ms");
                    }
                    m_bDisposed = true;
                }
            }

            private Boolean m_bDisposed = false;
            private Int64 m_Frequency = 0;
            private Int64 m_CountBegin = 0;
            private Int64 m_CountCheck = 0;
            private double m_ElapseTime = 0;
        }

        /// <summary>
        /// Each argument is cut to its low byte, and ch0 lands in the lowest byte. MakeFourCC(1, 2,
        /// 3, 4) gives 0x04030201, and a ch0 of 0x1FF contributes only 0xFF.
        /// </summary>
        public static UInt32 MakeFourCC(UInt32 ch0, UInt32 ch1, UInt32 ch2, UInt32 ch3)
        {
            return ((UInt32)(Byte)(ch0) | ((UInt32)(Byte)(ch1) << 8) | ((UInt32)(Byte)(ch2) << 16) | ((UInt32)(Byte)(ch3) << 24));
        }
    }

    public enum CopyManagedType : uint
    {
        HOST_COPY,
        HOST_DEVICE_COPY,
        DEVICE_HOST_COPY,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LibvcaPoint3I
    {
        public int x;
        public int y;
        public int z;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LibvcaPoint2I
    {
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LibvcaBoundingBox
    {
        /// <summary>
        /// Marshalled as eight PointF values laid out inline in the struct, not as a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public PointF[] Points;
    };

    /// <summary>
    /// Each value is a distinct single bit, so several can be combined with bitwise OR into one
    /// uint.
    /// </summary>
    public enum RendererOptionFlag : uint
    {
        OPTION_INPICTUREHEADER = 0x0001,
        OPTION_INPICTUREBUFFER = 0x0002,
        OPTION_OUTPICTUREHEADER = 0x0004,
        OPTION_OUTPICTUREBUFFER = 0x0008,
        OPTION_OUTDISPLAYREGION = 0x0010,
        OPTION_OUTDISPLAYSTRING = 0x0020,
        OPTION_OUTLINEPARAMETER = 0x0040,
        OPTION_LIVESTATUSSTRING = 0x0080,
        OPTION_FISHEYEOPTION = 0x0100,
        OPTION_VCACONTEXT = 0x0200,
    }

    /// <summary>
    /// Field order is the native memory layout, so inserting, removing or reordering a field shifts
    /// every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RendererOption
    {
        public UInt32 Flags;
        public RendererVPicture InVPicture;
        public RendererVPicture OutVPicture;
        public Rectangle OutRoi;
        public IntPtr OutText;
        public RendererVOutTextParameters LiveStatParams;
        public RendererVOutlineParameters OutlineParams;
        public RendererFisheyeOption FisheyeOption;
        public IntPtr VcaContext;
    }

    public enum RendererFisheyeOptionFlag : uint
    {
        OPTION_ENABLE = 0x0001,
        OPTION_FOVCENTER = 0x0002,
        OPTION_FOVRADIUS = 0x0004,
        OPTION_MOUNTTYPE = 0x0008,
        OPTION_PRESENTTYPE = 0x0010,
    }

    public enum RendererFisheyeMountType : uint
    {
        MOUNT_WALL = 0,
        MOUNT_CEILING,
        MOUNT_FLOOR,
    }

    public enum RendererFisheyePresentType : uint
    {
        PRESENT_RECTILINEAR = 0,
        PRESENT_FULLVIEWPANORAMA,
        PRESENT_DUALVIEWPANORAMA,
        PRESENT_CLIPVIEWPANORAMA,
        PRESENT_AERIALVIEW,
        PRESENT_FULLHDEPTZ,

        /// <summary>
        /// PRESENT_NONE gets the value 6 by following PRESENT_FULLHDEPTZ (5), so inserting a member
        /// above it changes that number.
        /// </summary>
        PRESENT_NONE,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RendererFisheyePTZ
    {
        public float Pan;
        public float Tilt;
        public float Zoom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RendererFisheyeOption
    {
        public UInt32 Flags;
        public UInt32 bEnable;
        public Point FOVCenter;
        public UInt32 FOVRadius;
        public UInt32 MountType;
        public UInt32 PresentType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CustomParameters
    {
        public Point Position;
        public int Radius;
        public Size VideoSize;
        public Size Resolution;
        public int bStretch;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RendererVCABoundingBox
    {
        public int ID;

        public float Left;
        public float Top;
        public float Right;
        public float Bottom;
        public int Loitering;  // enum, bool
    }
}
