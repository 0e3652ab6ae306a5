using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace OverlayRuleAndMetadata.Properties
{
    /// <summary>
    /// A strongly-typed resource class for looking up images.
    /// </summary>
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [DebuggerNonUserCode]
    internal class Resources
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal Resources()
        {
        }

        /// <summary>
        /// Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("OverlayRuleAndMetadata.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Overrides the current thread's CurrentUICulture property for all resource lookups.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static Bitmap btn_custom_properties
        {
            get { return (Bitmap)ResourceManager.GetObject("btn_custom_properties", resourceCulture); }
        }

        internal static Bitmap Server
        {
            get { return (Bitmap)ResourceManager.GetObject("Server", resourceCulture); }
        }

        internal static Bitmap VCA
        {
            get { return (Bitmap)ResourceManager.GetObject("VCA", resourceCulture); }
        }

        internal static Bitmap WorkSpaceIcon
        {
            get { return (Bitmap)ResourceManager.GetObject("WorkSpaceIcon", resourceCulture); }
        }
    }
}
