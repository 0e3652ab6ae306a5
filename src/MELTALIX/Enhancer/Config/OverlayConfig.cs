namespace MELTALIX.Enhancer.Config
{
    /// <summary>
    /// Overlay settings shared in the client: which search filter is selected, and whether the
    /// client's built-in metadata overlay is shown.
    /// </summary>
    public static class OverlayConfig
    {
        public static bool SmartSearchFilterSelected { get; set; }
        public static bool DeepSearchFilterSelected { get; set; }
        public static bool ShowBuildInMetadataOverlay { get; set; }
    }
}
