/*
 * Gives the app's user-interface texts typed access through one shared string table. A static
 * table object is built once when the class is first used, handed to the Garvora localization
 * registry by a module initializer, and then read by property getters and formatting methods that
 * each pass a fixed key to it. Plain texts are read-only properties that call Get, and texts with
 * placeholders are methods that pass their arguments to FormatPositional in the order given.
 * AllKeys and the nested Keys class repeat the same key strings as an array and as constants, so
 * code can walk all keys or name one without a bare literal. Adding or renaming a key therefore
 * means editing the array, the member, the Keys constant and the text table together.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace RenneLix.Strings;

/// <summary>
/// Typisierter Zugriff auf die App-Texte. Bezeichner englisch (Repo-Konvention);
/// Tabelle aus camera.de.json (Quelle der Wahrheit). Nie hartcodieren.
/// </summary>
public static class CameraStrings
{
    /// <summary>Eine Tabelle je Assembly — hier Kameras UI-Texte.</summary>
    public static readonly GarvoraStringTable Table =
        new(typeof(CameraStrings).Assembly, $"{typeof(CameraStrings).Namespace}.CameraStrings", "camera");

    /// <summary>Alle Schlüssel dieser Tabelle.</summary>
    public static readonly string[] AllKeys =
    [
        "AppTitle",
        "ModePickerTitle",
        "ModeCamera",
        "ModeCameraDesc",
        "ModeViewer",
        "ModeViewerDesc",
        "SwitchMode",
        "PairTitle",
        "PairHint",
        "BridgeHostLabel",
        "BridgePortLabel",
        "BridgePinLabel",
        "PairAction",
        "Pairing",
        "ErrInvalidPin",
        "ErrRateLimited",
        "ErrNetwork",
        "PairedAt",
        "UnpairBridge",
        "NotPaired",
        "RecordWithoutBridge",
        "PairBridgeAction",
        "StartRecording",
        "StopRecording",
        "StatusRec",
        "StatusIdle",
        "SegmentLabel",
        "StorageLabel",
        "StorageUsage",
        "LiveUnavailable",
        "LiveOffLabel",
        "ReconnectingIn",
        "ReliabilitySection",
        "BatteryExemptExplain",
        "BatteryExemptAction",
        "BatteryExemptOk",
        "AutostartExplain",
        "AutostartAction",
        "OverlayExplain",
        "OverlayAction",
        "OverlayOk",
        "ResumeChannelName",
        "ResumeNotificationTitle",
        "ResumeNotificationText",
        "RestartCameraAction",
        "SettingAutostart",
        "SettingAutostartHint",
        "SettingWifiKeepAlive",
        "SettingWifiKeepAliveHint",
        "SettingBackgroundMode",
        "SettingBackgroundModeHint",
        "SettingsTitle",
        "SettingSegmentLength",
        "SettingQuality",
        "SettingArchiveSize",
        "SettingCamera",
        "SettingCameraName",
        "LensBack",
        "LensFront",
        "LensExternal",
        "QualitySd",
        "QualityHd",
        "QualityFhd",
        "SecondsShort",
        "GbShort",
        "Save",
        "Close",
        "SettingFrameRate",
        "FpsShort",
        "SettingCompression",
        "CompressionEco",
        "CompressionBalanced",
        "CompressionQuality",
        "SettingMotion",
        "MotionOff",
        "MotionSmart",
        "MotionOnly",
        "SettingAudio",
        "EstimatedArchive",
        "MotionDetected",
        "BridgeSection",
        "StatusOnline",
        "StatusOffline",
        "VideoSecure",
        "VideoBridgeOld",
        "VideoNeedsTlsPair",
        "VideoServerUnavailable",
        "CameraOwnedByOtherDevice",
        "CameraTransferPending",
        "CameraLimit",
        "LastCheckIn",
        "CameraIdLabel",
        "PermTitle",
        "PermBody",
        "GrantPermission",
        "ViewerTitle",
        "NoCameras",
        "OnlineLower",
        "OfflineLower",
        "ViewerCameraNeedsUpdate",
        "ViewerCameraNeedsTlsPair",
        "Refresh",
        "TabLive",
        "TabArchive",
        "NoRecordings",
        "Back",
        "LoadError",
        "JustNow",
        "AgoSeconds",
        "AgoMinutes",
        "AgoHours",
        "TrayOpen",
        "TrayExit",
        "TrayRecording",
        "TrayIdle",
        "TestSource",
        "ArchivePlayFailed",
        "SignInOptionalHint",
        "SignInLater",
        "AccountSection",
        "AccountSignedIn",
        "AccountSignedOut",
        "AccountSignIn",
        "AccountSignOut"
    ];

    /// <summary>Registriert die App-Tabelle zentral am Lade-Zeitpunkt der Assembly.</summary>
    [ModuleInitializer]
    internal static void RegisterTable()
    {
        // The ModuleInitializer attribute makes the runtime call this method once when the
        // assembly's module is loaded, before any other code in the assembly runs. That means the
        // table is registered before anything can ask the registry for a camera text. Reading
        // Table here first runs the class's static field initializers, so the table already exists
        // when it is passed in. The global:: prefix only makes the name resolve from the root
        // namespace and does not change which type is called.
        global::Garvora.UI.Localization.GarvoraStrings.Register(Table);
    }

    // --- Properties (Bezeichner englisch, ein Property je JSON-Schlüssel) ---
    public static string AppTitle { get { return Table.Get("AppTitle"); } }
    /// <summary>
    /// Like every plain text below, this getter calls Table.Get with its own key on each read and
    /// keeps no copy, so the string returned is whatever the table yields at that moment. The key
    /// literal must match the table entry and the Keys constant of the same name, or the lookup
    /// goes to a different or absent entry.
    /// </summary>
    public static string ModePickerTitle { get { return Table.Get("ModePickerTitle"); } }
    public static string ModeCamera { get { return Table.Get("ModeCamera"); } }
    public static string ModeCameraDesc { get { return Table.Get("ModeCameraDesc"); } }
    public static string ModeViewer { get { return Table.Get("ModeViewer"); } }
    public static string ModeViewerDesc { get { return Table.Get("ModeViewerDesc"); } }
    public static string SwitchMode { get { return Table.Get("SwitchMode"); } }
    public static string PairTitle { get { return Table.Get("PairTitle"); } }
    public static string PairHint { get { return Table.Get("PairHint"); } }
    public static string BridgeHostLabel { get { return Table.Get("BridgeHostLabel"); } }
    public static string BridgePortLabel { get { return Table.Get("BridgePortLabel"); } }
    public static string BridgePinLabel { get { return Table.Get("BridgePinLabel"); } }
    public static string PairAction { get { return Table.Get("PairAction"); } }
    public static string Pairing { get { return Table.Get("Pairing"); } }
    /// <summary>
    /// Error texts are plain properties like the rest. Choosing which one to show for a failure is
    /// the caller's job, because this class maps no error codes or exceptions to keys.
    /// </summary>
    public static string ErrInvalidPin { get { return Table.Get("ErrInvalidPin"); } }
    public static string ErrRateLimited { get { return Table.Get("ErrRateLimited"); } }
    public static string ErrNetwork { get { return Table.Get("ErrNetwork"); } }
    /// <summary>
    /// This is the first text that takes an argument, so it is a method rather than a property. Its
    /// arg1 is passed unchanged as the first positional value to FormatPositional. Because the
    /// parameter is typed as object, a number, a date or a string are all accepted, and how that
    /// value is rendered into the text is decided by the table, not here.
    /// </summary>
    public static string PairedAt(object arg1) { return Table.FormatPositional("PairedAt", arg1); }
    public static string UnpairBridge { get { return Table.Get("UnpairBridge"); } }
    public static string NotPaired { get { return Table.Get("NotPaired"); } }
    public static string RecordWithoutBridge { get { return Table.Get("RecordWithoutBridge"); } }
    public static string PairBridgeAction { get { return Table.Get("PairBridgeAction"); } }
    public static string StartRecording { get { return Table.Get("StartRecording"); } }
    public static string StopRecording { get { return Table.Get("StopRecording"); } }
    public static string StatusRec { get { return Table.Get("StatusRec"); } }
    public static string StatusIdle { get { return Table.Get("StatusIdle"); } }
    public static string SegmentLabel { get { return Table.Get("SegmentLabel"); } }
    public static string StorageLabel { get { return Table.Get("StorageLabel"); } }
    /// <summary>
    /// The two arguments go to FormatPositional in parameter order, so StorageUsage(a, b) fills the
    /// first position with a and the second with b. Swapping them at a call site swaps them in the
    /// output, because nothing here checks their meaning or their types.
    /// </summary>
    public static string StorageUsage(object arg1, object arg2) { return Table.FormatPositional("StorageUsage", arg1, arg2); }
    public static string LiveUnavailable { get { return Table.Get("LiveUnavailable"); } }
    public static string LiveOffLabel { get { return Table.Get("LiveOffLabel"); } }
    /// <summary>
    /// The one argument is forwarded untouched. The caller chooses the value and any unit, and this
    /// method adds no rounding or conversion.
    /// </summary>
    public static string ReconnectingIn(object arg1) { return Table.FormatPositional("ReconnectingIn", arg1); }
    public static string ReliabilitySection { get { return Table.Get("ReliabilitySection"); } }
    public static string BatteryExemptExplain { get { return Table.Get("BatteryExemptExplain"); } }
    public static string BatteryExemptAction { get { return Table.Get("BatteryExemptAction"); } }
    public static string BatteryExemptOk { get { return Table.Get("BatteryExemptOk"); } }
    public static string AutostartExplain { get { return Table.Get("AutostartExplain"); } }
    public static string AutostartAction { get { return Table.Get("AutostartAction"); } }
    public static string OverlayExplain { get { return Table.Get("OverlayExplain"); } }
    public static string OverlayAction { get { return Table.Get("OverlayAction"); } }
    public static string OverlayOk { get { return Table.Get("OverlayOk"); } }
    public static string ResumeChannelName { get { return Table.Get("ResumeChannelName"); } }
    public static string ResumeNotificationTitle { get { return Table.Get("ResumeNotificationTitle"); } }
    public static string ResumeNotificationText { get { return Table.Get("ResumeNotificationText"); } }
    public static string RestartCameraAction { get { return Table.Get("RestartCameraAction"); } }
    public static string SettingAutostart { get { return Table.Get("SettingAutostart"); } }
    public static string SettingAutostartHint { get { return Table.Get("SettingAutostartHint"); } }
    public static string SettingWifiKeepAlive { get { return Table.Get("SettingWifiKeepAlive"); } }
    public static string SettingWifiKeepAliveHint { get { return Table.Get("SettingWifiKeepAliveHint"); } }
    public static string SettingBackgroundMode { get { return Table.Get("SettingBackgroundMode"); } }
    public static string SettingBackgroundModeHint { get { return Table.Get("SettingBackgroundModeHint"); } }
    public static string SettingsTitle { get { return Table.Get("SettingsTitle"); } }
    public static string SettingSegmentLength { get { return Table.Get("SettingSegmentLength"); } }
    public static string SettingQuality { get { return Table.Get("SettingQuality"); } }
    public static string SettingArchiveSize { get { return Table.Get("SettingArchiveSize"); } }
    public static string SettingCamera { get { return Table.Get("SettingCamera"); } }
    public static string SettingCameraName { get { return Table.Get("SettingCameraName"); } }
    public static string LensBack { get { return Table.Get("LensBack"); } }
    public static string LensFront { get { return Table.Get("LensFront"); } }
    public static string LensExternal { get { return Table.Get("LensExternal"); } }
    public static string QualitySd { get { return Table.Get("QualitySd"); } }
    public static string QualityHd { get { return Table.Get("QualityHd"); } }
    public static string QualityFhd { get { return Table.Get("QualityFhd"); } }
    /// <summary>
    /// Short-unit texts take the number as their only argument and do no rounding or formatting of
    /// their own. A value such as 1.5 reaches the table as a boxed double, and the digits shown are
    /// decided during formatting there.
    /// </summary>
    public static string SecondsShort(object arg1) { return Table.FormatPositional("SecondsShort", arg1); }
    /// <summary>
    /// Works the same way as SecondsShort: one object argument in the first position, and any
    /// scaling to the unit is done by the caller beforehand.
    /// </summary>
    public static string GbShort(object arg1) { return Table.FormatPositional("GbShort", arg1); }
    public static string Save { get { return Table.Get("Save"); } }
    public static string Close { get { return Table.Get("Close"); } }
    public static string SettingFrameRate { get { return Table.Get("SettingFrameRate"); } }
    /// <summary>
    /// A frame-rate number is forwarded as the only positional value, whether it was passed as an
    /// integer or a fractional value.
    /// </summary>
    public static string FpsShort(object arg1) { return Table.FormatPositional("FpsShort", arg1); }
    public static string SettingCompression { get { return Table.Get("SettingCompression"); } }
    public static string CompressionEco { get { return Table.Get("CompressionEco"); } }
    public static string CompressionBalanced { get { return Table.Get("CompressionBalanced"); } }
    public static string CompressionQuality { get { return Table.Get("CompressionQuality"); } }
    public static string SettingMotion { get { return Table.Get("SettingMotion"); } }
    public static string MotionOff { get { return Table.Get("MotionOff"); } }
    public static string MotionSmart { get { return Table.Get("MotionSmart"); } }
    public static string MotionOnly { get { return Table.Get("MotionOnly"); } }
    public static string SettingAudio { get { return Table.Get("SettingAudio"); } }
    /// <summary>
    /// The estimate itself is computed by the caller. This method only places the given value into
    /// the first position of the stored text.
    /// </summary>
    public static string EstimatedArchive(object arg1) { return Table.FormatPositional("EstimatedArchive", arg1); }
    public static string MotionDetected { get { return Table.Get("MotionDetected"); } }
    public static string BridgeSection { get { return Table.Get("BridgeSection"); } }
    /// <summary>
    /// StatusOnline and OnlineLower are distinct keys with their own texts. Nothing here derives
    /// one from the other by changing letter case, so both must be kept in the table.
    /// </summary>
    public static string StatusOnline { get { return Table.Get("StatusOnline"); } }
    public static string StatusOffline { get { return Table.Get("StatusOffline"); } }
    public static string VideoSecure { get { return Table.Get("VideoSecure"); } }
    public static string VideoBridgeOld { get { return Table.Get("VideoBridgeOld"); } }
    public static string VideoNeedsTlsPair { get { return Table.Get("VideoNeedsTlsPair"); } }
    public static string VideoServerUnavailable { get { return Table.Get("VideoServerUnavailable"); } }
    public static string CameraOwnedByOtherDevice { get { return Table.Get("CameraOwnedByOtherDevice"); } }
    public static string CameraTransferPending { get { return Table.Get("CameraTransferPending"); } }
    public static string CameraLimit { get { return Table.Get("CameraLimit"); } }
    /// <summary>
    /// The argument is passed as object, so whatever the caller supplies, a timestamp or an already
    /// formatted string, is what the table formats into position one.
    /// </summary>
    public static string LastCheckIn(object arg1) { return Table.FormatPositional("LastCheckIn", arg1); }
    public static string CameraIdLabel { get { return Table.Get("CameraIdLabel"); } }
    public static string PermTitle { get { return Table.Get("PermTitle"); } }
    public static string PermBody { get { return Table.Get("PermBody"); } }
    public static string GrantPermission { get { return Table.Get("GrantPermission"); } }
    public static string ViewerTitle { get { return Table.Get("ViewerTitle"); } }
    public static string NoCameras { get { return Table.Get("NoCameras"); } }
    public static string OnlineLower { get { return Table.Get("OnlineLower"); } }
    public static string OfflineLower { get { return Table.Get("OfflineLower"); } }
    public static string ViewerCameraNeedsUpdate { get { return Table.Get("ViewerCameraNeedsUpdate"); } }
    public static string ViewerCameraNeedsTlsPair { get { return Table.Get("ViewerCameraNeedsTlsPair"); } }
    public static string Refresh { get { return Table.Get("Refresh"); } }
    public static string TabLive { get { return Table.Get("TabLive"); } }
    public static string TabArchive { get { return Table.Get("TabArchive"); } }
    public static string NoRecordings { get { return Table.Get("NoRecordings"); } }
    public static string Back { get { return Table.Get("Back"); } }
    public static string LoadError { get { return Table.Get("LoadError"); } }
    public static string JustNow { get { return Table.Get("JustNow"); } }
    /// <summary>
    /// The seconds, minutes and hours variants are separate keys, each forwarding one argument.
    /// Picking the variant for a given elapsed time, and computing the number in that unit, is the
    /// caller's job. For example, a caller that has 90 seconds and wants minutes must pass 1 or 1.5
    /// itself.
    /// </summary>
    public static string AgoSeconds(object arg1) { return Table.FormatPositional("AgoSeconds", arg1); }
    /// <summary>
    /// Same single-argument forwarding as AgoSeconds, with its own key, so each unit can have its
    /// own wording in the table.
    /// </summary>
    public static string AgoMinutes(object arg1) { return Table.FormatPositional("AgoMinutes", arg1); }
    /// <summary>
    /// Same pattern again. No larger unit follows in this class, so longer spans must be expressed
    /// with this key or with other texts.
    /// </summary>
    public static string AgoHours(object arg1) { return Table.FormatPositional("AgoHours", arg1); }
    public static string TrayOpen { get { return Table.Get("TrayOpen"); } }
    public static string TrayExit { get { return Table.Get("TrayExit"); } }
    public static string TrayRecording { get { return Table.Get("TrayRecording"); } }
    public static string TrayIdle { get { return Table.Get("TrayIdle"); } }
    public static string TestSource { get { return Table.Get("TestSource"); } }
    public static string ArchivePlayFailed { get { return Table.Get("ArchivePlayFailed"); } }
    public static string SignInOptionalHint { get { return Table.Get("SignInOptionalHint"); } }
    public static string SignInLater { get { return Table.Get("SignInLater"); } }
    public static string AccountSection { get { return Table.Get("AccountSection"); } }
    public static string AccountSignedIn { get { return Table.Get("AccountSignedIn"); } }
    public static string AccountSignedOut { get { return Table.Get("AccountSignedOut"); } }
    public static string AccountSignIn { get { return Table.Get("AccountSignIn"); } }
    /// <summary>
    /// This is the last property. The members follow the same sequence as AllKeys and as the
    /// constants in Keys, so appending a new key at the end of all three keeps the lists easy to
    /// compare.
    /// </summary>
    public static string AccountSignOut { get { return Table.Get("AccountSignOut"); } }

    /// <summary>
    /// Schlüssel-Konstanten (C#-Bezeichner der Dotnet-Konvention; die JSON-Keys
    /// bleiben unverändert).
    /// </summary>
    public static class Keys
    {
        /// <summary>
        /// These are const fields, so the compiler copies each value into every assembly that uses
        /// it. Changing a value here without rebuilding those assemblies leaves them looking up the
        /// old string. Each value equals its identifier, and the properties above use the same
        /// literals rather than these constants, so a change must be made in both places.
        /// </summary>
        public const string AppTitle = "AppTitle";
        public const string ModePickerTitle = "ModePickerTitle";
        public const string ModeCamera = "ModeCamera";
        public const string ModeCameraDesc = "ModeCameraDesc";
        public const string ModeViewer = "ModeViewer";
        public const string ModeViewerDesc = "ModeViewerDesc";
        public const string SwitchMode = "SwitchMode";
        public const string PairTitle = "PairTitle";
        public const string PairHint = "PairHint";
        public const string BridgeHostLabel = "BridgeHostLabel";
        public const string BridgePortLabel = "BridgePortLabel";
        public const string BridgePinLabel = "BridgePinLabel";
        public const string PairAction = "PairAction";
        public const string Pairing = "Pairing";
        public const string ErrInvalidPin = "ErrInvalidPin";
        public const string ErrRateLimited = "ErrRateLimited";
        public const string ErrNetwork = "ErrNetwork";
        /// <summary>
        /// Keys of formatted texts are plain strings too. Nothing here records how many arguments
        /// the text expects, so code that formats through the table by key must pass as many values
        /// as the matching method above does, which is one for PairedAt.
        /// </summary>
        public const string PairedAt = "PairedAt";
        public const string UnpairBridge = "UnpairBridge";
        public const string NotPaired = "NotPaired";
        public const string RecordWithoutBridge = "RecordWithoutBridge";
        public const string PairBridgeAction = "PairBridgeAction";
        public const string StartRecording = "StartRecording";
        public const string StopRecording = "StopRecording";
        public const string StatusRec = "StatusRec";
        public const string StatusIdle = "StatusIdle";
        public const string SegmentLabel = "SegmentLabel";
        public const string StorageLabel = "StorageLabel";
        /// <summary>
        /// The constant does not carry the argument count. Formatting by this key must pass two
        /// values in the same order StorageUsage uses.
        /// </summary>
        public const string StorageUsage = "StorageUsage";
        public const string LiveUnavailable = "LiveUnavailable";
        public const string LiveOffLabel = "LiveOffLabel";
        public const string ReconnectingIn = "ReconnectingIn";
        public const string ReliabilitySection = "ReliabilitySection";
        public const string BatteryExemptExplain = "BatteryExemptExplain";
        public const string BatteryExemptAction = "BatteryExemptAction";
        public const string BatteryExemptOk = "BatteryExemptOk";
        public const string AutostartExplain = "AutostartExplain";
        public const string AutostartAction = "AutostartAction";
        public const string OverlayExplain = "OverlayExplain";
        public const string OverlayAction = "OverlayAction";
        public const string OverlayOk = "OverlayOk";
        public const string ResumeChannelName = "ResumeChannelName";
        public const string ResumeNotificationTitle = "ResumeNotificationTitle";
        public const string ResumeNotificationText = "ResumeNotificationText";
        public const string RestartCameraAction = "RestartCameraAction";
        public const string SettingAutostart = "SettingAutostart";
        public const string SettingAutostartHint = "SettingAutostartHint";
        public const string SettingWifiKeepAlive = "SettingWifiKeepAlive";
        public const string SettingWifiKeepAliveHint = "SettingWifiKeepAliveHint";
        public const string SettingBackgroundMode = "SettingBackgroundMode";
        public const string SettingBackgroundModeHint = "SettingBackgroundModeHint";
        public const string SettingsTitle = "SettingsTitle";
        public const string SettingSegmentLength = "SettingSegmentLength";
        public const string SettingQuality = "SettingQuality";
        public const string SettingArchiveSize = "SettingArchiveSize";
        public const string SettingCamera = "SettingCamera";
        public const string SettingCameraName = "SettingCameraName";
        public const string LensBack = "LensBack";
        public const string LensFront = "LensFront";
        public const string LensExternal = "LensExternal";
        public const string QualitySd = "QualitySd";
        public const string QualityHd = "QualityHd";
        public const string QualityFhd = "QualityFhd";
        /// <summary>
        /// This is the key of a one-argument text. Calling Get with it instead of FormatPositional
        /// skips filling the placeholder.
        /// </summary>
        public const string SecondsShort = "SecondsShort";
        public const string GbShort = "GbShort";
        public const string Save = "Save";
        public const string Close = "Close";
        public const string SettingFrameRate = "SettingFrameRate";
        public const string FpsShort = "FpsShort";
        public const string SettingCompression = "SettingCompression";
        public const string CompressionEco = "CompressionEco";
        public const string CompressionBalanced = "CompressionBalanced";
        public const string CompressionQuality = "CompressionQuality";
        public const string SettingMotion = "SettingMotion";
        public const string MotionOff = "MotionOff";
        public const string MotionSmart = "MotionSmart";
        public const string MotionOnly = "MotionOnly";
        public const string SettingAudio = "SettingAudio";
        public const string EstimatedArchive = "EstimatedArchive";
        public const string MotionDetected = "MotionDetected";
        public const string BridgeSection = "BridgeSection";
        public const string StatusOnline = "StatusOnline";
        public const string StatusOffline = "StatusOffline";
        public const string VideoSecure = "VideoSecure";
        public const string VideoBridgeOld = "VideoBridgeOld";
        public const string VideoNeedsTlsPair = "VideoNeedsTlsPair";
        public const string VideoServerUnavailable = "VideoServerUnavailable";
        public const string CameraOwnedByOtherDevice = "CameraOwnedByOtherDevice";
        public const string CameraTransferPending = "CameraTransferPending";
        public const string CameraLimit = "CameraLimit";
        public const string LastCheckIn = "LastCheckIn";
        public const string CameraIdLabel = "CameraIdLabel";
        public const string PermTitle = "PermTitle";
        public const string PermBody = "PermBody";
        public const string GrantPermission = "GrantPermission";
        public const string ViewerTitle = "ViewerTitle";
        public const string NoCameras = "NoCameras";
        public const string OnlineLower = "OnlineLower";
        public const string OfflineLower = "OfflineLower";
        public const string ViewerCameraNeedsUpdate = "ViewerCameraNeedsUpdate";
        public const string ViewerCameraNeedsTlsPair = "ViewerCameraNeedsTlsPair";
        public const string Refresh = "Refresh";
        public const string TabLive = "TabLive";
        public const string TabArchive = "TabArchive";
        public const string NoRecordings = "NoRecordings";
        public const string Back = "Back";
        public const string LoadError = "LoadError";
        public const string JustNow = "JustNow";
        /// <summary>
        /// This is one of the three relative-time keys, and each expects a single number already
        /// converted to its unit by the caller.
        /// </summary>
        public const string AgoSeconds = "AgoSeconds";
        public const string AgoMinutes = "AgoMinutes";
        public const string AgoHours = "AgoHours";
        public const string TrayOpen = "TrayOpen";
        public const string TrayExit = "TrayExit";
        public const string TrayRecording = "TrayRecording";
        public const string TrayIdle = "TrayIdle";
        public const string TestSource = "TestSource";
        public const string ArchivePlayFailed = "ArchivePlayFailed";
        public const string SignInOptionalHint = "SignInOptionalHint";
        public const string SignInLater = "SignInLater";
        public const string AccountSection = "AccountSection";
        public const string AccountSignedIn = "AccountSignedIn";
        public const string AccountSignedOut = "AccountSignedOut";
        public const string AccountSignIn = "AccountSignIn";
        /// <summary>
        /// A key present here but missing from AllKeys would be skipped by any code that walks
        /// AllKeys, even though its property and constant still work. The reverse also holds, so
        /// the two lists must be kept in step.
        /// </summary>
        public const string AccountSignOut = "AccountSignOut";
    }
}
