using System;
using EnhancerLib;
using System.Runtime.InteropServices;
using System.Drawing;
using System.IO.MemoryMappedFiles;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices.ComTypes;

namespace EnhancerLib
{
    /// <summary>
    /// Mirrors a native layout field for field, so fields must not be reordered, added or retyped
    /// without matching the native side.
    /// </summary>
    public struct RendererVCABoundingBox3D
    {
        public Int32 ID;
        public Int32 Height;
        public PointF Origin;
        public PointF Peak;
        /// <summary>
        /// ByValArray with SizeConst 8 means the array must hold exactly 8 points when marshalled;
        /// a shorter or null array fails to marshal.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public PointF[] Points;
        public Int32 Loitering;
        public Int32 Speed;
    };

    public struct RendererVCABoundingBox3DAttribute
    {
        public Int32 DurationCount;
        /// <summary>
        /// Unmanaged pointer, not a managed array: DurationCount gives the element count and the
        /// memory belongs to the native side.
        /// </summary>
        public IntPtr Durations; // Array of class RendererVCABoundingBox3DDuration
    };

    public struct RendererVCACellMotion
    {
        /// <summary>
        /// Marshalled as a native string pointer; the layout fields give the grid the active cells
        /// are read against.
        /// </summary>
        public string ActiveCells;
        public Int32 LayoutWidth;
        public Int32 LayoutHeight;
    };

    public struct RendererVCACounting
    {
        public string RuleName;
        public Int32 Triggered;
        /// <summary>
        /// Fixed at 3 points inline; marshalling needs an array of exactly this length.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public PointF[] Points;
        public Int32 TotalIn;
        public Int32 TotalOut;
    };

    public struct RendererVCAExclusiveArea
    {
        /// <summary>
        /// Count is the number of points behind the Points pointer; zero means the pointer is not
        /// to be read.
        /// </summary>
        public Int32 Count;
        public IntPtr Points; // Array of struct RendererVCAPoint
    };

    public struct RendererVCAFace
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;
    };

    public struct RendererVCAFieldDetection
    {
        public string RuleName;
        public Int32 Triggered;
        /// <summary>
        /// Count gives the length of the native point array behind Points.
        /// </summary>
        public Int32 Count;
        public IntPtr Points; // Array of struct RendererVCAPoint
    };

    public struct RendererVCAFlowPathCounting
    {
        public string RuleName;
        public Int32 Triggered;
        /// <summary>
        /// Flow path counting carries 14 inline points, unlike the 3 used by line and counting
        /// rules.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14)] public PointF[] Points;
        public Int32 TotalIn;
        public Int32 TotalOut;
    };

    public struct RendererVCALineDetection
    {
        public string RuleName;
        public Int32 Triggered;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public PointF[] Points;
        public string DirectionText;
    };

    public struct RendererVCAMissingObject
    {
        public Int32 Count;
        public IntPtr Points; // Array of struct RendererVCAPoint
    };

    public struct RendererVCAMotionDetectionAlert
    {
        public Int32 Count;
        public IntPtr Points; // Array of struct RendererVCAPoint
    };

    public struct RendererVCAOption
    {
        /// <summary>
        /// Flags are Int32 rather than bool so each takes four bytes in the native layout; nonzero
        /// means on.
        /// </summary>
        public Int32 Enable;
        public Int32 ShowRule;
        public Int32 ShowRuleName;
        public Int32 ShowTrackingBlock;
        public Int32 ShowTrackingPosition;
        public Int32 ShowObjectID;
        public Int32 ShowObjectDuration;
        public Int32 ShowObjectSpeed;
        public Int32 ShowExclusiveArea;
        public Int32 ShowCellMotion;
    };

    public struct RendererVCAPolygon
    {
        public Int32 Count;
        public IntPtr Points; // Array of struct RendererVCAPoint
    };

    public struct RendererVCASummary
    {
        public Int32 TotalIn;
        public Int32 TotalOut;
    };

    public struct RendererVOutTextParameters
    {
        /// <summary>
        /// Pointer to a native char buffer, so it is not marshalled as a managed string; the caller
        /// keeps it valid during the call.
        /// </summary>
        public IntPtr Text;  // Array of CHAR
        public RendererVTextColor Color;
    };

    /// <summary>
    /// Values are single bits so several outline types can be OR-ed into
    /// RendererVOutlineParameters.Types.
    /// </summary>
    public enum RendererVOutlineType : uint
    {
        VOUTLINE_POINT = 0x00000001,          //< Output type is a point.
        VOUTLINE_LINE = 0x00000002,          //< Output type is a line.
        VOUTLINE_RECTANGLE = 0x00000004,          //< Output type is a rectangle.
        VOUTLINE_ELLIPSE = 0x00000008,          //< Output type is an ellipse.
    };

    public struct RendererVOutlineParameters
    {
        public Int32 bEnable;   // [in] Enable or disable the function
        /// <summary>
        /// Holds a bitwise OR of RendererVOutlineType values, kept as UInt32 to match the native
        /// field.
        /// </summary>
        public UInt32 Types;      // [in] Set the outline types. It can be Point, Line, Rectangle or Ellipse.
        public Point BeginPos;     // [in] Begin point of the line which is only set if the VOUTLINE_LINE is true.
        public Point EndPos;       // [in] End point of the line which is only set if the VOUTLINE_LINE is true.
        public Rectangle RectangleRoi; // [in] Outline of the rectangle which is only set if the VOUTLINE_RECTANGLE is true.
        public Rectangle EllipseRoi;   // [in] Outline of the ellipse which is only set if the VOUTLINE_ELLIPSE is true.
    };

    public enum RendererVPixelFormat : uint
    {
        VPIXELFORMAT_YV12 = 0x00000000, // <*VPicture.Buffer is YV12 format.
        VPIXELFORMAT_RGBA = 0x00000001, // <*VPicture.Buffer is RGBA format.
    };

    /// <summary>
    /// Plane indexes of a YV12 picture.
    /// </summary>
    public enum EnumYV12PictureID
    {
        YV12PictureIDY = 0,
        YV12PictureIDU = 1,
        YV12PictureIDV = 2,
    };

    /// <summary>
    /// How a plane is copied: EvenOdd copies every row.
    /// </summary>
    public enum EnumRendererInterlacedOption : uint
    {
        RendererInterlacedOptionEvenOdd = 0,
    };

    public enum RendererVTextColor : uint
    {
        VOUTTEXTCOLOR_ANTIQUEWHITE = 0x00000000,
        VOUTTEXTCOLOR_RED = 0x00000001,
        VOUTTEXTCOLOR_GREEN = 0x00000002,
        VOUTTEXTCOLOR_YELLOW = 0x00000003,
    };

    public struct RendererVPicture
    {
        public uint Width;     // [in] the width of picture.
        public uint Height;    // [in] height of picture.
        /// <summary>
        /// Stride may exceed Width times bytes per pixel because of row padding, so rows must be
        /// stepped by Stride.
        /// </summary>
        public uint Stride;    // [in] number of BYTE to get next row of picture.
        /// <summary>
        /// Holds a RendererVPixelFormat value as a plain uint to keep the native field size.
        /// </summary>
        public uint Format;    // [in] pixel format this structure uses. It is defined by RendererVPixelFormat.
        public IntPtr Buffer;  // [in/out] picture data.
    };

    /// <summary>
    /// Values are single bits to match the native constants, although one mode is chosen per call.
    /// </summary>
    public enum ResizeInterpolationType : uint
    {
        FAST = 0x00000001, // < Fastest process. Performance first. Bad quality.
        BALANCED = 0x00000002, // < Lowest CPU cost. Recommended.
        SMOOTH = 0x00000004, // < Highest quality. High CPU cost.
    };

    public enum RotateInterpolationType : uint
    {
        FAST = 0x00000001, // < Fastest process. Performance first. Bad quality.
        BALANCED = 0x00000002, // < Lowest CPU cost. Recommended.
        SMOOTH = 0x00000004, // < Highest quality. High CPU cost.
    };
}
