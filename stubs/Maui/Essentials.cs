// Stand-ins for the MAUI Essentials that throw in the net10.0 assembly: Preferences and SecureStorage
// kept in files under one data folder, a fixed 1920x1080 display, and a file picker that asks on the
// console for the path(s). Install puts them in place through the internal SetDefault/SetCurrent.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public static class Essentials
{
    /// <summary>Installs the stand-ins, keeping what they store under <paramref name="dataFolder"/>.</summary>
    public static void Install(string dataFolder)
    {
        Directory.CreateDirectory(dataFolder);
        Set(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(dataFolder, "preferences.json")));
        Set(typeof(SecureStorage), "SetDefault", new FileSecureStorage(Path.Combine(dataFolder, "securestorage.json")));
        Set(typeof(DeviceDisplay), "SetCurrent", new FixedDisplay());
        Set(typeof(FilePicker), "SetDefault", new ConsolePicker());
    }

    private static void Set(Type type, string method, object implementation) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [implementation]);
}

/// <summary>String values in a JSON file, written on every change.</summary>
internal class FileStore(string path)
{
    private readonly object _gate = new();

    protected T Locked<T>(Func<Dictionary<string, string>, (T Result, bool Changed)> work)
    {
        lock (_gate)
        {
            var values = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
                : new Dictionary<string, string>();
            var (result, changed) = work(values);
            if (changed) File.WriteAllText(path, JsonSerializer.Serialize(values));
            return result;
        }
    }
}

internal sealed class FilePreferences(string path) : FileStore(path), IPreferences
{
    private static string K(string key, string? sharedName) => sharedName is null ? key : sharedName + "/" + key;

    public bool ContainsKey(string key, string? sharedName = null) => Locked(v => (v.ContainsKey(K(key, sharedName)), false));

    public void Remove(string key, string? sharedName = null) => Locked(v => (0, v.Remove(K(key, sharedName))));

    public void Clear(string? sharedName = null) =>
        Locked(v => (0, v.Keys.Where(k => sharedName is null ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList().Count(v.Remove) > 0));

    public void Set<T>(string key, T value, string? sharedName = null) =>
        Locked(v => { v[K(key, sharedName)] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""; return (0, true); });

    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        Locked(v => (v.TryGetValue(K(key, sharedName), out var s)
            ? (T)Convert.ChangeType(s, typeof(T), System.Globalization.CultureInfo.InvariantCulture)
            : defaultValue, false));
}

internal sealed class FileSecureStorage(string path) : FileStore(path), ISecureStorage
{
    public Task<string?> GetAsync(string key) => Task.FromResult(Locked(v => (v.GetValueOrDefault(key), false)));

    public Task SetAsync(string key, string value) => Task.FromResult(Locked(v => { v[key] = value; return (0, true); }));

    public bool Remove(string key) => Locked(v => { var removed = v.Remove(key); return (removed, removed); });

    public void RemoveAll() => Locked(v => { var any = v.Count > 0; v.Clear(); return (0, any); });
}

internal sealed class FixedDisplay : IDeviceDisplay
{
    /// <summary>
    /// Only stores the flag, which has no effect on the screen, unlike MAUI, which keeps the
    /// display awake while it is set.
    /// </summary>
    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo => new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0);
    /// <summary>
    /// Handlers are dropped, so MainDisplayInfoChanged never fires, unlike MAUI, which raises it
    /// when the display changes.
    /// </summary>
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

/// <summary>The OS file dialog's stand-in: the path(s) are typed on the console, an empty line cancels.</summary>
internal sealed class ConsolePicker : IFilePicker
{
    private static readonly SemaphoreSlim OneAtATime = new(1, 1);

    public async Task<FileResult?> PickAsync(PickOptions? options = null) =>
        (await AskAsync(options, multiple: false)).FirstOrDefault();

    public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) =>
        await AskAsync(options, multiple: true);

    /// <summary>
    /// Only PickerTitle is read from options. FileTypes is ignored, so any existing file is
    /// accepted, unlike MAUI, whose picker filters by those types.
    /// </summary>
    private static async Task<List<FileResult>> AskAsync(PickOptions? options, bool multiple)
    {
        await OneAtATime.WaitAsync();
        try
        {
            Console.WriteLine($"{options?.PickerTitle ?? "Choose a file"}: type the full path{(multiple ? "s, one per line, then an empty line" : "")} (an empty line cancels).");
            var picked = new List<FileResult>();
            while (await Task.Run(Console.ReadLine) is { Length: > 0 } line)
            {
                var path = line.Trim().Trim('"');
                if (!File.Exists(path)) { Console.WriteLine($"No file at {path}; type it again."); continue; }
                picked.Add(new FileResult(Path.GetFullPath(path)));
                if (!multiple) break;
            }
            return picked;
        }
        finally { OneAtATime.Release(); }
    }
}
