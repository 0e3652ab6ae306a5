/*
 * Opens a live metadata source for one device item and passes each record's XML to
 * PluginFrameMetadataEvent together with that item. Open creates, subscribes and initialises the
 * source. Start and Stop switch its live mode. Close unsubscribes, closes the source and drops it,
 * so later Start, Stop or Close calls do nothing.
 */
using System;
using System.Linq;
using VideoOS.Platform;
using VideoOS.Platform.Live;

namespace MELTALIX.MIP.Utils.Metadata
{
    /// <summary>
    /// Reads a metadata device's live records and hands each one on as its XML.
    /// </summary>
    public class MetadataLiveReader
    {
        private Item _item;
        private MetadataLiveSource _source;

        public event Action<Item, string> PluginFrameMetadataEvent;

        public void Open(Item item)
        {
            _item = item;
            _source = new MetadataLiveSource(item);
            _source.LiveContentEvent += OnLiveContent;
            _source.Init();
        }

        public void Start()
        {
            // Before Open, or after Close, this does nothing.
            if (_source != null) _source.LiveModeStart = true;
        }

        public void Stop()
        {
            if (_source != null) _source.LiveModeStart = false;
        }

        public void Close()
        {
            if (_source != null)
            {
                _source.LiveContentEvent -= OnLiveContent;
                _source.Close();
                // Clearing the source makes a second Close harmless.
                _source = null;
            }
        }

        private void OnLiveContent(object sender, MetadataLiveContentEventArgs e)
        {
            // Content that carries no metadata string is dropped without raising the event.
            string xml = e.Content?.GetMetadataString();
            if (xml != null)
            {
                PluginFrameMetadataEvent?.Invoke(_item, xml);
            }
        }
    }

    public static class MetadataItemFinder
    {
        /// <summary>
        /// The camera's first related metadata device, or null.
        /// </summary>
        public static Item FindFirstRelatedMetadata(Item camera)
        {
            // A null camera gives null. Program.RegisterCamera links its metadata device this way
            // through AddRelated.
            return camera?.GetRelated().FirstOrDefault(item => item.FQID.Kind == Kind.Metadata);
        }
    }
}
