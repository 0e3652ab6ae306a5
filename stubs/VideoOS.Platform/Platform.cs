// Stand-in of the client SDK's core: identities (FQID, ServerId, Kind), the configuration items
// that the example host registers, the environment (mode, message bus) and the plug-in bases.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;
using VideoOS.Platform.Background;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;

namespace VideoOS.Platform
{
    public enum EnvironmentType { SmartClient, Service, Administration }

    public enum Mode { ClientLive, ClientPlayback, ClientSetup }

    public enum FolderType { No, SystemDefined, UserDefined }

    public enum HasChildren { No, Yes }

    public static class Kind
    {
        public static readonly Guid Camera = new Guid("5135ba21-f1dc-4321-806a-6ce2017343c0");
        public static readonly Guid Metadata = new Guid("5a8ae3e2-45b7-4cbd-9ee6-4ac8cbb1e6a9");
        public static readonly Guid Server = new Guid("9ab9bf92-3d6e-4b1d-a0fa-c9e4a1ba1f0f");
        public static readonly Guid Hardware = new Guid("e9ae5ef5-9b2f-4b33-8b6b-0c9f8d3b1c42");
        public static readonly Guid View = new Guid("6e2a9a4b-55c9-4bd9-8e2f-2b2dbaf9e6d4");
        public static readonly Guid Window = new Guid("3c7b2d52-9b1f-4c93-a1ea-8b4c2bb1d0a1");
    }

    public class ServerId
    {
        public ServerId(string serverType, string serverHostname, int serverport, Guid id)
        {
            ServerType = serverType;
            ServerHostname = serverHostname;
            Serverport = serverport;
            Id = id;
        }

        public string ServerType { get; }
        public string ServerHostname { get; }
        public int Serverport { get; }
        public Guid Id { get; }

        public override bool Equals(object obj) { return obj is ServerId && ((ServerId)obj).Id == Id; }
        public override int GetHashCode() { return Id.GetHashCode(); }
    }

    /// <summary>
    /// Identity of an item; its XML form is what a view item saves as its camera property.
    /// </summary>
    public class FQID
    {
        public FQID(ServerId serverId, Guid parentId, Guid objectId, FolderType folderType, Guid kind)
        {
            ServerId = serverId;
            ParentId = parentId;
            ObjectId = objectId;
            FolderType = folderType;
            Kind = kind;
        }

        public FQID(ServerId serverId, Guid parentId, string objectIdString, FolderType folderType, Guid kind)
            : this(serverId, parentId, Guid.Empty, folderType, kind)
        {
            ObjectIdString = objectIdString;
        }

        public FQID(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var root = doc.DocumentElement;
            var server = (XmlElement)root["ServerId"];
            ServerId = new ServerId(server.GetAttribute("Type"), server.GetAttribute("Hostname"),
                int.Parse(server.GetAttribute("Port")), new Guid(server.GetAttribute("Id")));
            ParentId = new Guid(root["ParentId"].InnerText);
            ObjectId = new Guid(root["ObjectId"].InnerText);
            ObjectIdString = root["ObjectIdString"].InnerText;
            FolderType = (FolderType)Enum.Parse(typeof(FolderType), root["FolderType"].InnerText);
            Kind = new Guid(root["Kind"].InnerText);
        }

        public ServerId ServerId { get; }
        public Guid ParentId { get; }
        public Guid ObjectId { get; }
        public string ObjectIdString { get; } = "";
        public FolderType FolderType { get; }
        public Guid Kind { get; }

        public XmlNode ToXmlNode()
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement("FQID");
            var server = doc.CreateElement("ServerId");
            server.SetAttribute("Type", ServerId.ServerType);
            server.SetAttribute("Hostname", ServerId.ServerHostname);
            server.SetAttribute("Port", ServerId.Serverport.ToString());
            server.SetAttribute("Id", ServerId.Id.ToString());
            root.AppendChild(server);
            foreach (var field in new[] { Tuple.Create("ParentId", ParentId.ToString()), Tuple.Create("ObjectId", ObjectId.ToString()),
                Tuple.Create("ObjectIdString", ObjectIdString), Tuple.Create("FolderType", FolderType.ToString()), Tuple.Create("Kind", Kind.ToString()) })
            {
                root.AppendChild(doc.CreateElement(field.Item1)).InnerText = field.Item2;
            }
            doc.AppendChild(root);
            return root;
        }

        public bool EqualGuids(FQID other)
        {
            return other != null && other.ObjectId == ObjectId && other.ParentId == ParentId && other.Kind == Kind
                && other.ServerId.Equals(ServerId);
        }

        public override bool Equals(object obj)
        {
            var other = obj as FQID;
            return other != null && EqualGuids(other) && other.ObjectIdString == ObjectIdString;
        }

        public override int GetHashCode() { return ObjectId.GetHashCode() ^ ObjectIdString.GetHashCode(); }
    }

    public class Item
    {
        private readonly List<Item> _children = new List<Item>();
        private readonly List<Item> _related = new List<Item>();

        public Item(FQID fqid, string name)
        {
            FQID = fqid;
            Name = name;
        }

        public FQID FQID { get; }
        public string Name { get; set; }
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
        public HasChildren HasChildren { get { return _children.Count > 0 ? HasChildren.Yes : HasChildren.No; } }

        public List<Item> GetChildren() { return _children.ToList(); }
        public List<Item> GetRelated() { return _related.ToList(); }

        /// <summary>
        /// Stand-in only: how the example host builds its item tree.
        /// </summary>
        public void AddChild(Item child) { _children.Add(child); }
        public void AddRelated(Item related) { _related.Add(related); }
    }

    /// <summary>
    /// Holds the top-level items the example host registered; lookups also search their children
    /// and related items.
    /// </summary>
    public class Configuration
    {
        private readonly List<Item> _items = new List<Item>();

        public static Configuration Instance { get; } = new Configuration();

        /// <summary>
        /// Stand-in only: registers a top-level item.
        /// </summary>
        public void AddItem(Item item) { lock (_items) _items.Add(item); }

        public Item GetItem(FQID fqid)
        {
            return fqid == null ? null : AllItems().FirstOrDefault(i => i.FQID.Equals(fqid));
        }

        public List<Item> GetItemsByKind(Guid kind)
        {
            lock (_items) return _items.Where(i => i.FQID.Kind == kind).ToList();
        }

        internal IEnumerable<Item> AllItems()
        {
            var seen = new HashSet<Item>();
            var pending = new Stack<Item>();
            lock (_items) _items.ForEach(pending.Push);
            while (pending.Count > 0)
            {
                var item = pending.Pop();
                if (!seen.Add(item)) continue;
                yield return item;
                item.GetChildren().ForEach(pending.Push);
                item.GetRelated().ForEach(pending.Push);
            }
        }
    }

    public class EnvironmentManager
    {
        private readonly MessageBus _bus = new MessageBus();

        public static EnvironmentManager Instance { get; } = new EnvironmentManager();

        public EnvironmentType EnvironmentType { get; set; } = EnvironmentType.SmartClient;

        /// <summary>
        /// The client's current mode; the example host sets it before it posts ModeChangedIndication.
        /// </summary>
        public Mode Mode { get; set; } = Mode.ClientLive;

        /// <summary>
        /// The site item, whose children are the recording servers.
        /// </summary>
        public FQID CurrentSite { get; set; }

        public object RegisterReceiver(MessageReceiver receiver, MessageIdFilter filter) { return _bus.Register(receiver, filter); }

        public void UnRegisterReceiver(object token) { _bus.Unregister(token); }

        public void PostMessage(Message message) { _bus.Deliver(message, null, null); }

        public void PostMessage(Message message, FQID destination) { _bus.Deliver(message, destination, null); }

        public List<object> SendMessage(Message message) { return _bus.Deliver(message, null, null); }

        public List<object> SendMessage(Message message, FQID destination, FQID sender) { return _bus.Deliver(message, destination, sender); }

        /// <summary>
        /// The exception argument is dropped and the text only goes to standard error. In the SDK,
        /// Log writes the entry, with its exception, to the client's log.
        /// </summary>
        public void Log(bool error, string source, string text, Exception exception)
        {
            Console.Error.WriteLine((error ? "error " : "") + source + ": " + text);
        }
    }

    public delegate void NewImageViewerControlHandler(ImageViewerAddOn imageViewerAddOn);

    public class ClientControl
    {
        public const string EmbeddedCameraFQIDProperty = "EmbeddedCameraFQID";

        public static ClientControl Instance { get; } = new ClientControl();

        public event NewImageViewerControlHandler NewImageViewerControlEvent;

        /// <summary>
        /// Stand-in only: the client's announcement of a new camera viewer.
        /// </summary>
        public void FireNewImageViewerControlEvent(ImageViewerAddOn addOn)
        {
            NewImageViewerControlEvent?.Invoke(addOn);
        }

        /// <summary>
        /// The stand-in has no themes; the control keeps its own look.
        /// </summary>
        public void RegisterUIControlForAutoTheming(System.Windows.Forms.Control control)
        {
        }

        /// <summary>
        /// The stand-in runs the action in the calling thread.
        /// </summary>
        public void CallOnUiThread(Action action)
        {
            // A caller on a worker thread therefore reaches its controls from that same thread
            // here. The SDK's CallOnUiThread instead hands the action to the client's UI thread.
            action();
        }
    }

    public abstract class PluginDefinition
    {
        public abstract void Init();
        public abstract void Close();
        public abstract Guid Id { get; }
        public virtual Guid SharedNodeId { get { return Guid.Empty; } }
        public abstract string Name { get; }
        public virtual string Manufacturer { get { return ""; } }
        public virtual string VersionString { get { return ""; } }
        public virtual Image Icon { get { return null; } }
        public virtual bool IncludeInExport { get { return false; } }
        public virtual List<ViewItemPlugin> ViewItemPlugins { get { return new List<ViewItemPlugin>(); } }
        public virtual List<ViewItemToolbarPlugin> ViewItemToolbarPlugins { get { return new List<ViewItemToolbarPlugin>(); } }
        public virtual List<BackgroundPlugin> BackgroundPlugins { get { return new List<BackgroundPlugin>(); } }
        public virtual ExportManager GenerateExportManager(ExportParameters exportParameters) { return null; }
    }
}

namespace VideoOS.Platform.Background
{
    public abstract class BackgroundPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public virtual List<EnvironmentType> TargetEnvironments { get { return new List<EnvironmentType> { EnvironmentType.SmartClient }; } }
        public abstract void Init();
        public abstract void Close();
    }
}

namespace VideoOS.Platform.ConfigurationItems
{
    public class Camera
    {
        public Camera(FQID fqid)
        {
            // ParentItemPath is built from the FQID's ParentId alone, with no lookup. The SDK's
            // Camera reads its configuration, parent path included, from the management server.
            ParentItemPath = "Hardware[" + fqid.ParentId + "]";
        }

        public string ParentItemPath { get; }
    }

    /// <summary>
    /// The hardware item registered under the path's id; Model is its "Model" property.
    /// </summary>
    public class Hardware
    {
        public Hardware(ServerId serverId, string path)
        {
            // The id is the text between the first '[' and the closing ']', and only the items
            // registered with this Configuration are searched; here an id that is not found leaves
            // Model empty. The SDK's Hardware loads the item at that path from the management
            // server.
            var id = new Guid(path.Substring(path.IndexOf('[') + 1).TrimEnd(']'));
            var item = Configuration.Instance.AllItems().FirstOrDefault(i => i.FQID.Kind == Kind.Hardware && i.FQID.ObjectId == id);
            string model = null;
            item?.Properties.TryGetValue("Model", out model);
            Model = model ?? "";
        }

        public string Model { get; }
    }
}
