/*
 * Wraps a native library, loaded from libvcawrapper.dll through P/Invoke, that projects 3D points
 * and bounding boxes into 2D for a camera project. The constructor creates a native context handle
 * and stores it in m_libCtx. SetProject passes a camera project string to that context, and the
 * projection methods read from it. Dispose, or the finalizer, passes the handle's address to the
 * native release call, guarded so it runs at most once. Each catch block rethrows whatever it
 * catches.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Xml.Schema;

namespace EnhancerLib
{
    public class LibvcaWrapper : IDisposable
    {
        private const string MODULE_LIBVCAWRAPPER = "libvcawrapper.dll";
        /// <summary>
        /// Native context handle; zero until the initial call writes it through a pointer, then
        /// passed by value to every later native call.
        /// </summary>
        private IntPtr m_libCtx = IntPtr.Zero;
        private bool m_bDisposed = false;
        private uint m_libVersion;

        public LibvcaWrapper()
        {
            try
            {
                Initial();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        [DllImport(MODULE_LIBVCAWRAPPER, CallingConvention = CallingConvention.StdCall)]
        private static extern unsafe int LibvcaWrapper_Initial(IntPtr* phContext, uint version);

        private void Initial()
        {
            try
            {
                // Version passed to the native initial call, built by Utility.MakeFourCC from four
                // characters.
                m_libVersion = Utility.MakeFourCC('1', '0', '0', '0');
                int result;
                unsafe
                {
                    // fixed pins the field's address so the native side can write the new handle
                    // straight into m_libCtx.
                    fixed (IntPtr* pharLib = &m_libCtx)
                    {
                        result = LibvcaWrapper_Initial(pharLib, m_libVersion);
                    }
                }
                // Any nonzero native result counts as failure, so the constructor throws and no
                // object is returned.
                if (result != 0)
                {
                    throw new InvalidOperationException("Fail to initiate vca library.");
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        [DllImport(MODULE_LIBVCAWRAPPER, CallingConvention = CallingConvention.StdCall)]
        private static extern unsafe int LibvcaWrapper_Release(IntPtr* phContext);

        ~LibvcaWrapper()
        {
            Dispose(true);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// m_bDisposed turns repeated calls into no-ops; the release call gets the field's address,
        /// so it can write through that pointer.
        /// </summary>
        private void Dispose(bool bDisposing)
        {
            if (!m_bDisposed)
            {
                if (bDisposing)
                {
                    unsafe
                    {
                        fixed (IntPtr* pharLib = &m_libCtx)
                        {
                            LibvcaWrapper_Release(pharLib);
                        }
                    }
                }
            }
            // The flag is set even when bDisposing is false, so a later call does nothing.
            m_bDisposed = true;
        }

        [DllImport(MODULE_LIBVCAWRAPPER, CallingConvention = CallingConvention.StdCall)]
        private static extern int LibvcaWrapper_SetCameraProject(IntPtr hContext, string strCameraProject);

        public bool SetProject(string strCameraProject)
        {
            try
            {
                // A nonzero native result becomes false and zero becomes true; the native call
                // itself decides what counts as an invalid project.
                if(LibvcaWrapper_SetCameraProject(m_libCtx, strCameraProject) != 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        [DllImport(MODULE_LIBVCAWRAPPER, CallingConvention = CallingConvention.StdCall)]
        private static extern int LibvcaWrapper_GetProjected2DPoint(IntPtr hContext, ref LibvcaPoint3I point3D, ref PointF point2D);

        public PointF GetProjectedPoint2D(int x, int y, int z)
        {
            try
            {
                LibvcaPoint3I point;
                point.x = x;
                point.y = y;
                point.z = z;
                // The output starts at (0,0), and the native result code is not checked, so a
                // caller gets (0,0) whenever the call leaves the point unwritten.
                PointF point2D = new PointF();
                point2D.X = 0;
                point2D.Y = 0;

                LibvcaWrapper_GetProjected2DPoint(m_libCtx, ref point, ref point2D);
                return point2D;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        [DllImport(MODULE_LIBVCAWRAPPER, CallingConvention = CallingConvention.StdCall)]
        private static extern int LibvcaWrapper_GetProjectedBoundingBox(IntPtr hContext, ref LibvcaPoint3I point3D, 
            int objectHeight, int bboxWidth, int bboxHeight, ref LibvcaBoundingBox boundingbox);

        public LibvcaBoundingBox GetBoundingBox(int x, int y, int z, int objectH, int bboxW, int bboxH)
        {
            try
            {
                LibvcaPoint3I point;
                point.x = x;
                point.y = y;
                point.z = z;
                LibvcaBoundingBox boundingBox;
                // Points is allocated with eight entries before the native call; its result code
                // is not checked, so the struct comes back in whatever state the call leaves it.
                boundingBox.Points = new PointF[8];

                LibvcaWrapper_GetProjectedBoundingBox(m_libCtx, ref point,
                    objectH, bboxW, bboxH, ref boundingBox);
                return boundingBox;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
