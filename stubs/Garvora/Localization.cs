// Stand-in for the maker's Garvora.UI.Localization: a string table read from an embedded JSON file.
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace Garvora.UI.Localization;

/// <summary>
/// One table of texts: the embedded resource <c>{namespace of baseName}.{name}.de.json</c>, a flat
/// JSON object of key → text. A missing key reads as the key itself.
/// </summary>
public sealed class GarvoraStringTable
{
    private readonly Dictionary<string, string> _texts;

    public GarvoraStringTable(Assembly assembly, string baseName, string name)
    {
        int dot = baseName.LastIndexOf('.');
        string resource = (dot < 0 ? "" : baseName[..(dot + 1)]) + name + ".de.json";
        using Stream? stream = assembly.GetManifestResourceStream(resource);
        _texts = stream == null
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
    }

    public string Get(string key) => _texts.TryGetValue(key, out string? text) ? text : key;

    /// <summary>Fills <c>{0}</c>, <c>{1}</c>, … with the arguments.</summary>
    public string FormatPositional(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);
}

/// <summary>The registry of every loaded table.</summary>
public static class GarvoraStrings
{
    private static readonly List<GarvoraStringTable> Tables = new();

    public static void Register(GarvoraStringTable table)
    {
        lock (Tables) Tables.Add(table);
    }
}
