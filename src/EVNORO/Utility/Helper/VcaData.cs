namespace EVNORO.Utility.Helper
{
    /// <summary>
    /// Base of every parsed record; its kind comes from the record's Tag.
    /// </summary>
    public class VcaData
    {
        public string tag;
        public string dateTime;

        public ContentType Type { get; private set; }

        public VcaData(string tag, string dateTime)
        {
            this.tag = tag;
            this.dateTime = dateTime;
            ContentType type;
            Type = System.Enum.TryParse(tag, out type) ? type : ContentType.Invalid;
        }
    }
}
