/*
 * Attaches a metadata overlay store to each supported Smart Client image viewer. When a viewer
 * appears, CheckSupported filters it, the first related metadata item is opened for playback, and
 * a started MetadataStore is registered for the viewer. In playback, each recorded image triggers
 * a frame lookup near the image time, and the found content is handed to the store. A closed
 * viewer's source is closed and its store stopped and removed. Search criteria arrive by message,
 * are kept per camera, and are copied into a store only when it is created. _metadataStores is
 * shared by the event handlers, Close and the polling thread, and every access locks on it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VideoOS.Platform;
using VideoOS.Platform.Background;
using VideoOS.Platform.Client;
using System.Linq;
using MELTALIX.Enhancer.Shapes;
using MELTALIX.MIP.Utils.Metadata;
using VideoOS.Platform.Data;
using VideoOS.Platform.ConfigurationItems;
using MELTALIX.Enhancer.Config;
using MELTALIX.Enhancer.SmartSearch;
using VideoOS.Platform.Messaging;

namespace OverlayRuleAndMetadata.Background
{
    /// <summary>
    /// OverlayRuleAndMetadata background plugin implementation
    /// </summary>
    public class OverlayRuleAndMetadataBackgroundPlugin : BackgroundPlugin
	{
		private bool _stop;
		private Thread _thread;
		/// <summary>
		/// One store per viewer, locked on itself.
		/// </summary>
		private readonly Dictionary<ImageViewerAddOn, MetadataStore> _metadataStores = new Dictionary<ImageViewerAddOn, MetadataStore> ();
		private readonly List<object> _messageReceivers = new List<object>();
		/// <summary>
		/// Replaced as a whole by each criteria response. Until one arrives, lookups return null.
		/// </summary>
		private Dictionary<FQID, object> _criteriaDictionary;

		/// <summary>
		/// Constructor
		/// </summary>
		public OverlayRuleAndMetadataBackgroundPlugin ()
		{
		}

		/// <summary>
		/// Unique ID for this background plugin
		/// </summary>
		public override Guid Id => OverlayRuleAndMetadataDefinition.OverlayRuleAndMetadataBackgroundPlugin;

		/// <summary>
		/// Name of background plugin instance.
		/// </summary>
		public override string Name => "OverlayRuleAndMetadata BackgroundPlugin";

		/// <summary>
		/// Return the target environment that this plugin should be loaded in.
		/// </summary>
		public override List<EnvironmentType> TargetEnvironments
		{
			get
			{
				return new List<EnvironmentType> (new [] { EnvironmentType.SmartClient });
			}
		}

		/// <summary>
		/// Subscribes to new image viewers and search criteria responses and starts the background thread.
		/// </summary>
		public override void Init()
		{
            // The criteria receiver is kept so Close can unregister it.
            ClientControl.Instance.NewImageViewerControlEvent += OnNewImageViewerControlEvent;
            _messageReceivers.Add(
                EnvironmentManager.Instance.RegisterReceiver(
                    OnCriteriaResponse,
                    new MessageIdFilter("EVNORO.SmartSearch2.CriteriaResponse")
                )
            );
            _stop = false;
            _thread = new Thread(Run)
			{
				Name = "OverlayRuleAndMetadata Background Thread"
			};
			_thread.Start();
        }

        /// <summary>
        /// Stops the background thread and unsubscribes from the events and messages.
        /// </summary>
        public override void Close()
		{
			// The polling loop sees this on its next pass, after at most one 2-second sleep.
			_stop = true;
            ClientControl.Instance.NewImageViewerControlEvent -= OnNewImageViewerControlEvent;
            // The viewers still open are let go as if they closed.
            lock (_metadataStores)
            {
                // The key list is copied because the close handler removes entries. The handler
                // takes the same lock again, which the monitor allows on the same thread.
                _metadataStores.Keys.ToList().ForEach(addon => OnImageViewerAddOnCloseEvent(addon, EventArgs.Empty));
            }
            foreach (var receiver in _messageReceivers)
            {
                EnvironmentManager.Instance.UnRegisterReceiver(receiver);
            }
            _messageReceivers.Clear();
        }

		/// <summary>
		/// Wakes every two seconds and walks the stores under the lock until _stop is set or Init
		/// replaces _thread. On exit, _thread is cleared only if it still refers to this thread.
		/// </summary>
		private void Run ()
		{
			EnvironmentManager.Instance.Log (false, "OverlayRuleAndMetadata background thread", "Now starting...", null);

			// Thread poll loop; a thread that a later Init replaced stops too
			while (!_stop && _thread == Thread.CurrentThread) 
			{
                lock (_metadataStores)
                {
                    foreach (var metadataStore in _metadataStores)
                    {
                        var addOn = metadataStore.Key; 
                        var store = metadataStore.Value;
                    }
                } 
                Thread.Sleep(2000);
			}
			EnvironmentManager.Instance.Log (false, "OverlayRuleAndMetadata background thread", "Now stopping...", null);
			Interlocked.CompareExchange(ref _thread, null, Thread.CurrentThread);
        }

        /// <summary>
        /// Any failure while creating or initializing the source yields null. A store with a null
        /// source never receives recorded-image lookups.
        /// </summary>
        private MetadataPlaybackSource OpenMetadataPlayback(Item metadata)
        {
            MetadataPlaybackSource playbackSource = null;
            try
            {
                playbackSource = new MetadataPlaybackSource(metadata);
                playbackSource.Init();
            }
            catch (Exception)
            {
                playbackSource = null;
            }
            return playbackSource;
        }

        /// <summary>
        /// Criteria are keyed by camera FQID and taken from the last response received.
        /// </summary>
        private object FindRelatedSearchCriteria(FQID cameraFQID)
        {
            object criteria;
            if (_criteriaDictionary != null && _criteriaDictionary.TryGetValue(cameraFQID, out criteria))
            {
                return criteria;
            }
            return null;
        }

        private void OnNewImageViewerControlEvent(ImageViewerAddOn addon)
        {
            if (!CheckSupported(addon))
            {
                return;
            }

            // Handlers are attached before the metadata check, so a supported viewer without
            // metadata is still detached cleanly on close.
            addon.CloseEvent += OnImageViewerAddOnCloseEvent;
            addon.RecordedImageReceivedEvent += OnImageViewerAddOnRecordedImageReceivedEvent;

            var metadata = MetadataItemFinder.FindFirstRelatedMetadata(Configuration.Instance.GetItem(addon.CameraFQID));
            if (metadata != null)
            {
                // The viewer's own metadata overlay is switched off, so only this plugin's boxes
                // show.
                addon.ShowMetadataOverlay = false;
                var playbacksource = OpenMetadataPlayback(metadata);
                // The criteria are copied once here. Later criteria responses do not reach a store
                // that already exists.
                var searchCriteria = FindRelatedSearchCriteria(addon.CameraFQID);
                var store = new MetadataStore
                {
                    AddOn = addon,
                    PlaybackSource = playbacksource,
                    SearchCriteria = searchCriteria,
                };
                store.Start();
                lock (_metadataStores)
                {
                    // A second event for the same viewer keeps the first store; the new one, already
                    // started, is stopped and its playback source closed.
                    if (_metadataStores.ContainsKey(addon) == false)
                    {
                        _metadataStores.Add(addon, store);
                    }
                    else
                    {
                        playbacksource?.Close();
                        store.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Detaches both handlers, closes the playback source, stops the store and removes the
        /// entry. A viewer with no entry is only detached.
        /// </summary>
        private void OnImageViewerAddOnCloseEvent(object sender, EventArgs e)
        {
            var addon = sender as ImageViewerAddOn;
            if (addon != null)
            {
                addon.CloseEvent -= OnImageViewerAddOnCloseEvent;
                addon.RecordedImageReceivedEvent -= OnImageViewerAddOnRecordedImageReceivedEvent;
                lock (_metadataStores)
                {
                    MetadataStore store;
                    if (_metadataStores.TryGetValue(addon, out store))
                    {
                        if (store != null)
                        {
                            if (store.PlaybackSource != null)
                            {
                                store.PlaybackSource.Close();
                            }
                            store.Stop();
                        }
                        _metadataStores.Remove(addon);
                    }
                }
            }
        }

        private void OnImageViewerAddOnRecordedImageReceivedEvent(object sender, RecordedImageReceivedEventArgs e)
        {
            var addon = sender as ImageViewerAddOn;
            if (addon != null)
            {
                lock (_metadataStores)
                {
                    MetadataStore store;
                    if (_metadataStores.TryGetValue(addon, out store) && store != null)
                    {
                        if (store.PlaybackSource != null)
                        {
                            // Convert time to UTC if local
                            var time = (e.DateTime.Kind == DateTimeKind.Local) ? e.DateTime.ToUniversalTime() : e.DateTime;

                            // A new lookup runs only when the image time leaves the open interval
                            // between the previous and next times of the last fetched frame. For
                            // example, with a frame at .200, previous .160 and next .240, an image
                            // at .220 is skipped, while .240 triggers a lookup. A frame without
                            // neighbours gets a ±1 ms interval. A lookup that finds nothing keeps
                            // the old interval, so the next image tries again.
                            if (store.PlaybackMetadataTimeInfo == null || !(time < store.PlaybackMetadataTimeInfo.NextTime && time > store.PlaybackMetadataTimeInfo.PreviousTime))
                            {
                                var data = MetadataPlaybackSourceUtils.GetFrameBaseMetadata(store.PlaybackSource, time);
                                if (data != null && data.Content != null)
                                {
                                    store.SetMetadata(data.Content);
                                    store.PlaybackMetadataTimeInfo = new PlaybackTimeInformationData
                                    {
                                        PreviousTime = data.PreviousDateTime ?? data.DateTime.AddMilliseconds(-1),
                                        CurrentTime = data.DateTime,
                                        NextTime = data.NextDateTime ?? data.DateTime.AddMilliseconds(1),
                                    };
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only a dictionary keyed by FQID is accepted, and it replaces the stored one. Any other
        /// payload is ignored. No reply is returned.
        /// </summary>
        private object OnCriteriaResponse(Message message, FQID dest, FQID sender)
        {
            var request = message.Data as Dictionary<FQID, object>;
            if (request != null)
            {
                _criteriaDictionary = request;
            }
            return null;
        }

        /// <summary>
        /// Requires the smart- or deep-search filter, a camera whose hardware model contains
        /// "MELTALIX", and a supported viewer type.
        /// </summary>
        private bool CheckSupported(ImageViewerAddOn addOn)
        {
            if (OverlayConfig.SmartSearchFilterSelected == false)
            {
                if (OverlayConfig.DeepSearchFilterSelected == false)
                {
                    return false;
                }
            }
            if (addOn.CameraFQID == null || addOn.CameraFQID.ObjectId == Guid.Empty)
            {
                return false;
            }
            // The camera's parent hardware is read from the current site's server. The model test
            // is a case-sensitive substring match.
            var camera = new Camera(addOn.CameraFQID);
            var hardware = new Hardware(EnvironmentManager.Instance.CurrentSite.ServerId, camera.ParentItemPath);
            if (hardware.Model.Contains("MELTALIX") == false)
            {
                return false;
            }
            // shows the Milestone views
            if (addOn.ImageViewerType == ImageViewerType.FixedViewSingleCamera ||
                addOn.ImageViewerType == ImageViewerType.OnDemandViewSingleCamera)
            {
                return true;
            }
            // show single camera only
            if (addOn.ImageViewerType == ImageViewerType.SingleCamera)
            {
                if (OverlayConfig.ShowBuildInMetadataOverlay)
                {
                    return false;
                }
                // the independent playback and "Dynamic View Layout (1 x 1)" view
                return (!addOn.InLiveMode && 
                    addOn.WindowInformation.Mode == Mode.ClientLive && 
                    addOn.WindowInformation.ViewAndLayoutItem.Name.Equals("Dynamic View Layout (1 x 1)"));
            }
            return false;
        }
    }
}
