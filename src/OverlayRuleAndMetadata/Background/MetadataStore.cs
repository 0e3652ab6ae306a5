/*
 * Holds and draws the metadata overlays for one image viewer. Producers push metadata content with
 * SetMetadata, and a worker task started by Start drains the queue under a monitor. Each record is
 * parsed into VCA events: Project events replace the calibration project, and MetaData events
 * rebuild the object box builders and redraw them. After each record, search-criteria shapes are
 * drawn and, in playback, stale boxes are cleared. All overlay calls run on the UI thread through
 * UpdateShapesOverlay, which keeps three overlay ids alive between records. Stop cancels the
 * worker, removes the overlays and resets the ids; the store cannot be restarted after that,
 * because the worker loop ends at once on a cancelled token.
 */
using System;
using VideoOS.Platform.Client;
using System.Collections.Generic;
using System.Windows.Shapes;
using System.Windows;
using LibvcaWrapper = EnhancerLib.LibvcaWrapper;
using LibvcaPoint2I = EnhancerLib.LibvcaPoint2I;
using MELTALIX.Enhancer.Config;
using EVNORO.Utility.Helper;
using System.Threading.Tasks;
using System.Threading;
using VideoOS.Platform.Metadata;
using MELTALIX.Enhancer.SmartSearch;
using MELTALIX.Enhancer.Shapes;
using System.Windows.Media;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using System.Timers;

namespace OverlayRuleAndMetadata.Background
{
    internal class MetadataStore
    {
        public object SearchCriteria { get; set; } = new object();
        /// <summary>
        /// Pending content, guarded by _lock, which also serves as the monitor the worker waits on.
        /// </summary>
        private readonly Queue<MetadataContent> _metadatas = new Queue<MetadataContent>();
        private readonly object _lock = new object();
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Overlay ids for the objects, the criteria line and the criteria field. Guid.Empty means
        /// no overlay has been added yet.
        /// </summary>
        private Guid _metadataObjectsShapeId;
        private Guid _criteriaLineShapeId;
        private Guid _criteriaFieldShapeId;
        /// <summary>
        /// Replaced by every Project event. An empty JSON makes humans draw as 2D boxes, and a
        /// non-empty one makes them draw as 3D boxes.
        /// </summary>
        private Project _project = new Project("Project", DateTime.UtcNow.ToString("u"));
        /// <summary>
        /// Rebuilt from scratch for each MetaData event, so only the latest frame's objects are
        /// drawn.
        /// </summary>
        private readonly List<BoundingBox3DBuilder> _human3DBuilders = new List<BoundingBox3DBuilder>();
        private readonly List<BoundingBox2DBuilder> _human2DBuilders = new List<BoundingBox2DBuilder>();
        private readonly List<BoundingBox2DBuilder> _vehicle2DBuilders = new List<BoundingBox2DBuilder>();
        private LibvcaWrapper _libvca = new LibvcaWrapper();
        /// <summary>
        /// Used only in live mode. With AutoReset off it fires once, 1500 ms after the last drawn
        /// frame, and empties the objects overlay.
        /// </summary>
        private readonly System.Timers.Timer m_metadataClearTimer = new System.Timers.Timer(1500);
        /// <summary>
        /// The viewer's image time when a frame was last drawn, and the image time seen before the
        /// current record was handled. ClearMetadataOnPlaybackMode compares the two.
        /// </summary>
        private DateTime m_playbackMetadataDateTime;
        private DateTime m_playbackImageDateTime;

        ~MetadataStore()
        {
            Stop();
            lock (_lock)
            {
                _metadatas.Clear();
            }
            _libvca.Dispose();
            _libvca = null;
        }

        public ImageViewerAddOn AddOn { get; set; }

        public MetadataPlaybackSource PlaybackSource { get; set; }

        public int Count => _metadatas.Count;

        public PlaybackTimeInformationData PlaybackMetadataTimeInfo { get; set; }

        /// <summary>
        /// A null value is not queued but still pulses the monitor. Stop uses this to wake a
        /// waiting worker so it sees the cancellation.
        /// </summary>
        public void SetMetadata(MetadataContent value)
        {
            lock (_lock)
            {
                if (value != null)
                {
                    _metadatas.Enqueue(value);
                }
                Monitor.Pulse(_lock);
            }
        }

        /// <summary>
        /// Runs the worker on the thread pool. Calling it more than once starts several workers on
        /// the same queue.
        /// </summary>
        public void Start()
        {
            Task.Run(() => Run(_cancellationTokenSource.Token));
        }

        /// <summary>
        /// Overlay removal runs on the UI thread; the ids are reset, and a record the worker is
        /// still drawing adds no overlay after it. The worker is woken to see the cancellation.
        /// </summary>
        public void Stop()
        {
            StopMetadataLiveClearTimer();
            _cancellationTokenSource.Cancel();
            SetMetadata(null);
            ClientControl.Instance.CallOnUiThread(() =>
            {
                AddOn.ShapesOverlayRemove(_metadataObjectsShapeId);
                AddOn.ShapesOverlayRemove(_criteriaLineShapeId);
                AddOn.ShapesOverlayRemove(_criteriaFieldShapeId);
            });
            _metadataObjectsShapeId = Guid.Empty;
            _criteriaLineShapeId = Guid.Empty;
            _criteriaFieldShapeId = Guid.Empty;
        }

        private void ProcProject(VcaData vcaData)
        {
            _project = (Project)vcaData;
        }

        /// <summary>
        /// The timer is stopped before drawing and restarted after it, so the live timeout counts
        /// from the latest drawn frame. Stopping first also detaches the Elapsed handler before it
        /// is attached again.
        /// </summary>
        private void ProcMetaData(VcaData vcaData)
        {
            StopMetadataLiveClearTimer();
            var metadata = (MetaData)vcaData;
            UpdateMetadataObjectBuilders(metadata.frame.objects);
            DrawMetadataObjectShapes();
            StartMetadataLiveClearTimer();
            SetPlaybackMetadataDateTime();
        }

        /// <summary>
        /// Event types other than Project and MetaData are ignored.
        /// </summary>
        private void Proc(VcaData vcaData)
        {
            if (vcaData == null)
            {
                return;
            }
            switch (vcaData.Type)
            {
                case ContentType.Project:
                    ProcProject(vcaData);
                    break;
                case ContentType.MetaData:
                    ProcMetaData(vcaData);
                    break;
            }
        }

        /// <summary>
        /// The lock is held only while waiting and dequeuing. It is released around parsing and
        /// drawing, so SetMetadata can enqueue meanwhile, and taken again before the loop condition
        /// is checked.
        /// </summary>
        private async Task Run(CancellationToken cancellationToken)
        {
            lock (_lock)
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (_metadatas.Count == 0)
                    {
                        // After a wake-up the queue may still be empty, for example after the null
                        // pulse from Stop. Dequeue then throws, and the continue below loops back
                        // to the cancellation check.
                        Monitor.Wait(_lock);
                    }
                    // Captures the viewer's current image time before the record is handled, for
                    // the playback staleness check.
                    SetPlaybackImageDateTime();
                    MetadataContent xMetadata;
                    try
                    {
                        xMetadata = _metadatas.Dequeue();
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    Monitor.Exit(_lock);
                    var metadataString = xMetadata.GetMetadataString();
                    try
                    {
                        var data = new VcaPacket(metadataString);
                        // An invalid packet, or any exception while handling its events, drops the
                        // record. The clear check and the criteria drawing below still run.
                        if (data.IsValid() == false)
                        {
                            throw new ArgumentException("no correlated data");
                        }
                        data.Events.ForEach(Proc);
                    }
                    catch (Exception)
                    {
                    }
                    ClearMetadataOnPlaybackMode();
                    DrawSearchCriteria();
                    Monitor.Enter(_lock);
                }
            }
        }

        /// <summary>
        /// Adds an overlay when the id is empty, otherwise updates it in place; the returned id
        /// must be stored by the caller to keep updating the same overlay. Once the store is
        /// stopped, nothing is drawn and the id returned is empty.
        /// </summary>
        private Guid UpdateShapesOverlay(Guid shapeId, List<Shape> shapes)
        {
            var id = shapeId;
            ClientControl.Instance.CallOnUiThread(() =>
            {
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    id = Guid.Empty;
                }
                else if (id.Equals(Guid.Empty))
                {
                    id = AddOn.ShapesOverlayAdd(shapes, new ShapesOverlayRenderParameters { ZOrder = 100 });
                }
                else
                {
                    AddOn.ShapesOverlayUpdate(id, shapes, new ShapesOverlayRenderParameters { ZOrder = 100 });
                }
            });
            return id;
        }

        /// <summary>
        /// Runs after every record. Without a dictionary holding a SmartSearchRuleType under
        /// "ruleType", or for rule types other than Line, Field, Enter and Exit, nothing is drawn
        /// and existing criteria overlays stay as they are.
        /// </summary>
        private void DrawSearchCriteria()
        {
            if (OverlayConfig.SmartSearchFilterSelected == false)
            {
                return;
            }
            if (SearchCriteria == null)
            {
                return;
            }
            var criteria = SearchCriteria as Dictionary<string, object>;
            if (criteria != null)
            {
                object ruleTypeValue;
                if (criteria.TryGetValue("ruleType", out ruleTypeValue) && ruleTypeValue is SmartSearchRuleType)
                {
                    var ruleType = (SmartSearchRuleType)ruleTypeValue;
                    if (ruleType == SmartSearchRuleType.Line)
                    {
                        DrawSearchCriteriaLine(criteria);
                        return;
                    }
                    if (ruleType == SmartSearchRuleType.Field
                        || ruleType == SmartSearchRuleType.Enter
                        || ruleType == SmartSearchRuleType.Exit)
                    {
                        DrawSearchCriteriaField(criteria);
                        return;
                    }
                }
            }      
        }

        /// <summary>
        /// When "ptPoints" is missing or is not a LibvcaPoint2I array, an empty list is passed on,
        /// which leaves the line overlay with no shapes. Points are copied as raw coordinates; the
        /// builder gets the viewer's paint size for scaling.
        /// </summary>
        private void DrawSearchCriteriaLine(Dictionary<string, object> criteria)
        {
            var shapes = new List<Shape>();
            object xPoints;
            if (criteria.TryGetValue("ptPoints", out xPoints))
            {
                var points = xPoints as LibvcaPoint2I[];
                if (points != null)
                {
                    var linePoints = new List<Point>();
                    foreach (var point in points)
                    {
                        linePoints.Add(new Point(point.x, point.y));
                    }
                    var lines = new LineDetectionBuilder
                    {
                        DisplayColor = Color.FromRgb(32, 244, 212),
                        DisplaySize = new System.Drawing.Size(AddOn.PaintSize.Width, AddOn.PaintSize.Height),
                        Line = linePoints,
                    };
                    if (lines.Build())
                    {
                        ClientControl.Instance.CallOnUiThread(() =>
                        {
                            // WPF shapes belong to the thread that creates them, so they are built
                            // on the UI thread that renders the overlay.
                            lines.BuildShapes();
                        });
                    }
                    if(lines.Shapes.Count > 0)
                    {
                        shapes.AddRange(lines.Shapes);
                    }
                }
            }
            _criteriaLineShapeId = UpdateShapesOverlay(_criteriaLineShapeId, shapes);
        }

        /// <summary>
        /// Same as the line path, but for a polygon. It is used for field, enter and exit rules,
        /// and its overlay id is kept separately.
        /// </summary>
        private void DrawSearchCriteriaField(Dictionary<string, object> criteria)
        {
            var shapes = new List<Shape>();
            object xPoints;
            if (criteria.TryGetValue("ptPoints", out xPoints))
            {
                var points = xPoints as LibvcaPoint2I[];
                if (points != null)
                {
                    var linePoints = new List<Point>();
                    foreach (var point in points)
                    {
                        linePoints.Add(new Point(point.x, point.y));
                    }
                    var field = new FieldDetectionBuilder
                    {
                        DisplayColor = Color.FromRgb(32, 244, 212),
                        DisplaySize = new System.Drawing.Size(AddOn.PaintSize.Width, AddOn.PaintSize.Height),
                        Field = linePoints,
                    };
                    if (field.Build())
                    {
                        ClientControl.Instance.CallOnUiThread(() =>
                        {
                            field.BuildShapes();
                        });
                    }
                    if (field.Shapes.Count > 0)
                    {
                        shapes.AddRange(field.Shapes);
                    }
                }
            }
            _criteriaFieldShapeId = UpdateShapesOverlay(_criteriaFieldShapeId, shapes);
        }

        /// <summary>
        /// Humans get a 2D box when the project has no JSON, and a 3D box built through libvca from
        /// the project JSON otherwise. Vehicles always get a 2D box. Other object types are
        /// dropped. The 2D boxes span pos2Ds[0] to pos2Ds[2], so those objects need at least three
        /// points.
        /// </summary>
        private void UpdateMetadataObjectBuilders(List<MetaDataObject> metadataObjects)
        {
            _human2DBuilders.Clear();
            _human3DBuilders.Clear();
            _vehicle2DBuilders.Clear();
            foreach (var metadataObject in metadataObjects)
            {
                if (metadataObject.type == MetadataObjectType.Human)
                {
                    if (string.IsNullOrEmpty(_project.JSON))
                    {
                        _human2DBuilders.Add(new BoundingBox2DBuilder
                        {
                            DisplaySize = AddOn.PaintSize,
                            DisplayColor = Color.FromRgb(102, 204, 153),
                            Rectangle = new Rect(metadataObject.pos2Ds[0], metadataObject.pos2Ds[2]),
                        });
                    }
                    else
                    {
                        _human3DBuilders.Add(new BoundingBox3DBuilder
                        {
                            DisplaySize = AddOn.PaintSize,
                            DisplayColor = Color.FromRgb(102, 204, 153),
                            JSON = _project.JSON,
                            Libvca = _libvca,
                            ID = metadataObject.id,
                            Centroid = metadataObject.centroid,
                            Height = metadataObject.height,
                            Speed = metadataObject.speedLevel ?? -1,
                            Attributes = metadataObject.ruleAttributes,
                            Origin = metadataObject.origin,
                        });
                    }
                }
                else if (metadataObject.type == MetadataObjectType.Vehicles)
                {
                    _vehicle2DBuilders.Add(new BoundingBox2DBuilder
                    {
                        DisplaySize = AddOn.PaintSize,
                        DisplayColor = Color.FromRgb(255, 0, 255),
                        Rectangle = new Rect(metadataObject.pos2Ds[0], metadataObject.pos2Ds[2])
                    });
                }
            }
        }

        /// <summary>
        /// Builds every box on the UI thread and merges them into one overlay, ordered as 3D
        /// humans, 2D humans, then vehicles. A frame with no drawable objects sends an empty list,
        /// which clears the previous boxes.
        /// </summary>
        private void DrawMetadataObjectShapes()
        {
            var shapes = new List<Shape>();
            ClientControl.Instance.CallOnUiThread(() =>
            {
                foreach (var human3D in _human3DBuilders)
                {
                    if(human3D.Build())
                    {
                        human3D.BuildShapes();
                    }
                    if (human3D.Shapes.Count > 0)
                    {
                        shapes.AddRange(human3D.Shapes);
                    }
                }
                foreach (var human2D in _human2DBuilders)
                {
                    if (human2D.Build())
                    {
                        human2D.BuildShapes();
                    }
                    if (human2D.Shapes.Count > 0)
                    {
                        shapes.AddRange(human2D.Shapes);
                    }
                }
                foreach (var vehicles2D in _vehicle2DBuilders)
                {
                    if (vehicles2D.Build())
                    {
                        vehicles2D.BuildShapes();
                    }
                    if (vehicles2D.Shapes.Count > 0)
                    {
                        shapes.AddRange(vehicles2D.Shapes);
                    }
                }
            });
            _metadataObjectsShapeId = UpdateShapesOverlay(_metadataObjectsShapeId, shapes);
        }

        /// <summary>
        /// The handler is attached on each start. This stays single only because
        /// StopMetadataLiveClearTimer, which detaches it, always runs first in ProcMetaData.
        /// </summary>
        private void StartMetadataLiveClearTimer()
        {
            if (EnvironmentManager.Instance.Mode == Mode.ClientLive)
            {
                m_metadataClearTimer.Enabled = true;
                m_metadataClearTimer.AutoReset = false;
                m_metadataClearTimer.Elapsed += OnMetadataLiveClearTimeout;
                m_metadataClearTimer.Start();
            }
        }

        private void StopMetadataLiveClearTimer()
        {
            if (EnvironmentManager.Instance.Mode == Mode.ClientLive)
            {
                m_metadataClearTimer.Stop();
                m_metadataClearTimer.Enabled = false;
                m_metadataClearTimer.Elapsed -= OnMetadataLiveClearTimeout;
            }
        }

        /// <summary>
        /// Runs on a timer thread. It empties the objects overlay but keeps its id, so the next
        /// frame updates the same overlay.
        /// </summary>
        private void OnMetadataLiveClearTimeout(object source, ElapsedEventArgs e)
        {
            if (EnvironmentManager.Instance.Mode == Mode.ClientLive)
            {
                var shapes = new List<Shape>();
                _metadataObjectsShapeId = UpdateShapesOverlay(_metadataObjectsShapeId, shapes);
            }
        }

        private void SetPlaybackImageDateTime()
        {
            if (EnvironmentManager.Instance.Mode == Mode.ClientPlayback)
            {
                m_playbackImageDateTime = AddOn.PlaybackImageDateTime;
            }
        }

        private void SetPlaybackMetadataDateTime()
        {
            if (EnvironmentManager.Instance.Mode == Mode.ClientPlayback)
            {
                m_playbackMetadataDateTime = AddOn.PlaybackImageDateTime;
            }
        }

        /// <summary>
        /// Clears the boxes when the viewer's image time and the time of the last drawn frame
        /// differ by one second or more in either direction. For example, a frame drawn at image
        /// time 10:00:03.5 followed by an image at 10:00:05 gives 1.5 s, so the boxes are emptied.
        /// At .4 s they stay. If no frame was drawn yet, the frame time is seeded with the image
        /// time, so the difference is zero.
        /// </summary>
        private void ClearMetadataOnPlaybackMode()
        {
            if (EnvironmentManager.Instance.Mode == Mode.ClientPlayback)
            {
                if (m_playbackImageDateTime != default(DateTime))
                {
                    if (m_playbackMetadataDateTime == default(DateTime))
                    {
                        m_playbackMetadataDateTime = m_playbackImageDateTime;
                    }
                    var thresholdTimeSpan = new TimeSpan(0, 0, 0, 1);
                    var timeSpan = m_playbackImageDateTime - m_playbackMetadataDateTime;
                    if (timeSpan >= thresholdTimeSpan || timeSpan <= -thresholdTimeSpan)
                    {
                        var shapes = new List<Shape>();
                        _metadataObjectsShapeId = UpdateShapesOverlay(_metadataObjectsShapeId, shapes);
                    }
                }
            }
        }
    }
}
