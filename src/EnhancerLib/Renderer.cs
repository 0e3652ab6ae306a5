using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace EnhancerLib
{
    /// <summary>
    /// This class owns two native contexts, the renderer and the VCA context. Both are released
    /// together in Dispose.
    /// </summary>
    internal class Renderer : IDisposable
    {
        /// <summary>
        /// The DllImport attributes repeat this file name as their own literals, so changing only
        /// this constant does not change which library the imports load.
        /// </summary>
        private const string MODULE_VVTKRENDER = "pluginaux_4.0.0.4.dll";

        private IntPtr m_hCtrl = IntPtr.Zero;
        private IntPtr m_libCtx = IntPtr.Zero;
        private System.Windows.Forms.Control m_ctrl = null;
        private bool m_bDisposed = false;
        private uint m_libVersion = 0;
        private RendererOption m_rroption;
        private string m_strModelName = "FE8174";
        /// <summary>
        /// This is a cache of the last pan/tilt/zoom read back from the library. It is refreshed by
        /// GetPanTiltZoom(ref) and by the mouse and joystick handlers.
        /// </summary>
        private RendererFisheyePTZ m_ptz;

        public string ModelName
        {
            get
            {
                return m_strModelName;
            }
            set
            {
                m_strModelName = value;
                SetModelName(m_strModelName);
            }
        }

        public Renderer(System.Windows.Forms.Control control)
        {
            try
            {
                // A null control is rejected before any native context is created.
                if (control == null)
                    throw new ArgumentNullException();

                m_ctrl = control;
                Initial();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private void Initial()
        {
            try
            {
                // Control
                m_hCtrl = m_ctrl.Handle;

                // Renderer library
                m_libVersion = Utility.MakeFourCC('4', '0', '0', '4');
                
                // Context handle
                int ret;
                unsafe
                {
                    // m_libCtx is a field of a heap object that the GC may move, so its address
                    // has to be pinned while the native call writes the new context handle into
                    // it.
                    fixed (IntPtr* pPtr = &m_libCtx)
                    {
                        ret = EVNORORender_Initial(pPtr, m_libVersion);
                    }
                }
                // Any nonzero result aborts construction. The VCA context is never created in that
                // case.
                if (ret != 0)
                    throw new ArgumentNullException("Fail to initiate renderer library.");

                SetModelName(m_strModelName);

                // The cached view starts at pan 0, tilt 0, zoom 1 until the first read from the
                // library replaces it.
                m_ptz.Pan = m_ptz.Tilt = 0;
                m_ptz.Zoom = 1.0f;

                // Init VCA
                if(VcaInitial() == 0)
                {
                    // Set VCA context to renderer
                    RendererOption rroptionSetCtx = new RendererOption();
                    // A separate option struct carries the VCA context, so the stored m_rroption
                    // is left untouched by this step.
                    rroptionSetCtx.Flags = (uint)RendererOptionFlag.OPTION_VCACONTEXT;
                    rroptionSetCtx.VcaContext = _VcaCtx;
                    EVNORORender_SetOption(m_libCtx, ref rroptionSetCtx);

                    // Set VCA default option
                    SetVCADefaultOption();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void SetOption(RendererOption option)
        {
            try
            {
                SetOptionImpl(option);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private void SetOptionImpl(RendererOption option)
        {
            try
            {
                // The stored copy becomes the base for later live-status and frame-text updates.
                // Those updates overwrite its Flags and text fields, so what SetOption put there
                // does not stay untouched.
                m_rroption = option;
                if (EVNORORender_SetOption(m_libCtx, ref m_rroption) != 0)
                    Trace.WriteLine("Fail to set renderer option.");
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void SetLiveStatusText(string text, RendererVTextColor color)
        {
            try
            {
                SetLiveStatusTextImpl(text, color);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private void SetLiveStatusTextImpl(string text, RendererVTextColor color)
        {
            try
            {
                // The native side receives raw bytes, so the terminator is appended before
                // encoding. Encoding.Default is the system ANSI code page, so characters outside
                // it are replaced. A null text concatenates to just the terminator.
                string source = text + "\0";
                byte[] bText = Encoding.Default.GetBytes(source);
                unsafe
                {
                    fixed (byte* pLiveText = bText)
                    {
                        // Flags is overwritten in the stored option rather than combined with the
                        // value from SetOption, and it stays that way after this call returns.
                        m_rroption.Flags = (uint)RendererOptionFlag.OPTION_LIVESTATUSSTRING;
                        // The text buffer is pinned only for the duration of this fixed block, so
                        // the native option call has to be made inside it.
                        m_rroption.LiveStatParams.Text = (IntPtr)pLiveText;
                        m_rroption.LiveStatParams.Color = color;
                        if (EVNORORender_SetOption(m_libCtx, ref m_rroption) != 0)
                            Trace.WriteLine("Fail to set renderer option.");
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void OneFrame()
        {
            try
            {
                // An empty string sends only the terminator as the frame text.
                OneFrameImpl(string.Empty);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void OneFrame(string text)
        {
            try
            {
                OneFrameImpl(text);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private void OneFrameImpl(string text)
        {
            try
            {
                // Same conversion as the live-status text: the string is NUL-terminated and
                // encoded in the system ANSI code page, and a null text becomes only the
                // terminator.
                string source = text + "\0";
                byte[] bText = Encoding.Default.GetBytes(source);
                unsafe
                {
                    fixed (byte* pOutText = bText)
                    {
                        // This also replaces Flags and OutText in the stored option, which later
                        // SetLiveStatusText or SetOption calls will in turn overwrite.
                        m_rroption.Flags = (uint)RendererOptionFlag.OPTION_OUTDISPLAYSTRING;
                        // The pointer into the pinned buffer stays valid only inside the fixed
                        // block, so the native call that reads it must be made before the block
                        // closes.
                        m_rroption.OutText = (IntPtr)pOutText;
                        EVNORORender_SetOption(m_libCtx, ref m_rroption);
                    }
                }
                int ret = 0;
                // The draw path is chosen from the option last stored by SetOption. Only a bEnable
                // value of exactly 1 takes the fisheye path; any other value draws through the
                // plain path.
                if (m_rroption.FisheyeOption.bEnable == 1)
                    ret = EVNORORenderFisheye_OneFrame(m_libCtx, m_hCtrl, 0);
                else
                    ret = EVNORORender_OneFrame(m_libCtx, m_hCtrl, 0);
                if (ret != 0)
                    Trace.WriteLine("Fail to draw frame.");
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void Clear()
        {
            try
            {
                ClearImpl();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private void ClearImpl()
        {
            try
            {
                // Clearing always goes through the non-fisheye draw call with the clear flag set,
                // whatever the fisheye setting is. It reads the control's current handle rather
                // than the cached one.
                if (EVNORORender_OneFrame(m_libCtx, m_ctrl.Handle, 1) != 0)
                    Trace.WriteLine("Fail to clear screen.");
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        ~Renderer()
        {
            Dispose(true);
        }

        public void Dispose()
        {
            Dispose(true);

            // After an explicit dispose both native contexts are already released, so the
            // finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool bDisposing)
        {
            // The flag makes repeated Dispose calls, and a finalizer run after an explicit
            // Dispose, do nothing.
            if (!m_bDisposed)
            {
                if (bDisposing)
                {
                    // The VCA context is released before the renderer context, which was handed
                    // this VCA context during initialization.
                    VcaRelease();

                    unsafe
                    {
                        // The context field is pinned so the release call receives its address
                        // rather than a copy of the handle.
                        fixed (IntPtr* pPtr = &m_libCtx)
                        {
                            EVNORORender_Release(pPtr);
                        }
                    }
                }

                m_bDisposed = true;
            }
        }

        private void SetModelName(string strModelName)
        {
        }

        public System.Drawing.Point UpdatePolygon(int iXo, int iYo)
        {
            try {
                int iXi = 0, iYi = 0;

                EVNORORenderFisheye_OutRoiPointToInVPicturePoint(m_libCtx, iXo, iYo, ref iXi, ref iYi);

                return new System.Drawing.Point(iXi, iYi);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public RendererFisheyePTZ GetPanTiltZoomFromInVPicturePoint(int iXi, int iYi)
        {
            try
            {
                // Starting from the current view keeps the present zoom. Only pan and tilt are
                // replaced by the values converted from the picture point.
                RendererFisheyePTZ position = GetPanTiltZoom();
                EVNORORenderFisheye_InVPicturePointToPanTilt(m_libCtx, iXi, iYi, ref position.Pan, ref position.Tilt);
                return position;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void SetPanTiltZoom(RendererFisheyePTZ position)
        {
            try
            {
                EVNORORenderFisheye_SetPanTiltZoom(m_libCtx, position.Pan, position.Tilt, position.Zoom);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public RendererFisheyePTZ GetPanTiltZoom()
        {
            try
            {
                // RendererFisheyePTZ is a struct, so the caller gets an independent copy of the
                // values read back.
                RendererFisheyePTZ position = new RendererFisheyePTZ();
                EVNORORenderFisheye_GetPanTiltZoom(m_libCtx, ref position.Pan, ref position.Tilt, ref position.Zoom);
                return position;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void GetPanTiltZoom(ref RendererFisheyePTZ position)
        {
            try
            {
                // This overload refreshes the cached m_ptz before copying it out. The
                // parameterless overload leaves the cache unchanged.
                EVNORORenderFisheye_GetPanTiltZoom(m_libCtx, ref m_ptz.Pan, ref m_ptz.Tilt, ref m_ptz.Zoom);

                position.Pan = m_ptz.Pan;
                position.Tilt = m_ptz.Tilt;
                position.Zoom = m_ptz.Zoom;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void SetMouseDown(int x, int y)
        {
            try
            {
                EVNORORenderFisheye_MouseClickEvent(m_libCtx, x, y);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        
        public void SetMouseUp(int x, int y)
        {
            try
            {
                EVNORORenderFisheye_MouseReleaseEvent(m_libCtx, x, y);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public bool SetMouseMove(int x, int y)
        {
            try
            {
                // The view is snapshotted before the event and read back after it. The result is
                // true only when pan, tilt or zoom actually changed. The read-back also refreshes
                // the cached m_ptz.
                RendererFisheyePTZ position = new RendererFisheyePTZ();
                EVNORORenderFisheye_GetPanTiltZoom(m_libCtx, ref position.Pan, ref position.Tilt, ref position.Zoom);
                EVNORORenderFisheye_MouseMoveEvent(m_libCtx, x, y);
                EVNORORenderFisheye_GetPanTiltZoom(m_libCtx, ref m_ptz.Pan, ref m_ptz.Tilt, ref m_ptz.Zoom);
                // The floats are compared exactly. Both sides come from the same library query, so
                // any movement at all counts as a change.
                if (position.Pan != m_ptz.Pan || position.Tilt != m_ptz.Tilt || position.Zoom != m_ptz.Zoom)
                    return true;
                else
                    return false;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public bool SetMouseWheel(int wheel)
        {
            try
            {
                RendererFisheyePTZ position = new RendererFisheyePTZ();
                EVNORORenderFisheye_GetPanTiltZoom(m_libCtx, ref position.Pan, ref position.Tilt, ref position.Zoom);
                // The wheel event is always sent with position 0,0, so only the wheel amount
                // reaches the library.
                EVNORORenderFisheye_MouseWheelEvent(m_libCtx, 0, 0, wheel);
                EVNORORenderFisheye_GetPanTiltZoom(m_libCtx, ref m_ptz.Pan, ref m_ptz.Tilt, ref m_ptz.Zoom);
                if (position.Pan != m_ptz.Pan || position.Tilt != m_ptz.Tilt || position.Zoom != m_ptz.Zoom)
                    return true;
                else
                    return false;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public bool SetJoystickControl(int x, int y, int z)
        {
            try
            {
                RendererFisheyePTZ position = new RendererFisheyePTZ();
                // Same pattern as the mouse handlers: snapshot, apply the joystick input, read
                // back into m_ptz, and report whether the view moved.
                EVNORORenderFisheye_GetPanTiltZoom(m_libCtx, ref position.Pan, ref position.Tilt, ref position.Zoom);
                EVNORORenderFisheye_JoystickControl(m_libCtx, x, y, z);
                EVNORORenderFisheye_GetPanTiltZoom(m_libCtx, ref m_ptz.Pan, ref m_ptz.Tilt, ref m_ptz.Zoom);
                if (position.Pan != m_ptz.Pan || position.Tilt != m_ptz.Tilt || position.Zoom != m_ptz.Zoom)
                    return true;
                else
                    return false;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        #region VCA
        // VCA context handle
        private IntPtr _VcaCtx = IntPtr.Zero;

        /// <summary>
        /// Set VCA Option.
        /// </summary>
        public void SetVCAOption(RendererVCAOption option)
        {
            try
            {
                // option is a copy of the caller's value, so anything the library writes back
                // through the reference does not reach the caller.
                EVNORORenderVCA_SetOption(_VcaCtx, ref option);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Get default VCA Option
        /// </summary>
        static public RendererVCAOption GetVCADefaultOption()
        {
            // These defaults turn everything on except tracking position and object ID.
            RendererVCAOption option = new RendererVCAOption();

            option.Enable = 1;
            option.ShowRule = 1;
            option.ShowRuleName = 1;
            option.ShowTrackingBlock = 1;
            option.ShowTrackingPosition = 0;
            option.ShowObjectID = 0;
            option.ShowObjectDuration = 1;
            option.ShowObjectSpeed = 1;
            option.ShowExclusiveArea = 1;
            option.ShowCellMotion = 1;

            return option;
        }

        /// <summary>
        /// Set VCA Option to default
        /// </summary>
        public void SetVCADefaultOption()
        {
            SetVCAOption(GetVCADefaultOption());
        }

        /// <summary>
        /// Set VCA motion detection alert rules.
        /// </summary>
        public void SetMotionDetectionAlert(List<RendererVCAMotionDetectionAlert> ruleList)
        {
            try
            {
                // The count and the array come from the same snapshot, so they always agree. An
                // empty list sends count 0, and a null list throws NullReferenceException before
                // the native call.
                RendererVCAMotionDetectionAlert[] arrayRules = ruleList.ToArray();
                EVNORORenderVCA_SetMotionDetectionAlert(_VcaCtx, (uint)arrayRules.Count(), arrayRules);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Set VCA line detecion rules.
        /// </summary>
        public void SetVCALineDetection(List<RendererVCALineDetection> ruleList)
        {
            try
            {
                RendererVCALineDetection[] arrayRules = ruleList.ToArray();
                EVNORORenderVCA_SetLineDetection(_VcaCtx, (uint)arrayRules.Count(), arrayRules);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Set VCA field detection rules.
        /// </summary>
        public void SetVCAFieldDetection(List<RendererVCAFieldDetection> ruleList)
        {
            try
            {
                RendererVCAFieldDetection[] arrayRules = ruleList.ToArray();
                EVNORORenderVCA_SetFieldDetection(_VcaCtx, (uint)arrayRules.Count(), arrayRules);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Set VCA Field-detection objects.
        /// </summary>
        public void SetVCAFieldDetectionObjects(uint fieldIndex, List<RendererVCAPolygon> objectList)
        {
            try
            {
                RendererVCAPolygon[] arrayObjects = objectList.ToArray();
                // fieldIndex selects a field from the rules passed to SetVCAFieldDetection. The
                // object count is taken from the same array that is sent.
                EVNORORenderVCA_SetFieldDetectionObjects(_VcaCtx, fieldIndex, (uint)arrayObjects.Count(), arrayObjects);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Set VCA counting rules.
        /// </summary>
        public void SetVCACounting(List<RendererVCACounting> ruleList)
        {
            try
            {
                RendererVCACounting[] arrayRules = ruleList.ToArray();
                EVNORORenderVCA_SetCounting(_VcaCtx, (uint)arrayRules.Count(), arrayRules);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Set VCA FlowPath counting rules.
        /// </summary>
        public void SetVCAFlowPathCounting(List<RendererVCAFlowPathCounting> ruleList)
        {
            try
            {
                RendererVCAFlowPathCounting[] arrayRules = ruleList.ToArray();
                EVNORORenderVCA_SetFlowPathCounting(_VcaCtx, (uint)arrayRules.Count(), arrayRules);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Set VCA Exclusive Area rules.
        /// </summary>
        public void SetVCAExclusiveArea(List<RendererVCAExclusiveArea> ruleList)
        {
            try
            {
                RendererVCAExclusiveArea[] arrayRules = ruleList.ToArray();
                EVNORORenderVCA_SetExclusiveArea(_VcaCtx, (uint)arrayRules.Count(), arrayRules);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Set VCA summary
        /// </summary>
        public void SetVCASummary(RendererVCASummary summary)
        {
            try
            {
                EVNORORenderVCA_SetSummary(_VcaCtx, ref summary);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Set VCA bouding boxes.
        /// </summary>
        public void SetVCABoundingBox(List<RendererVCABoundingBox> bboxList)
        {
            try
            {
                RendererVCABoundingBox[] arrayBbox = bboxList.ToArray();
                EVNORORenderVCA_SetBoundingBox(_VcaCtx, (uint)arrayBbox.Count(), arrayBbox);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Set VCA bouding box 3DS
        /// </summary>
        public void SetVCABoundingBox3D(List<RendererVCABoundingBox3D> bboxList)
        {
            try
            {
                RendererVCABoundingBox3D[] arrayBbox = bboxList.ToArray();
                EVNORORenderVCA_SetBoundingBox3D(_VcaCtx, (uint)arrayBbox.Count(), arrayBbox);
            }
            catch(Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Set VCA 3D bounding box attribute.
        /// </summary>
        public void SetVCABoundingBox3DAttribute(uint index, RendererVCABoundingBox3DAttribute attribute)
        {
            try
            {
                EVNORORenderVCA_SetBoundingBox3DAttribute(_VcaCtx, index, ref attribute);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Set VCA Face-detection bounding boxes.
        /// </summary>
        public void SetVCAFace(List<RendererVCAFace> faceList)
        {
            try
            {
                RendererVCAFace[] arrayFace = faceList.ToArray();
                EVNORORenderVCA_SetFace(_VcaCtx, (uint)arrayFace.Count(), arrayFace);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Set VCA missing object rule
        /// </summary>
        public void SetVCAMissingObject(List<RendererVCAMissingObject> objectList)
        {
            try
            {
                RendererVCAMissingObject[] arrayObject = objectList.ToArray();
                EVNORORenderVCA_SetMissingObject(_VcaCtx, (uint)arrayObject.Count(), arrayObject);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Set VCA Cell motion.
        /// </summary>
        public void SetVCACellMotion(RendererVCACellMotion cellMotion)
        {
            try
            {
                EVNORORenderVCA_SetCellMotion(_VcaCtx, ref cellMotion);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Initial VCA
        /// </summary>
        /// <returns>0 for success, otherwise error code.</returns>
        private int VcaInitial()
        {
            int result;
            unsafe
            {
                // _VcaCtx lives in a movable object, so its address is pinned while the library
                // writes the VCA handle into it.
                fixed (IntPtr* pPtr = &_VcaCtx)
                {
                    result = EVNORORenderVCA_Initial(pPtr);
                }
            }

            return result;
        }

        /// <summary>
        /// Release vca
        /// </summary>
        private void VcaRelease()
        {
            unsafe
            {
                // The field is pinned the same way as at initialization, so the library can work
                // on the stored handle itself rather than on a copy.
                fixed (IntPtr* pPtr = &_VcaCtx)
                {
                    EVNORORenderVCA_Release(pPtr);
                }
            }
        }

        /// <summary>
        /// Set size for output bitmap
        /// </summary>
        /// <param name="outputSize">The bitmap size. No pitch.</param>
        public void VcaSetOutputSize(System.Drawing.Size outputSize)
        {
            // Size is passed by value as its width and height.
            EVNORORenderVCA_SetOutputSize(_VcaCtx, outputSize);
        }

        /// <summary>
        /// Update VCA output bitmap
        /// </summary>
        public void VcaUpdateBitmap()
        {
            EVNORORenderVCA_UpdateBitmap(_VcaCtx);
        }
        #endregion

        #region Unmanaged methods

        #region Renderer exported function
        /// <summary>
        /// Rendering library initial function.
        /// </summary>
        /// <param name="IntPtr"> Phoint of IntPtr value </param>
        /// <param name="dwVersion"> library version required by caller.  use ATK renderer library version define. </param>
        /// <returns> 0 for succeed to initiate a instance of renderer library. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern unsafe private int EVNORORender_Initial(IntPtr* phContext, uint version);

        /// <summary>
        /// Rendering library finalize funcion.
        /// </summary>
        /// <param name="IntPtr"> Phoint of IntPtr value </param>
        /// <returns> 0 for succeed to finalize renderer library. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern unsafe private int EVNORORender_Release(IntPtr* phContext);

        /// <summary>
        /// Draw one video frame into target window.
        /// </summary>
        /// <param name="IntPtr"> Handle of renderer context </param>
        /// <param name="hDstWindow"> Handle of target window </param>
        /// <returns> 0 for succeed to draw one frame. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORender_OneFrame(IntPtr hContext, IntPtr hDstWindow, int bClear);

        /// <summary>
        /// Set renderer option.
        /// </summary>
        /// <param name="IntPtr"> Handle of renderer context </param>
        /// <param name="option"> Renderer option </param>
        /// <returns> 0 for succeed to set renderer option. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORender_SetOption(IntPtr hContext, ref RendererOption option);

        /// <summary>
        /// Draw one video frame into target window.
        /// </summary>
        /// <param name="IntPtr"> Handle of renderer context </param>
        /// <param name="hDstWindow"> Handle of target window </param>
        /// <returns> 0 for succeed to draw one frame. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderFisheye_OneFrame(IntPtr hContext, IntPtr hDstWindow, int bClear);
        /// <summary>
        /// Set Name
        /// </summary>
        /// <param name="IntPtr"> Handle of renderer context </param>
        /// <param name="strModelName"> Name of model </param>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderFisheye_SetModelName(IntPtr hContext, string strModelName);

        /// <summary>
        /// Set PanTiltZoom.
        /// </summary>
        /// <param name="IntPtr"> Handle of renderer context </param>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderFisheye_SetPanTiltZoom(IntPtr hContext, float pan, float tilt, float zoom);
        /// <summary>
        /// Get PanTiltZoom.
        /// </summary>
        /// <param name="IntPtr"> Handle of renderer context </param>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderFisheye_GetPanTiltZoom(IntPtr hContext, ref float pan, ref float tilt, ref float zoom);

        /// <summary>
        /// InVPicturePointToPanTilt.
        /// </summary>
        /// <param name="IntPtr"> Handle of renderer context </param>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderFisheye_InVPicturePointToPanTilt(IntPtr hContext, int x, int y, ref float pan, ref float tilt);

        /// <summary>
        /// OutRoiPointToInVPicturePoint.
        /// </summary>
        /// <param name="IntPtr"> Handle of renderer context </param>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderFisheye_OutRoiPointToInVPicturePoint(IntPtr hContext, int xo, int yo, ref int xi, ref int yi);

        /// <summary>
        /// MouseClickEvent.
        /// </summary>
        /// <param name="IntPtr"> Handle of renderer context </param>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderFisheye_MouseClickEvent(IntPtr hContext, int x, int y);

        /// <summary>
        /// MouseUpEvent.
        /// </summary>
        /// <param name="IntPtr"> Handle of renderer context </param>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderFisheye_MouseReleaseEvent(IntPtr hContext, int x, int y);

        /// <summary>
        /// MouseMoveEvent.
        /// </summary>
        /// <param name="IntPtr"> Handle of renderer context </param>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderFisheye_MouseMoveEvent(IntPtr hContext, int x, int y);

        /// <summary>
        /// MouseWheelEvent.
        /// </summary>
        /// <param name="IntPtr"> Handle of renderer context </param>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderFisheye_MouseWheelEvent(IntPtr hContext, int x, int y, int wheel);

        /// <summary>
        /// JoystickControl.
        /// </summary>
        /// <param name="IntPtr"> Handle of renderer context </param>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderFisheye_JoystickControl(IntPtr hContext, int x, int y, int z);
        #endregion

        #region VCA function
        /// <summary>
        /// Set VCA Option
        /// </summary>
        /// <param name="context">Handle to VCA context.</param>
        /// <param name="option">VCA Option.</param>
        /// <returns> 0 found for success. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderVCA_SetOption(IntPtr hContext, ref RendererVCAOption option);

        /// <summary>
        /// Set VCA motion detection alert rules.
        /// </summary>
        /// <param name="context">Handle to VCA context.</param>
        /// <param name="count">Rules count.</param>
        /// <param name="rules">Rule array can be allocated on unmanages memory.</param>
        /// <returns> 0 found for success. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderVCA_SetMotionDetectionAlert(IntPtr hContext, uint count, RendererVCAMotionDetectionAlert[] rules);

        /// <summary>
        /// Set VCA line detecion rules.
        /// </summary>
        /// <param name="context">Handle to VCA context.</param>
        /// <param name="count">Rules count.</param>
        /// <param name="rules">Rule array can be allocated on unmanages memory.</param>
        /// <returns> 0 found for success. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderVCA_SetLineDetection(IntPtr hContext, uint count, RendererVCALineDetection[] rules);

        /// <summary>
        /// Set VCA field detection rules.
        /// </summary>
        /// <param name="context">Handle to VCA context.</param>
        /// <param name="count">Rules count.</param>
        /// <param name="rules">Rule array can be allocated on unmanages memory.</param>
        /// <returns> 0 found for success. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderVCA_SetFieldDetection(IntPtr hContext, uint count, RendererVCAFieldDetection[] rules);

        /// <summary>
        /// Set VCA Fiele-detection objects.
        /// </summary>
        /// <param name="context">Handle to VCA context.</param>
        /// <param name="fieldIndex">Field index from VCAFieldDetection structure.</param>
        /// <param name="count">Objects count.</param>
        /// <param name="polygons">Array of VCAPolygon</param>
        /// <returns> 0 found for success. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderVCA_SetFieldDetectionObjects(IntPtr hContext, uint fieldIndex, uint count, RendererVCAPolygon[] objects);

        /// <summary>
        /// Set VCA counting rules.
        /// </summary>
        /// <param name="context">Handle to VCA context.</param>
        /// <param name="count">Rules count.</param>
        /// <param name="rules">Rule array can be allocated on unmanages memory.</param>
        /// <returns> 0 found for success. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderVCA_SetCounting(IntPtr hContext, uint count, RendererVCACounting[] rules);

        /// <summary>
        /// Set VCA FlowPath counting rules.
        /// </summary>
        /// <param name="context">Handle to VCA context.</param>
        /// <param name="count">Rules count.</param>
        /// <param name="rules">Rule array can be allocated on unmanages memory.</param>
        /// <returns> 0 found for success. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderVCA_SetFlowPathCounting(IntPtr hContext, uint count, RendererVCAFlowPathCounting[] rules);

        /// <summary>
        /// Set VCA Exclusive Area rules.
        /// </summary>
        /// <param name="context">Handle to VCA context.</param>
        /// <param name="count">Rules count.</param>
        /// <param name="rules">Rule array can be allocated on unmanages memory.</param>
        /// <returns> 0 found for success. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderVCA_SetExclusiveArea(IntPtr hContext, uint count, RendererVCAExclusiveArea[] rules);

        /// <summary>
        /// Set VCA summary
        /// </summary>
        /// <param name="context">Handle to VCA context.</param>
        /// <param name="summary">Summary to be set.</param>
        /// <returns> 0 found for success. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderVCA_SetSummary(IntPtr hContext, ref RendererVCASummary summary);

        /// <summary>
        /// Set VCA bouding boxes.
        /// </summary>
        /// <param name="context">Handle to VCA context.</param>
        /// <param name="count">Bounding boxes count.</param>
        /// <param name="bboxes">Bounding box array can be allocated on unmanaged memory.</param>
        /// <returns> 0 found for success. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderVCA_SetBoundingBox(IntPtr hContext, uint count, RendererVCABoundingBox[] bboxes);

        /// <summary>
        /// Set VCA bouding boxes.
        /// </summary>
        /// <param name="context">Handle to VCA context.</param>
        /// <param name="count">Bounding boxes count.</param>
        /// <param name="bboxes">3DS bounding box array can be allocated on unmanaged memory.</param>
        /// <returns> 0 for success. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderVCA_SetBoundingBox3D(IntPtr hContext, uint count, RendererVCABoundingBox3D[] bboxes);

        /// <summary>
        /// Set VCA Face-detection bounding boxes.
        /// </summary>
        /// <param name="context">Handle to VCA context.</param>
        /// <param name="count">Face count.</param>
        /// <param name="bboxes">Face detection bounding box array can be allocated on unmanaged memory.</param>
        /// <returns> 0 found for success. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderVCA_SetFace(IntPtr hContext, uint count, RendererVCAFace[] faces);

        /// <summary>
        /// Set VCA missing object rule
        /// </summary>
        /// <param name="context">Handle to VCA context.</param>
        /// <param name="rules">Object array can be allocated on unmanaged memory.</param>
        /// <returns> 0 for success. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderVCA_SetMissingObject(IntPtr hContext, uint count, RendererVCAMissingObject[] objects);

        /// <summary>
        /// Set VCA Cell motion.
        /// </summary>
        /// <param name="context">Handle to VCA context.</param>
        /// <param name="cellMotion">Cell motion.</param>
        /// <returns> 0 found for success. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderVCA_SetCellMotion(IntPtr hContext, ref RendererVCACellMotion cellMotion);

        /// <summary>
        /// Set VCA bouding box 3DS
        /// </summary>
        /// <param name="context">Handle to VCA context.</param>
        /// <param name="index">Bounding box index.</param>
        /// <param name="attribute">3DS bounding box attribute can be allocated on unmanaged memory.</param>
        /// <returns> 0 found for success. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderVCA_SetBoundingBox3DAttribute(IntPtr hContext, uint index, ref RendererVCABoundingBox3DAttribute attribute);

        /// <summary>
        /// Initial VCA
        /// </summary>
        /// <param name="ctx">VCA context pointer.</param>
        /// <returns> 0 found for success. </returns>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private unsafe int EVNORORenderVCA_Initial(IntPtr* phContext);

        /// <summary>
        /// Release VCA
        /// </summary>
        /// <param name="ctx">VCA context pointer.</param>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private unsafe int EVNORORenderVCA_Release(IntPtr* phContext);

        /// <summary>
        /// Set the size for bitmap
        /// </summary>
        /// <param name="ctx">VCA context pointer.</param>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderVCA_SetOutputSize(IntPtr hContext, System.Drawing.Size outputSize);

        /// <summary>
        /// Update and lock VCA output bitmap
        /// </summary>
        /// <param name="ctx">VCA context pointer.</param>
        [DllImport("pluginaux_4.0.0.4.dll", CallingConvention = CallingConvention.StdCall)]
        static extern private int EVNORORenderVCA_UpdateBitmap(IntPtr hContext);
        #endregion

        #endregion
    }
}
