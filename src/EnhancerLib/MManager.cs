/*
 * Wraps a native image library loaded from the DLL named in MODULE_MELTALIXIPPMEM. It gives
 * managed callers raw-memory allocation, byte fill, 8-bit copy, resize and rotate, all through
 * unmanaged pointers. Each public method forwards its arguments unchanged to a private Impl twin.
 * The Impl methods build the packed IppiSize and IppiRect structs the native entry points take,
 * converting edge coordinates to x, y, width and height where needed. The class holds no native
 * handle, so buffers from AllocMemory stay the caller's until passed to FreeMemory, and Dispose
 * and the finalizer only set a flag.
 */
using System;
using System.Runtime.InteropServices;

namespace EnhancerLib
{
    class MManager : IDisposable         //inherit IDisposable to support delay destruction by using keyword 'using'
    {
        /// <summary>
        /// Every DllImport below binds to this file name. The runtime resolves it on the first
        /// native call, so a missing DLL surfaces then as DllNotFoundException rather than when an
        /// MManager is constructed.
        /// </summary>
        private const String MODULE_MELTALIXIPPMEM = "pluginaux_4.0.0.4.dll";

        /// <summary>
        /// Sequential layout with Pack = 1 keeps the fields as consecutive 32-bit ints in
        /// declaration order, the shape the native functions receive by value. Reordering fields
        /// changes what the native side reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct IppiSize
        {
            public int width;
            public int height;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct IppiRect
        {
            public int x;
            public int y;
            public int width;
            public int height;
        }

        /// <summary>
        /// The Int32 results of these imports are discarded by every wrapper in this class, so no
        /// native status reaches the managed caller.
        /// </summary>
        [DllImport(MODULE_MELTALIXIPPMEM, CallingConvention = CallingConvention.StdCall)]
        private static extern unsafe Int32 ippiCopyManaged_8u_C1R(void* src, Int32 srcStride, void* dst, Int32 dstStride, IppiSize roiSize, UInt32 flags);

        [DllImport(MODULE_MELTALIXIPPMEM, CallingConvention = CallingConvention.StdCall)]
        private static extern unsafe void ippFree(void* ptr);
        [DllImport(MODULE_MELTALIXIPPMEM, CallingConvention = CallingConvention.StdCall)]
        private static extern unsafe void* ippMalloc(Int32 length);
        [DllImport(MODULE_MELTALIXIPPMEM, CallingConvention = CallingConvention.StdCall)]
        private static extern unsafe Int32 ippsSet_8u(byte value, void* dst, Int32 len);
        [DllImport(MODULE_MELTALIXIPPMEM, CallingConvention = CallingConvention.StdCall)]
        private static extern unsafe Int32 ippiResizeSqrPixel_8u_C1R(
                  void* src, IppiSize srcSize, Int32 srcStride, IppiRect srcRoi,
                  void* dst, Int32 dstStride, IppiRect dstRoi, Double xFactor, Double yFactor,
                  Double xShift, Double yShift, UInt32 interpolation, void *pBuffer);
        [DllImport(MODULE_MELTALIXIPPMEM, CallingConvention = CallingConvention.StdCall)]
        private static extern unsafe Int32 ippiResizeSqrPixel_8u_AC4R(
                  void* src, IppiSize srcSize, Int32 srcStride, IppiRect srcRoi,
                  void* dst, Int32 dstStride, IppiRect dstRoi, Double xFactor, Double yFactor,
                  Double xShift, Double yShift, UInt32 interpolation, void* pBuffer);
        /// <summary>
        /// Unlike the other imports, the useful result comes back through pBufferSize, a pointer
        /// the caller must supply and keep valid for the call.
        /// </summary>
        [DllImport(MODULE_MELTALIXIPPMEM, CallingConvention = CallingConvention.StdCall)]
        private static extern unsafe Int32 ippiResizeGetBufSize(
                  IppiRect srcRoi, IppiRect dstRoi,
                  int nChannel, UInt32 interpolation, int *pBufferSize);

        [DllImport(MODULE_MELTALIXIPPMEM, CallingConvention = CallingConvention.StdCall)]
        private static extern unsafe Int32 ippiRotate_8u_C1R(
                    void* src, IppiSize srcSize, Int32 srcStride, IppiRect srcRoi,
                    void* dst, Int32 dstStride, IppiRect dstRoi, Double angle, Double xShift, Double yShift, UInt32 interpolation);
        [DllImport(MODULE_MELTALIXIPPMEM, CallingConvention = CallingConvention.StdCall)]
        private static extern unsafe Int32 ippiRotate_8u_AC4R(
                    void* src, IppiSize srcSize, Int32 srcStride, IppiRect srcRoi,
                    void* dst, Int32 dstStride, IppiRect dstRoi, Double angle, Double xShift, Double yShift, UInt32 interpolation);

        public MManager() { }

        //---------- IPP -------------
        public unsafe void* AllocMemory(Int32 length)
        {
            
            return AllocMemoryImpl(length);
        }

        private unsafe void* AllocMemoryImpl(Int32 length)
        {
            // The pointer is returned exactly as the native allocator gives it. It must later go
            // to FreeMemory, because this class keeps no record of it and disposing frees nothing.
            void* ptr=ippMalloc(length);
            
            return ptr;
        }


        public unsafe void FreeMemory(void* ptr)
        {
            FreeMemoryImpl(ptr);
        }

        private unsafe void FreeMemoryImpl(void* ptr)
        {
            
            ippFree(ptr);
            
        }

        public unsafe void CopyMemoryManagedByte(
            void* dst, int dstStride,
            void* src, int srcStride,
            int width, int height, uint flags)
        {
            CopyMemoryManagedByteImpl(dst, dstStride, src, srcStride, width, height, flags);
        }

        private unsafe void CopyMemoryManagedByteImpl(
            void* dst, int dstStride,
            void* src, int srcStride,
            int width, int height, uint flags)
        {
            
            IppiSize roiSize;
            roiSize.width = width;
            roiSize.height = height;
            // width and height set the region copied from src to dst, and flags is passed through
            // without being interpreted here.
            ippiCopyManaged_8u_C1R(src, srcStride, dst, dstStride, roiSize, flags);
        }

        public unsafe void SetMemoryByte(byte value, void* dst, int len)
        {
            SetMemoryByteImpl(value, dst, len);
        }

        private unsafe void SetMemoryByteImpl(byte value, void* dst, int len)
        {
            ippsSet_8u(value, dst, len);
        }


        public unsafe void Resize(void* src, int srcWidth, int srcHeight, int srcStride,
                       int srcLeft, int srcTop, int srcRight, int srcBottom,
                       void* dst, int dstStride,
                       int dstLeft, int dstTop, int dstRight , int dstBottom ,
                       int nChannel,
                       double xFactor, double yFactor, double xShift, double yShift,
                       uint interpolationType ,void *pBuffer)
        {
            ResizeImpl(src, srcWidth, srcHeight, srcStride,
                 srcLeft, srcTop, srcRight, srcBottom,
                 dst, dstStride,
                 dstLeft, dstTop, dstRight, dstBottom,
                 nChannel,
                 xFactor, yFactor, xShift, yShift,
                 interpolationType,pBuffer);
        }

        /// <summary>
        /// pBuffer is forwarded to the native resize untouched; this class never allocates or sizes
        /// it.
        /// </summary>
        private unsafe void ResizeImpl(void* src, int srcWidth, int srcHeight, int srcStride,
                       int srcLeft, int srcTop, int srcRight, int srcBottom,
                       void* dst, int dstStride,
                       int dstLeft, int dstTop, int dstRight, int dstBottom,
                       int nChannel,
                       double xFactor, double yFactor, double xShift, double yShift,
                       uint interpolationType,void* pBuffer)
        {
            IppiSize srcSize;
            srcSize.width = srcWidth;
            srcSize.height = srcHeight;

            IppiRect srcRoi;
            srcRoi.x = srcLeft;
            srcRoi.y = srcTop;
            // Right and bottom are exclusive edges: srcLeft 10 and srcRight 110 give a width of
            // 100. A right edge left of the left one gives a negative width, which is passed on as
            // is.
            srcRoi.width = srcRight - srcLeft;
            srcRoi.height = srcBottom - srcTop;

            IppiRect dstRoi;
            dstRoi.x = dstLeft;
            dstRoi.y = dstTop;
            dstRoi.width = dstRight - dstLeft;
            dstRoi.height = dstBottom - dstTop;

            // Only 1 and 4 select a native call. Any other channel count falls through, so Resize
            // returns without touching dst.
            switch (nChannel)
            {
                case (1):
                    ippiResizeSqrPixel_8u_C1R(src, srcSize, srcStride, srcRoi,
                                dst, dstStride, dstRoi,
                                xFactor, yFactor, xShift, yShift,
                                interpolationType, pBuffer);
                    break;

                case (4):
                    ippiResizeSqrPixel_8u_AC4R(src, srcSize, srcStride, srcRoi,
                                dst, dstStride, dstRoi,
                                xFactor, yFactor, xShift, yShift,
                                interpolationType, pBuffer);
                    break;
            }


            
        }

        /// <summary>
        /// Unlike Resize and Rotate, this takes each ROI as x, y, width and height rather than as
        /// edges, so a caller sharing coordinates with Resize must convert them first. nChannel
        /// also goes straight to the native call instead of through a 1-or-4 switch.
        /// </summary>
        public unsafe void ResizeGetBufferSize(
            int srcX, int srcY, int srcWidth, int srcHeight,
            int dstX, int dstY, int dstWidth, int dstHeight,
            int nChannel, uint interpolationType, int *pBufferSize)
        {
            ResizeGetBufferSizeImpl(
            srcX, srcY, srcWidth, srcHeight,
            dstX, dstY, dstWidth, dstHeight,
            nChannel, interpolationType, pBufferSize);
        }

        private unsafe void ResizeGetBufferSizeImpl(
            int srcX, int srcY, int srcWidth, int srcHeight,
            int dstX, int dstY, int dstWidth, int dstHeight,
            int nChannel, uint interpolationType, int *pBufferSize)
        {
            IppiRect srcRoi;
            srcRoi.x = srcX;
            srcRoi.y = srcY;
            srcRoi.width = srcWidth;
            srcRoi.height = srcHeight;

            IppiRect dstRoi;
            dstRoi.x = dstX;
            dstRoi.y = dstY;
            dstRoi.width = dstWidth;
            dstRoi.height = dstHeight;

            ippiResizeGetBufSize(srcRoi, dstRoi, nChannel, interpolationType, pBufferSize);
        }

        /// <summary>
        /// Uses the same exclusive-edge ROI convention and 1-or-4 channel dispatch as Resize, but
        /// takes an angle and shifts instead of scale factors and has no scratch buffer argument.
        /// </summary>
        public unsafe void Rotate(void* src, int srcWidth, int srcHeight, int srcStride,
                       int srcLeft, int srcTop, int srcRight, int srcBottom,
                       void* dst, int dstStride,
                       int dstLeft, int dstTop, int dstRight, int dstBottom,
                       int nChannel,
                       double angle, double xShift, double yShift,
                       uint interpolationType)
        {
            RotateImpl(src, srcWidth, srcHeight, srcStride,
                 srcLeft, srcTop, srcRight, srcBottom,
                 dst, dstStride,
                 dstLeft, dstTop, dstRight, dstBottom,
                 nChannel,
                 angle, xShift, yShift,
                 interpolationType);
        }

        private unsafe void RotateImpl(void* src, int srcWidth, int srcHeight, int srcStride,
                       int srcLeft, int srcTop, int srcRight, int srcBottom,
                       void* dst, int dstStride,
                       int dstLeft, int dstTop, int dstRight, int dstBottom,
                       int nChannel,
                       double angle, double xShift, double yShift,
                       uint interpolationType)
        {
            IppiSize srcSize;
            srcSize.width = srcWidth;
            srcSize.height = srcHeight;

            IppiRect srcRoi;
            srcRoi.x = srcLeft;
            srcRoi.y = srcTop;
            srcRoi.width = srcRight - srcLeft;
            srcRoi.height = srcBottom - srcTop;

            IppiRect dstRoi;
            dstRoi.x = dstLeft;
            dstRoi.y = dstTop;
            dstRoi.width = dstRight - dstLeft;
            dstRoi.height = dstBottom - dstTop;

            switch (nChannel)
            {
                case (1):
                    ippiRotate_8u_C1R(src, srcSize, srcStride, srcRoi,
                                dst, dstStride, dstRoi,
                                angle, xShift, yShift,
                                interpolationType);
                    break;

                case (4):
                    ippiRotate_8u_AC4R(src, srcSize, srcStride, srcRoi,
                                dst, dstStride, dstRoi,
                                angle, xShift, yShift,
                                interpolationType);
                    break;
            }



        }
        //-------------------------------------------------

        ~MManager()
        {
            // Runs only when Dispose was not called, because Dispose suppresses finalization. Both
            // paths just set m_bDisposed.
            Dispose(true);            
        }

        /// <summary>
        /// No wrapper method reads this flag, so every method still works after Dispose.
        /// </summary>
        private bool m_bDisposed = false;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);            
            
        }

        private void Dispose(bool bDisposing)
        {
            // The flag makes repeated Dispose calls harmless; bDisposing is accepted but never
            // consulted.
            if (!m_bDisposed)
            {
                m_bDisposed = true;
            }
        }


    }
}
