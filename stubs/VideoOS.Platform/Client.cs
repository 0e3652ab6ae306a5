// Stand-in of the client SDK's view item, toolbar, export and camera viewer plumbing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VideoOS.Platform.Client
{
    public abstract class ViewItemPlugin
    {
        public abstract void Init();
        public abstract void Close();
        public abstract Guid Id { get; }
        public abstract Image Icon { get; }
        public abstract string Name { get; }
        public virtual bool IsPrintEnabled { get { return false; } }
        public abstract ViewItemManager GenerateViewItemManager();
    }

    /// <summary>
    /// Keeps one view item's properties; SaveProperties raises PropertyChangedEvent.
    /// </summary>
    public class ViewItemManager
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        public ViewItemManager(string name) { Name = name; }

        public string Name { get; }

        /// <summary>
        /// Set by the client: ObjectIdString is the view item's index in its view.
        /// </summary>
        public FQID FQID { get; set; }

        /// <summary>
        /// Stand-in only: the properties as saved, for the example host's file.
        /// </summary>
        public Dictionary<string, string> Properties { get { lock (_properties) return new Dictionary<string, string>(_properties); } }

        public event EventHandler PropertyChangedEvent;

        public virtual void PropertiesLoaded() { }
        public virtual ViewItemUserControl GenerateViewItemUserControl() { return null; }
        public virtual PropertiesWpfUserControl GeneratePropertiesWpfUserControl() { return null; }

        public string GetProperty(string key)
        {
            string value;
            lock (_properties) return _properties.TryGetValue(key, out value) ? value : null;
        }

        public void SetProperty(string key, string value)
        {
            lock (_properties) _properties[key] = value;
        }

        public void SaveProperties()
        {
            PropertyChangedEvent?.Invoke(this, EventArgs.Empty);
        }
    }

    public class WindowInformation
    {
        /// <summary>
        /// The view; its children are its view items, by index.
        /// </summary>
        public Item ViewAndLayoutItem { get; set; }
        public Item Window { get; set; }
        public Mode Mode { get; set; }
    }

    public class ViewItemUserControl : UserControl
    {
        private bool _selected;

        public WindowInformation WindowInformation { get; set; }
        public virtual bool Selectable { get { return false; } }
        public virtual bool Maximizable { get { return false; } }
        public virtual bool Selected { get { return _selected; } set { _selected = value; } }

        public event EventHandler ClickEvent;
        public event EventHandler DoubleClickEvent;

        public virtual void Init() { }
        public virtual void Close() { }

        protected void FireClickEvent() { ClickEvent?.Invoke(this, EventArgs.Empty); }
        protected void FireDoubleClickEvent() { DoubleClickEvent?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>
    /// Not a WPF class: Mono cannot load a class whose virtual members use WPF types, so this
    /// base only lets the XAML panel compile; the panel fails when it is created here.
    /// </summary>
    [System.Windows.Markup.ContentProperty("Content")]
    public class PropertiesWpfUserControl
    {
        public object Content { get; set; }
        public virtual void Init() { }
        public virtual void Close() { }
    }

    public class ViewItemToolbarPlaceDefinition
    {
        /// <summary>
        /// The view item plug-ins whose view items get the toolbar button.
        /// </summary>
        public List<Guid> ViewItemIds { get; set; } = new List<Guid>();
    }

    public abstract class ViewItemToolbarPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public virtual ViewItemToolbarPlaceDefinition ViewItemToolbarPlaceDefinition { get; } = new ViewItemToolbarPlaceDefinition();
        public abstract void Init();
        public abstract void Close();
        public abstract ViewItemToolbarPluginInstance GenerateViewItemToolbarPluginInstance();
    }

    public abstract class ViewItemToolbarPluginInstance
    {
        public string Title { get; set; }
        public string Tooltip { get; set; }
        public Image Icon { get; set; }
        public abstract void Init(Item viewItemInstance, Item window);
        public abstract void Activate();
        public abstract void Close();
    }

    public class ExportParameters
    {
        public string DestinationPath { get; set; }
    }

    public abstract class ExportManager
    {
        protected ExportManager(ExportParameters exportParameters) { ExportParameters = exportParameters; }

        public ExportParameters ExportParameters { get; }
        public virtual bool IncludePluginFilesInExport { get { return true; } }
        public abstract void ExportStarting();
        public abstract void ExportComplete();
        public abstract void ExportCancelled();
        public abstract void ExportFailed();
        public abstract string LastErrorMessage { get; }
        public abstract int Progress { get; }
    }

    public enum ImageViewerType { FixedViewSingleCamera, OnDemandViewSingleCamera, SingleCamera, Other }

    public class ShapesOverlayRenderParameters
    {
        public int ZOrder { get; set; }
    }

    public class RecordedImageReceivedEventArgs : EventArgs
    {
        public DateTime DateTime { get; set; }
    }

    public delegate void RecordedImageReceivedHandler(object sender, RecordedImageReceivedEventArgs e);

    /// <summary>
    /// An ordinary camera viewer of the client. The shapes overlays are kept by id; shapes are
    /// held as objects so that Mono can load this class without WPF.
    /// </summary>
    public class ImageViewerAddOn
    {
        private readonly Dictionary<Guid, object> _overlays = new Dictionary<Guid, object>();

        public FQID CameraFQID { get; set; }
        public bool ShowMetadataOverlay { get; set; } = true;
        public ImageViewerType ImageViewerType { get; set; }
        public bool InLiveMode { get; set; }
        public WindowInformation WindowInformation { get; set; }
        public Size PaintSize { get; set; }
        public DateTime PlaybackImageDateTime { get; set; }

        public event EventHandler CloseEvent;
        public event RecordedImageReceivedHandler RecordedImageReceivedEvent;

        /// <summary>
        /// Stand-in only: the client's viewer showed a recorded image, or closed.
        /// </summary>
        public void FireRecordedImageReceivedEvent(DateTime dateTime)
        {
            PlaybackImageDateTime = dateTime;
            RecordedImageReceivedEvent?.Invoke(this, new RecordedImageReceivedEventArgs { DateTime = dateTime });
        }

        public void FireCloseEvent() { CloseEvent?.Invoke(this, EventArgs.Empty); }

        public Guid ShapesOverlayAdd(List<System.Windows.Shapes.Shape> shapes, ShapesOverlayRenderParameters parameters)
        {
            var id = Guid.NewGuid();
            lock (_overlays) _overlays[id] = shapes;
            return id;
        }

        public void ShapesOverlayUpdate(Guid id, List<System.Windows.Shapes.Shape> shapes, ShapesOverlayRenderParameters parameters)
        {
            lock (_overlays) _overlays[id] = shapes;
        }

        public void ShapesOverlayRemove(Guid id)
        {
            lock (_overlays) _overlays.Remove(id);
        }
    }
}

namespace VideoOS.Platform.UI
{
    /// <summary>
    /// Lists the registered items of KindFilter; a double click, or a selection with AutoAccept,
    /// accepts.
    /// </summary>
    public class ItemPickerForm : Form
    {
        private readonly ListBox _list = new ListBox { Dock = DockStyle.Fill, DisplayMember = "Name" };

        public ItemPickerForm()
        {
            Text = "Select item";
            Controls.Add(_list);
            _list.DoubleClick += (s, e) => Accept();
            _list.SelectedIndexChanged += (s, e) => { if (AutoAccept) Accept(); };
        }

        public Guid KindFilter { get; set; }
        public bool AutoAccept { get; set; }
        public Item SelectedItem { get { return _list.SelectedItem as Item; } }

        public void Init()
        {
            foreach (var item in Configuration.Instance.AllItems())
            {
                if (item.FQID.Kind == KindFilter && item.FQID.FolderType == FolderType.No) _list.Items.Add(item);
            }
        }

        private void Accept()
        {
            if (SelectedItem != null) DialogResult = DialogResult.OK;
        }
    }
}
