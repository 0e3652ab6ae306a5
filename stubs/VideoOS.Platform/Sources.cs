// Stand-in of the client SDK's live and recorded sources. They hand over what the example host
// gave them through DeviceFeeds: metadata XML records, and plain grey YUV420 frames of a camera.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using VideoOS.Platform.Data;
using VideoOS.Platform.Live;
using VideoOS.Platform.Metadata;

namespace VideoOS.Platform
{
    /// <summary>
    /// Stand-in only: what the example host feeds the sources of its devices.
    /// </summary>
    public static class DeviceFeeds
    {
        internal static readonly Dictionary<Guid, List<KeyValuePair<DateTime, string>>> Metadata = new Dictionary<Guid, List<KeyValuePair<DateTime, string>>>();
        internal static readonly Dictionary<Guid, CameraFeed> Cameras = new Dictionary<Guid, CameraFeed>();

        /// <summary>
        /// The metadata device's records, with their times; live, they are handed over in turn,
        /// one every LiveInterval.
        /// </summary>
        public static void SetMetadata(FQID device, IEnumerable<KeyValuePair<DateTime, string>> records)
        {
            lock (Metadata) Metadata[device.ObjectId] = records.OrderBy(r => r.Key).ToList();
        }

        /// <summary>
        /// The camera's frame size and rate, its recorded span and its live status.
        /// </summary>
        public static void SetCamera(FQID camera, int width, int height, int fps, DateTime recordedFrom, DateTime recordedTo, StatusFlags status)
        {
            lock (Cameras) Cameras[camera.ObjectId] = new CameraFeed { Width = width, Height = height, Fps = fps, From = recordedFrom, To = recordedTo, Status = status };
        }

        public static TimeSpan LiveInterval { get; set; } = TimeSpan.FromMilliseconds(200);

        internal static List<KeyValuePair<DateTime, string>> MetadataOf(Item item)
        {
            List<KeyValuePair<DateTime, string>> records;
            lock (Metadata) return Metadata.TryGetValue(item.FQID.ObjectId, out records) ? records : new List<KeyValuePair<DateTime, string>>();
        }

        internal static CameraFeed CameraOf(Item item)
        {
            CameraFeed feed;
            lock (Cameras) return Cameras.TryGetValue(item.FQID.ObjectId, out feed) ? feed : new CameraFeed();
        }
    }

    internal class CameraFeed
    {
        public int Width = 320, Height = 240, Fps = 5;
        public DateTime From, To;
        public StatusFlags Status = StatusFlags.LiveFeed;

        public int Count { get { return To <= From ? 0 : (int)((To - From).TotalSeconds * Fps) + 1; } }
        public DateTime TimeOf(int index) { return From.AddTicks(TimeSpan.TicksPerSecond * index / Fps); }
        public int IndexAtOrBefore(DateTime time) { return (int)Math.Floor((time - From).TotalSeconds * Fps); }
    }

    /// <summary>
    /// Steps through a list by a cursor, as the recorded sources do.
    /// </summary>
    internal class Cursor
    {
        public int Position = -1;
        public readonly Func<int> Count;

        public Cursor(Func<int> count) { Count = count; }

        public int? MoveTo(int index)
        {
            if (index < 0 || index >= Count()) return null;
            Position = index;
            return index;
        }
    }
}

namespace VideoOS.Platform.Metadata
{
    public class MetadataContent
    {
        private readonly string _xml;

        public MetadataContent(string xml) { _xml = xml; }

        public string GetMetadataString() { return _xml; }
    }
}

namespace VideoOS.Platform.Data
{
    public enum BitmapFormat { YUV420, BGR24, BGRA32 }

    public class MetadataPlaybackData
    {
        public DateTime DateTime { get; set; }
        public DateTime? PreviousDateTime { get; set; }
        public DateTime? NextDateTime { get; set; }
        public MetadataContent Content { get; set; }
    }

    /// <summary>
    /// The recorded metadata records; Get gives the record at or after a time, GetAtOrBefore the
    /// one at or before it, and GetNext and GetPrevious step from the last one given.
    /// </summary>
    public class MetadataPlaybackSource
    {
        private readonly Item _item;
        private List<KeyValuePair<DateTime, string>> _records = new List<KeyValuePair<DateTime, string>>();
        private readonly Cursor _cursor;

        public MetadataPlaybackSource(Item item)
        {
            _item = item;
            _cursor = new Cursor(() => _records.Count);
        }

        public void Init() { _records = DeviceFeeds.MetadataOf(_item); }
        public void Close() { _records = new List<KeyValuePair<DateTime, string>>(); }

        public MetadataPlaybackData Get(DateTime time) { return At(_records.FindIndex(r => r.Key >= time)); }
        public MetadataPlaybackData GetAtOrBefore(DateTime time) { return At(_records.FindLastIndex(r => r.Key <= time)); }
        public MetadataPlaybackData GetBegin() { return At(0); }
        public MetadataPlaybackData GetEnd() { return At(_records.Count - 1); }
        public MetadataPlaybackData GetNext() { return At(_cursor.Position + 1); }
        public MetadataPlaybackData GetPrevious() { return At(_cursor.Position - 1); }
        public MetadataPlaybackData GetNextSequence() { return GetEnd(); }
        public MetadataPlaybackData GetPreviousSequence() { return GetBegin(); }

        public void GoTo(DateTime time, string direction)
        {
            _cursor.MoveTo(direction == "Reverse" ? _records.FindLastIndex(r => r.Key <= time) : _records.FindIndex(r => r.Key >= time));
        }

        private MetadataPlaybackData At(int index)
        {
            var records = _records;
            if (_cursor.MoveTo(index) == null) return null;
            return new MetadataPlaybackData
            {
                DateTime = records[index].Key,
                Content = new MetadataContent(records[index].Value),
                PreviousDateTime = index > 0 ? records[index - 1].Key : (DateTime?)null,
                NextDateTime = index + 1 < records.Count ? records[index + 1].Key : (DateTime?)null,
            };
        }
    }

    /// <summary>
    /// A plain grey YUV420 frame in unmanaged memory: the Y plane, then the U and V planes of half
    /// the width and height.
    /// </summary>
    public class BitmapData : IDisposable
    {
        private IntPtr _buffer;
        private readonly int _width, _height;

        public BitmapData(int width, int height)
        {
            _width = width;
            _height = height;
            int size = width * height * 3 / 2;
            _buffer = Marshal.AllocHGlobal(size);
            Marshal.Copy(Enumerable.Repeat((byte)128, size).ToArray(), 0, _buffer, size);
        }

        public DateTime DateTime { get; set; }
        public DateTime PreviousDateTime { get; set; }
        public DateTime NextDateTime { get; set; }
        public bool IsPreviousAvailable { get; set; }
        public BitmapFormat Format { get { return BitmapFormat.YUV420; } }

        public int GetPlaneWidth(int plane) { return plane == 0 ? _width : _width / 2; }
        public int GetPlaneHeight(int plane) { return plane == 0 ? _height : _height / 2; }
        public int GetPlaneStride(int plane) { return GetPlaneWidth(plane); }

        public IntPtr GetPlanePointer(int plane)
        {
            int ySize = _width * _height;
            return _buffer + (plane == 0 ? 0 : plane == 1 ? ySize : ySize + ySize / 4);
        }

        public void Dispose()
        {
            if (_buffer != IntPtr.Zero) Marshal.FreeHGlobal(_buffer);
            _buffer = IntPtr.Zero;
        }
    }

    /// <summary>
    /// The camera's recorded frames: one every 1/fps between the recorded span's ends.
    /// </summary>
    public class BitmapVideoSource
    {
        private readonly Item _item;
        private CameraFeed _feed = new CameraFeed();
        private readonly Cursor _cursor;

        public BitmapVideoSource(Item item)
        {
            _item = item;
            _cursor = new Cursor(() => _feed.Count);
        }

        /// <summary>
        /// The width, height and format given are ignored. Frames keep the size set through
        /// DeviceFeeds.SetCamera, or 320 by 240 by default, and are always YUV420, whereas the SDK
        /// delivers frames in the format asked for.
        /// </summary>
        public void Init(int width, int height, BitmapFormat format) { _feed = DeviceFeeds.CameraOf(_item); }
        public void Close() { }

        public BitmapData GetBegin() { return At(0); }
        public BitmapData GetEnd() { return At(_feed.Count - 1); }
        public object GetNearest(DateTime time) { return At(Math.Max(0, Math.Min(_feed.Count - 1, (int)Math.Round((time - _feed.From).TotalSeconds * _feed.Fps)))); }
        public object GetAtOrBefore(DateTime time) { return At(Math.Min(_feed.Count - 1, _feed.IndexAtOrBefore(time))); }
        public object GetNext() { return At(_cursor.Position + 1); }
        public BitmapData GetPrevious() { return At(_cursor.Position - 1); }
        public BitmapData GetNextSequence() { return GetEnd(); }
        public BitmapData GetPreviousSequence() { return GetBegin(); }

        public void GoTo(DateTime time, string direction)
        {
            int index = _feed.IndexAtOrBefore(time);
            _cursor.MoveTo(direction == "Reverse" ? Math.Min(index, _feed.Count - 1) : (_feed.TimeOf(Math.Max(index, 0)) < time ? index + 1 : index));
        }

        private BitmapData At(int index)
        {
            if (_cursor.MoveTo(index) == null) return null;
            return new BitmapData(_feed.Width, _feed.Height)
            {
                DateTime = _feed.TimeOf(index),
                PreviousDateTime = _feed.TimeOf(Math.Max(index - 1, 0)),
                NextDateTime = _feed.TimeOf(Math.Min(index + 1, _feed.Count - 1)),
                IsPreviousAvailable = index > 0,
            };
        }
    }
}

namespace VideoOS.Platform.Live
{
    [Flags]
    public enum StatusFlags
    {
        None = 0,
        Motion = 1,
        Notification = 2,
        CameraConnectionLost = 4,
        Recording = 8,
        LiveFeed = 16,
        ClientLiveStopped = 32,
        DatabaseFail = 64,
        DiskFull = 128,
    }

    public class LiveStatusEventArgs : EventArgs
    {
        public StatusFlags CurrentStatusFlags { get; set; }
    }

    public class LiveSourceBitmapContent : BitmapData
    {
        public LiveSourceBitmapContent(int width, int height) : base(width, height) { }
    }

    public class LiveContentEventArgs : EventArgs
    {
        public LiveSourceBitmapContent LiveContent { get; set; }
    }

    /// <summary>
    /// While LiveModeStart is true, a frame every 1/fps (its content is the receiver's to dispose),
    /// and the camera's status when it starts.
    /// </summary>
    public class BitmapLiveSource
    {
        private readonly Item _item;
        private Timer _timer;
        private CameraFeed _feed = new CameraFeed();

        /// <summary>
        /// The format is dropped, and Width, Height and SingleFrameQueue are never read: each frame
        /// has the feed's size and is YUV420. The SDK's live source gives frames in the format
        /// asked for, at the Width and Height set.
        /// </summary>
        public BitmapLiveSource(Item item, BitmapFormat format) { _item = item; }

        public int Width { get; set; }
        public int Height { get; set; }
        public int FPS { get; set; }
        public bool SingleFrameQueue { get; set; }
        public event EventHandler LiveContentEvent;
        public event EventHandler LiveStatusEvent;

        public void Init() { _feed = DeviceFeeds.CameraOf(_item); }

        public bool LiveModeStart
        {
            get { return _timer != null; }
            set
            {
                _timer?.Dispose();
                _timer = null;
                if (!value) return;
                // The status is raised only here, once, when live mode starts. The SDK's live
                // source raises LiveStatusEvent again whenever the camera's status changes.
                LiveStatusEvent?.Invoke(this, new LiveStatusEventArgs { CurrentStatusFlags = _feed.Status });
                int period = 1000 / Math.Max(1, FPS > 0 ? FPS : _feed.Fps);
                _timer = new Timer(_ => LiveContentEvent?.Invoke(this, new LiveContentEventArgs
                {
                    LiveContent = new LiveSourceBitmapContent(_feed.Width, _feed.Height) { DateTime = DateTime.UtcNow }
                }), null, 0, period);
            }
        }

        public void Close() { LiveModeStart = false; }
    }

    public class MetadataLiveContentEventArgs : EventArgs
    {
        public MetadataContent Content { get; set; }
    }

    /// <summary>
    /// While LiveModeStart is true, hands over the metadata device's records in turn, one every
    /// DeviceFeeds.LiveInterval, starting again after the last.
    /// </summary>
    public class MetadataLiveSource
    {
        private readonly Item _item;
        private Timer _timer;
        private List<KeyValuePair<DateTime, string>> _records = new List<KeyValuePair<DateTime, string>>();
        private int _next;

        public MetadataLiveSource(Item item) { _item = item; }

        public event EventHandler<MetadataLiveContentEventArgs> LiveContentEvent;

        public void Init() { _records = DeviceFeeds.MetadataOf(_item); }

        public bool LiveModeStart
        {
            get { return _timer != null; }
            set
            {
                _timer?.Dispose();
                _timer = null;
                if (!value || _records.Count == 0) return;
                _timer = new Timer(_ =>
                {
                    var record = _records[_next++ % _records.Count];
                    LiveContentEvent?.Invoke(this, new MetadataLiveContentEventArgs { Content = new MetadataContent(record.Value) });
                }, null, TimeSpan.Zero, DeviceFeeds.LiveInterval);
            }
        }

        public void Close() { LiveModeStart = false; }
    }
}
