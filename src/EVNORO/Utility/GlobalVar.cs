/*
 * Holds fixed string names for tags, content types, event types and rule types; being const, each
 * value is copied into calling code at compile time, so changing one needs its callers rebuilt.
 */
namespace EVNORO.Utility
{
  public static class GlobalVar
  {
    public const string UTC_TIME_TAG = "UtcTime";
    public const string JSON_TYPE_TAG = "Tag";
    public const string JSON_TYPE_VER = "Ver";
    /// <summary>
    /// The four TYPE_ values are spelled exactly like the ContentType members MetaData, Event,
    /// Project and Rule.
    /// </summary>
    public const string TYPE_METADATA = "MetaData";
    public const string TYPE_EVENT = "Event";
    public const string TYPE_PROJECT = "Project";
    public const string TYPE_RULE = "Rule";
    public const string DATA_TAG = "Data";
    public const string RULE_TYPE_TAG = "RuleType";
    public const string EVENT_TYPE_TAG = "EventType";
    public const string NAME_TAG = "Name";
    public const string RULE_NAME_TAG = "RuleName";
    public const string IS_SCHEDULED_TAG = "IsScheduled";
    /// <summary>
    /// These two values match the EventType member names.
    /// </summary>
    public const string CELL_MOTION_INFO_TAG = "CellMotionInfo";
    public const string BEHAVIOR_ALARM_INFO_TAG = "BehaviorAlarmInfo";
    /// <summary>
    /// Each detection tag from here through MOTION_DETECTION_TAG is spelled like a RuleType member.
    /// </summary>
    public const string CROWD_DETECTION_TAG = "CrowdDetection";
    public const string LOITERING_DETECTION_TAG = "LoiteringDetection";
    public const string INTRUSION_DETECTION_TAG = "IntrusionDetection";
    public const string LINE_CROSSING_DETECTION_TAG = "LineCrossingDetection";
    public const string MISSING_OBJECT_DETECTION_TAG = "MissingObjectDetection";
    public const string UNATTENDED_OBJECT_DETECTION_TAG = "UnattendedObjectDetection";
    public const string FACE_DETECTION_TAG = "FaceDetection";
    public const string SMART_TRACKING_DETECTION_TAG = "SmartTrackingDetection";
    public const string RUNNING_DETECTION_TAG = "RunningDetection";
    public const string EXCLUSIVE_AREA_TAG = "ExclusiveArea";
    public const string MOTION_DETECTION_TAG = "MotionDetection";
    /// <summary>
    /// The value is "Roi" rather than the constant's name, and the scheduled variant only adds a
    /// "Scheduled" prefix.
    /// </summary>
    public const string RULE_OF_MAIN_MODE_TAG = "Roi";
    public const string RULE_OF_SCHEDULE_MODE_TAG = "ScheduledRoi";
  }
}
