using System.Text.Json;
using Microsoft.Win32;

namespace MelmeMex;

/// <summary>
/// The registry, plus the active power plan (Catalog.Power). Data is the value's JSON: a string for
/// String and ExpandString (read unexpanded), a number for DWord and QWord, base64 for Binary and a
/// string array for MultiString. A state with Exists false deletes the value.
/// </summary>
public class WindowsStore : ISettingsStore
{
    protected static readonly ValueState Absent = new(false, 0, "");
    static (RegistryKey Hive, string Key) Split(string path) =>
        path.StartsWith(@"HKLM:\", StringComparison.OrdinalIgnoreCase) ? (Registry.LocalMachine, path[6..])
        : (Registry.CurrentUser, path.StartsWith(@"HKCU:\", StringComparison.OrdinalIgnoreCase) ? path[6..] : path);
    public virtual ValueState Read(Setting s)
    {
        if (s.Path == "@powerPlan") return new(true, s.Kind, Resources.Json(Power.Active()));
        var (hive, name) = Split(s.Path);
        using var key = hive.OpenSubKey(name);
        var value = key?.GetValue(s.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        return value == null ? Absent : new(true, (int)key!.GetValueKind(s.Name), Resources.Json(value));
    }
    public virtual void Write(Setting s, ValueState v)
    {
        if (s.Path == "@powerPlan") { Power.SetActive(JsonSerializer.Deserialize<string>(v.Data)!); return; }
        var (hive, name) = Split(s.Path);
        if (!v.Exists) { using var existing = hive.OpenSubKey(name, true); existing?.DeleteValue(s.Name, false); return; }
        var kind = (RegistryValueKind)v.Kind;
        object data = kind switch
        {
            RegistryValueKind.DWord => JsonSerializer.Deserialize<int>(v.Data),
            RegistryValueKind.QWord => JsonSerializer.Deserialize<long>(v.Data),
            RegistryValueKind.MultiString => JsonSerializer.Deserialize<string[]>(v.Data)!,
            RegistryValueKind.Binary or RegistryValueKind.None => JsonSerializer.Deserialize<byte[]>(v.Data)!,
            _ => JsonSerializer.Deserialize<string>(v.Data)!
        };
        using var key = hive.CreateSubKey(name, true);
        key.SetValue(s.Name, data, kind);
    }
}

/// <summary>
/// The backend's store: the registry and the system settings that Planner.System builds (path
/// "@type", Kind 1, Data JSON). What Windows' own tools manage goes through the read and write
/// scripts; a value read back serializes to the Data that Planner built for it.
/// </summary>
public sealed class RuntimeStore : WindowsStore
{
    static ValueState State(string json) => new(true, 1, json);
    public override ValueState Read(Setting s) => s.Path switch
    {
        "@planExists" => State(Resources.Json(Power.Plans().Any(p => p.Id == s.Name))),
        "@powerSetting" => NativePower.Read(s.Name) is { } value ? State(value) : Absent,
        "@ui" => State(NativeUi.Read(s.Name)),
        "@powerPlan" => base.Read(s),
        _ when s.Path.StartsWith('@') => Resources.PS("read", new { type = s.Path[1..], name = s.Name }) is { ValueKind: not JsonValueKind.Null } read ? State(Resources.Json(read)) : Absent,
        _ => base.Read(s)
    };
    public override void Write(Setting s, ValueState v)
    {
        switch (s.Path)
        {
            case "@planExists": if (JsonSerializer.Deserialize<bool>(v.Data)) Power.Create(s.Name); else Power.Delete(s.Name); break;
            case "@powerSetting": if (v.Exists) NativePower.Write(s.Name, Resources.Parse(v.Data)); break;
            case "@ui": NativeUi.Write(s.Name, Resources.Parse(v.Data)); break;
            case "@powerPlan": base.Write(s, v); break;
            default:
                if (s.Path.StartsWith('@')) Resources.PS("write", new { type = s.Path[1..], name = s.Name, value = v.Exists ? Resources.Parse(v.Data) : (JsonElement?)null });
                else base.Write(s, v);
                break;
        }
    }
}
