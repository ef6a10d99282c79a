using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenneLix.Data;

/// <summary>
/// What the app keeps across starts, in one JSON file in the data folder. Every setter saves at once.
/// </summary>
public sealed class CameraPrefs
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _file;
    private readonly Stored _s;

    private CameraPrefs(string dataDir, string file, Stored stored)
    {
        DataDir = dataDir;
        _file = file;
        _s = stored;
    }

    /// <summary>The default data folder: <c>%LOCALAPPDATA%\RenneLix</c>.</summary>
    public static string DefaultDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenneLix");

    /// <summary>Reads the prefs of a data folder; a missing or unreadable file gives the defaults.</summary>
    public static CameraPrefs Load(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        Stored? stored = null;
        string file = Path.Combine(dataDir, "prefs.json");
        try
        {
            if (File.Exists(file)) stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(file), Json);
        }
        catch (JsonException) { }
        var prefs = new CameraPrefs(dataDir, file, stored ?? new Stored());
        // The camera id is made once and kept, so the bridge knows this camera across starts.
        if (prefs._s.CameraId == null) prefs.CameraId = Guid.NewGuid().ToString("N");
        return prefs;
    }

    public string DataDir { get; }

    public string? DeviceId { get => _s.DeviceId; set => Save(() => _s.DeviceId = value); }
    public bool KeepAwake { get => _s.KeepAwake; set => Save(() => _s.KeepAwake = value); }
    public bool BackgroundMode { get => _s.BackgroundMode; set => Save(() => _s.BackgroundMode = value); }
    public bool Autostart { get => _s.Autostart; set => Save(() => _s.Autostart = value); }
    public AppMode? Mode { get => _s.Mode; set => Save(() => _s.Mode = value); }
    public CameraSettings Settings { get => _s.Settings ?? new CameraSettings(Environment.MachineName); set => Save(() => _s.Settings = value); }
    public BridgeConfig? Bridge { get => _s.Bridge; set => Save(() => _s.Bridge = value); }
    public bool PairSkipped { get => _s.PairSkipped; set => Save(() => _s.PairSkipped = value); }
    public bool SignInSkipped { get => _s.SignInSkipped; set => Save(() => _s.SignInSkipped = value); }
    public bool RecordingRequested { get => _s.RecordingRequested; set => Save(() => _s.RecordingRequested = value); }
    public string CameraId { get => _s.CameraId!; private set => Save(() => _s.CameraId = value); }
    /// <summary>The port of the camera's own HTTP endpoint that the bridge pulls from; 0 picks a free one.</summary>
    public int ServerPort { get => _s.ServerPort; set => Save(() => _s.ServerPort = value); }

    private void Save(Action change)
    {
        lock (_s)
        {
            change();
            string tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_s, Json));
            File.Move(tmp, _file, overwrite: true);
        }
    }

    private sealed class Stored
    {
        public string? DeviceId { get; set; }
        public bool KeepAwake { get; set; } = true;
        public bool BackgroundMode { get; set; } = true;
        public bool Autostart { get; set; }
        public AppMode? Mode { get; set; }
        public CameraSettings? Settings { get; set; }
        public BridgeConfig? Bridge { get; set; }
        public bool PairSkipped { get; set; }
        public bool SignInSkipped { get; set; }
        public bool RecordingRequested { get; set; }
        public string? CameraId { get; set; }
        public int ServerPort { get; set; } = 9102;
    }
}
