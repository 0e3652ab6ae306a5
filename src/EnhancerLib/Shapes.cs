/*
 * Holds the state behind video-analytics overlays (point lists, counters, boxes, faces and cell
 * grids), which ShapesConverter turns into renderer structures. The rule classes share
 * TransparentRule's highlight logic. Every alarm method calls StartTimer, which sets Triggered,
 * raises RepaintEvent only on the rising edge and restarts a one-shot 1500 ms timer. When that
 * timer expires it clears the flag and repaints again. FieldDetection adds a second, independent
 * one-shot timer that empties its detected-object polygons 1500 ms after the last ObjectDetected
 * call. Repaints caused by an expiry come from a System.Timers.Timer with no synchronizing object,
 * so they arrive on a thread-pool thread rather than the caller's thread.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Timers;

namespace EnhancerLib
{
    class Shapes
    {
        /// <summary>
        /// A container for one outline's vertices. The list is handed out by reference, so callers
        /// can edit it in place, and the setter stores the given list without copying it.
        /// </summary>
        public class Polygon
        {
            public Polygon()
            {
            }

            public List<PointF> Points
            {
                get { return m_points; }
                set { m_points = value; }
            }

            List<PointF> m_points = new List<PointF>();
        }

        /// <summary>
        /// Base for rules that light up briefly. Converters read Name and Triggered, and
        /// RepaintEvent is the only outward signal, raised both on the rising edge and on the
        /// timeout.
        /// </summary>
        public class TransparentRule
        {
            /// <summary>
            /// Raised with the rule as sender. Handlers run on the caller's thread for rising
            /// edges, Accumulative and ObjectDetected, but on a timer thread for timeouts.
            /// </summary>
            public event EventHandler RepaintEvent;

            public TransparentRule()
            {
                // AutoReset false makes Elapsed fire once per Start, 1500 ms later. The timer
                // starts disabled, so nothing fires before the first StartTimer.
                m_timer = new System.Timers.Timer(1500);
                m_timer.Enabled = false;
                m_timer.AutoReset = false;
                m_timer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimeout);
            }

            ~TransparentRule()
            {
                m_timer.Stop();
                m_timer.Enabled = false;
                m_timer.Elapsed -= new System.Timers.ElapsedEventHandler(this.OnTimeout);
                m_timer.Dispose();
            }

            public bool Triggered
            {
                get { return m_triggered; }
                // Setting true stores the flag before calling StartTimer, so StartTimer finds it
                // already set and raises no repaint; it only arms the timeout. Setting false
                // neither stops the timer nor repaints, so a pending timeout still fires and
                // repaints.
                set
                {
                    m_triggered = value;
                    if (m_triggered == true)
                    {
                        StartTimer();
                    }
                }
            }

            public string Name
            {
                get { return m_ruleName; }
                set { m_ruleName = value; }
            }

            /// <summary>
            /// Worked case: an alarm at t = 0 sets the flag and repaints. A second alarm at t =
            /// 1000 ms only restarts the countdown, so the highlight clears at t = 2500 ms with a
            /// single repaint.
            /// </summary>
            public void StartTimer()
            {
                if (m_triggered == false)
                {
                    m_triggered = true;
                    this.HandleRepaintEvent(EventArgs.Empty);
                }
                // Enabled starts an idle timer, and the Stop/Start pair then counts the 1500 ms
                // from this call even if an earlier countdown was running.
                m_timer.Enabled = true;
                m_timer.Stop();
                m_timer.Start();
            }

            private void OnTimeout(object source, ElapsedEventArgs e)
            {
                // The timeout clears the flag and raises one more repaint so the highlight
                // disappears.
                m_triggered = false;
                this.HandleRepaintEvent(EventArgs.Empty);
            }

            private string m_ruleName = "";
            private bool m_triggered;
            private System.Timers.Timer m_timer;

            /// <summary>
            /// The delegate is copied to a local before the null check, so a handler removed on
            /// another thread between the check and the call cannot leave a null invocation. The
            /// method is public and virtual, so subclasses and outside code can force a repaint.
            /// </summary>
            public virtual void HandleRepaintEvent(EventArgs e)
            {
                EventHandler handler = RepaintEvent;
                if (handler != null)
                {
                    handler(this, e);
                }
            }
        }

        /// <summary>
        /// Crossed and BehaviorAlarm both only call StartTimer, so either one lights the same
        /// highlight. ConvertLineDetection copies Points only when there are exactly three.
        /// </summary>
        public class LineDetection : TransparentRule
        {
            public LineDetection()
            { }

            public List<PointF> Points
            {
                get { return m_points; }
                set { m_points = value; }
            }

            public string DirectionText
            {
                get { return m_directionText; }
                set { m_directionText = value; }
            }

            public void Crossed()
            {
                StartTimer();
            }

            public void BehaviorAlarm()
            {
                StartTimer();
            }

            List<PointF> m_points = new List<PointF>();
            string m_directionText = "";
        }

        /// <summary>
        /// Two timers run independently. The inherited one drives Triggered from the four alarm
        /// methods, while m_objectTimer only decides how long ObjectPoints stays filled.
        /// </summary>
        public class FieldDetection : TransparentRule
        {
            private System.Timers.Timer m_objectTimer;

            public FieldDetection()
            {
                m_objectTimer = new System.Timers.Timer(1500);
                m_objectTimer.Enabled = false;
                m_objectTimer.AutoReset = false;
                m_objectTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnObjectTimeout);
            }

            ~FieldDetection()
            {
                m_objectTimer.Stop();
                m_objectTimer.Enabled = false;
                m_objectTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.OnObjectTimeout);
                m_objectTimer.Dispose();
            }

            public List<PointF> Points
            {
                get { return m_points; }
                set { m_points = value; }
            }

            public List<Shapes.Polygon> ObjectPoints
            {
                get { return m_objectPoints; }
                set { m_objectPoints = value; }
            }

            /// <summary>
            /// Clear empties the list object that ObjectDetected stored, which is the caller's own
            /// list, so the caller sees it emptied too. The repaint then lets the outlines vanish.
            /// </summary>
            private void OnObjectTimeout(object source, ElapsedEventArgs e)
            {
                m_objectPoints.Clear();
                this.HandleRepaintEvent(EventArgs.Empty);
            }

            public void ObjectIsInside()
            {
                StartTimer();
            }

            public void ObjectIsLoitering()
            {
                StartTimer();
            }

            public void CrowdAlarm()
            {
                StartTimer();
            }

            public void BehaviorAlarm()
            {
                StartTimer();
            }

            /// <summary>
            /// Stores the caller's list by reference and repaints at once. It does not touch
            /// Triggered. Objects reported at t = 0 and again at t = 1000 ms stay until t = 2500
            /// ms.
            /// </summary>
            public void ObjectDetected(List<Shapes.Polygon> objectList)
            {
                m_objectPoints = objectList;
                this.HandleRepaintEvent(EventArgs.Empty);
                // Stop followed by Start restarts the 1.5 s countdown from this detection.
                m_objectTimer.Enabled = true;
                m_objectTimer.Stop();
                m_objectTimer.Start();
            }

            List<PointF> m_points = new List<PointF>();
            List<Shapes.Polygon> m_objectPoints = new List<Shapes.Polygon>();
        }

        /// <summary>
        /// Running in/out totals for a counting rule. FlowPathCounting reuses all of it and differs
        /// only in the point count ShapesConverter accepts: 14 instead of 3.
        /// </summary>
        public class Counting : TransparentRule
        {
            public Counting()
            { }

            public List<PointF> Points
            {
                get { return m_points; }
                set { m_points = value; }
            }

            public int TotalIn
            {
                get
                {
                    return m_totalIn;
                }
                set
                {
                    m_totalIn = value;
                }
            }

            public int TotalOut
            {
                get
                {
                    return m_totalOut;
                }
                set
                {
                    m_totalOut = value;
                }
            }

            public void BehaviorAlarm()
            {
                StartTimer();
            }

            /// <summary>
            /// Worked case: with totals at 5 in / 3 out and the rule idle, Accumulative(2, 1) first
            /// lets StartTimer repaint while the totals still read 5/3. It then sets them to 7/4
            /// and repaints again. If the rule was already triggered, only the second repaint
            /// happens. Negative arguments lower the totals.
            /// </summary>
            public void Accumulative(int countIn, int countOut)
            {
                StartTimer();
                m_totalIn += countIn;
                m_totalOut += countOut;
                this.HandleRepaintEvent(EventArgs.Empty);
            }

            List<PointF> m_points = new List<PointF>();
            int m_totalIn = 0; private int m_totalOut = 0;
        }

        public class FlowPathCounting : Counting
        {
            public FlowPathCounting()
            { }
        }

        /// <summary>
        /// Uses the same totals arithmetic as Counting.Accumulative but has no timer and raises no
        /// event, so nothing repaints on its own when the totals change.
        /// </summary>
        public class Summary
        {
            public Summary()
            { }

            public int TotalIn
            {
                get
                {
                    return m_totalIn;
                }
                set
                {
                    m_totalIn = value;
                }
            }

            public int TotalOut
            {
                get
                {
                    return m_totalOut;
                }
                set
                {
                    m_totalOut = value;
                }
            }

            public void Accumulative(int countIn, int countOut)
            {
                m_totalIn += countIn;
                m_totalOut += countOut;
            }

            int m_totalOut = 0; int m_totalIn = 0;
        }

        /// <summary>
        /// Edges are stored exactly as given, and nothing enforces Left &lt;= Right or Top &lt;=
        /// Bottom. Loitering reaches the renderer as 1 or 0.
        /// </summary>
        public class BoundingBox
        {
            public BoundingBox()
            { }

            public int ID
            {
                get
                {
                    return m_id;
                }
                set
                {
                    m_id = value;
                }
            }

            public float Left
            {
                get
                {
                    return m_left;
                }
                set
                {
                    m_left = value;
                }
            }

            public float Top
            {
                get
                {
                    return m_top;
                }
                set
                {
                    m_top = value;
                }
            }

            public float Right
            {
                get
                {
                    return m_right;
                }
                set
                {
                    m_right = value;
                }
            }

            public float Bottom
            {
                get
                {
                    return m_bottom;
                }
                set
                {
                    m_bottom = value;
                }
            }

            public bool Loitering
            {
                get { return m_loitering; }
                set { m_loitering = value; }
            }

            private int m_id; private float m_left; private float m_top;
            private float m_right; private float m_bottom;
            private bool m_loitering;
        }

        /// <summary>
        /// The converter copies Points only when there are exactly eight. Durations travel
        /// separately as one pinned int array per box, keyed by the box's list index.
        /// </summary>
        public class BoundingBox3D
        {
            public BoundingBox3D()
            { }

            public int ID
            {
                get
                {
                    return m_id;
                }
                set
                {
                    m_id = value;
                }
            }

            public int Height
            {
                get
                {
                    return m_height;
                }
                set
                {
                    m_height = value;
                }
            }

            public List<int> Durations
            {
                get
                {
                    return m_durations;
                }
                set
                {
                    m_durations = value;
                }
            }

            public int Speed
            {
                get
                {
                    return m_speed;
                }
                set
                {
                    m_speed = value;
                }
            }

            public PointF Origin
            {
                get
                {
                    return m_origin;
                }
                set
                {
                    m_origin = value;
                }
            }

            public PointF Peak
            {
                get
                {
                    return m_peak;
                }
                set
                {
                    m_peak = value;
                }
            }

            public List<PointF> Points
            {
                get
                {
                    return m_points;
                }
                set
                {
                    m_points = value;
                }
            }

            public bool Loitering
            {
                get { return m_loitering; }
                set { m_loitering = value; }
            }

            /// <summary>
            /// Speed starts at -1 rather than 0 and is passed to the renderer unchanged.
            /// </summary>
            private int m_id; private int m_height; private int m_speed = -1;
            private List<int> m_durations = new List<int>();
            private PointF m_origin; private PointF m_peak;
            private List<PointF> m_points = new List<PointF>();
            private bool m_loitering;
        }

        public class Face
        {
            public Face()
            { }

            public float X
            {
                get { return m_x; }
                set { m_x = value; }
            }

            public float Y
            {
                get { return m_y; }
                set { m_y = value; }
            }

            public float Width
            {
                get { return m_w; }
                set { m_w = value; }
            }

            public float Height
            {
                get { return m_h; }
                set { m_h = value; }
            }

            private float m_x; private float m_y; private float m_w; private float m_h;
        }

        /// <summary>
        /// ActiveCells is passed through as an opaque string. Layout defaults to 160 by 160, and
        /// its width and height reach the renderer as separate fields.
        /// </summary>
        public class CellMotion
        {
            public CellMotion()
            { }

            public string ActiveCells
            {
                get { return m_activeCells; }
                set { m_activeCells = value; }
            }

            public Size Layout
            {
                get { return m_layout; }
                set { m_layout = value; }
            }

            string m_activeCells = "";
            Size m_layout = new Size(160, 160);
        }
    }
}
