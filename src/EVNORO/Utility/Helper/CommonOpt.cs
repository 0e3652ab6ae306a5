using System.Web.Script.Serialization;

namespace EVNORO.Utility.Helper
{
  /// <summary>
  /// 內容類別 (Metadata/Event/Project/Rule)
  /// </summary>
  public enum ContentType : uint
  {
    /// <summary>
    /// Zero is Invalid in every enum here, so a default or unset field never reads as a real kind.
    /// </summary>
    Invalid = 0,
    Rule = 1,
    Project = 2,
    MetaData = 3,
    Event = 4
  }

  /// <summary>
  /// Cell Motion 狀態類別
  /// </summary>
  public enum CellMotionStatus : uint
  {
    Invalid = 0,
    Normal = 1,
    Trigger = 2
  }

  /// <summary>
  /// 行為類別之類型
  /// </summary>
  public enum RuleType : uint
  {
    Invalid = 0,
    /// <summary>
    /// Numeric values may be stored or exchanged, so members must keep their numbers when new ones
    /// are added.
    /// </summary>
    LineCrossingDetection = 1,
    ExclusiveArea = 2,
    RunningDetection = 3,
    SmartTrackingDetection = 4,
    FaceDetection = 5,
    UnattendedObjectDetection = 6,
    MissingObjectDetection = 7,
    IntrusionDetection = 8,
    LoiteringDetection = 9,
    CrowdDetection = 10,
    MotionDetection = 11
  }

  /// <summary>
  /// 智慧追蹤類型
  /// </summary>
  public enum SmartTrackingType : uint
  {
    Invalid = 0,
    Zone = 1,
    Full = 2
  }

  /// <summary>
  /// 穿越警報方向
  /// </summary>
  public enum WalkingDirection : uint
  {
    Invalid = 0,
    OutToIn = 1,
    InToOut = 2
  }

  /// <summary>
  /// 觸發類型
  /// </summary>
  public enum TriggerType : uint
  {
    Invalid = 0,
    Motion = 1,
    Human = 2
  }

  /// <summary>
  /// 方向類別
  /// </summary>
  public enum DirectionType : uint
  {
    Invalid = 0,
    In = 1,
    Out = 2
  }

  /// <summary>
  /// 觸發事件 (邊緣觸發)，
  /// Rising–Edge (0 –> 1)、Falling–Edge (1 –> 0)、Normal (0 –> 0)
  /// </summary>
  public enum EdgeEvent : uint
  {
    /// <summary>
    /// Derived from two successive states: 0 then 1 gives Rising, 1 then 0 gives Falling, 0 then 0
    /// gives Normal; 1 then 1 has no member.
    /// </summary>
    Invalid = 0,
    Rising = 1,
    Falling = 2,
    Normal = 3
  }

  /// <summary>
  /// 在 Metadata 中物件的類型
  /// </summary>
  public enum MetadataObjectType : uint
  {
    Invalid = 0,
    Human = 1,
    Face = 2,
    Vehicles = 3
  }

  /// <summary>
  /// 事件類別
  /// </summary>
  public enum EventType : uint
  {
    Invalid = 0,
    CellMotionInfo = 1,
    BehaviorAlarmInfo = 2
  }

  /// <summary>
  /// Metadata中事件類別
  /// </summary>
  public enum MetaDataBehaviourType : uint
  {
    Invalid = 0,
    Unknown = 1,
    Missing = 2,
    Unattended = 3
  }
}
