using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelmeMex;

public interface ISettingsStore { ValueState Read(Setting setting); void Write(Setting setting, ValueState state); }

/// <summary>
/// Applies settings as journals: the previous values are saved before the first write, every write
/// is read back, and a journal is undone newest first.
/// </summary>
public sealed class Engine(ISettingsStore store, string directory)
{
    public string DirectoryPath { get; } = directory;
    static readonly string[] Fields = ["Sequence", "Id", "Title", "Status", "Created", "TweakIds", "Changes"];
    /// <summary>
    /// A bare registry path lies under HKCU, as MainWindow prints it, and case is ignored; system
    /// settings (path "@type") keep their path and name as they are.
    /// </summary>
    public static string TargetKey(Setting s) => s.Path.StartsWith('@') ? s.Path + "|" + s.Name
        : ((s.Path.StartsWith(@"HKCU:\", StringComparison.OrdinalIgnoreCase) || s.Path.StartsWith(@"HKLM:\", StringComparison.OrdinalIgnoreCase) ? s.Path : @"HKCU:\" + s.Path) + "|" + s.Name).ToUpperInvariant();
    /// <summary>
    /// Two settings for one target with different data are refused, whichever tweak they come from.
    /// </summary>
    public static void RequireNoConflict(IEnumerable<Setting> settings)
    {
        foreach (var target in settings.GroupBy(TargetKey))
            if (target.Select(s => (s.Kind, s.Data)).Distinct().Count() > 1) throw new InvalidOperationException("Two selected settings write different values to " + target.Key + ".");
    }
    static bool Same(ValueState v, Setting s) => v.Exists && v.Kind == s.Kind && v.Data == s.Data;
    public ValueState Read(Setting s) => store.Read(s);
    public bool Matches(Setting s) => Same(store.Read(s), s);
    /// <summary>
    /// Newest first by Sequence: Created follows the wall clock, which can be corrected. A file
    /// that cannot be read as a journal throws, so nothing is applied past a broken backup.
    /// </summary>
    public List<Journal> History()
    {
        if (!Directory.Exists(DirectoryPath)) return [];
        return Directory.GetFiles(DirectoryPath, "*.json").Select(file =>
        {
            try
            {
                var json = Resources.Parse(File.ReadAllText(file));
                var missing = Fields.FirstOrDefault(f => !json.TryGetProperty(f, out _));
                if (missing != null) throw new InvalidDataException("missing " + missing);
                var journal = json.Deserialize<Journal>()!;
                if (journal.Changes.Any(c => c?.Setting == null || c.Before == null)) throw new InvalidDataException("incomplete change");
                return journal;
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException) { throw new InvalidDataException("The backup " + file + " cannot be read (" + ex.Message + "). Move it out of the backup folder before making new changes."); }
        }).OrderByDescending(j => j.Sequence).ToList();
    }
    public void Save(Journal journal)
    {
        // The id becomes the file name, so only the 32 hex characters of a GUID are allowed.
        if (!Regex.IsMatch(journal.Id, "^[0-9a-fA-F]{32}$")) throw new ArgumentException("Invalid backup identifier.");
        Directory.CreateDirectory(DirectoryPath);
        string path = Path.Combine(DirectoryPath, journal.Id + ".json"), temp = Path.Combine(DirectoryPath, journal.Id + ".tmp");
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, journal); stream.Flush(true); }
        File.Move(temp, path, true);
    }
    /// <summary>
    /// Returns null when every value already matches: then nothing is written or saved.
    /// </summary>
    public Journal? Apply(string title, IEnumerable<Setting> settings, string[]? tweakIds = null)
    {
        var list = settings.ToList();
        RequireNoConflict(list);
        var history = History();
        if (history.FirstOrDefault(j => j.Status is "Pending" or "RestoreFailed") is { } open) throw new InvalidOperationException("The operation \"" + open.Title + "\" was not finished. Restore it in History before making new changes.");
        var changes = list.DistinctBy(TargetKey).Select(s => new Change { Setting = s, Before = store.Read(s) }).Where(c => !Same(c.Before, c.Setting)).ToList();
        if (changes.Count == 0) return null;
        var journal = new Journal { Title = title, TweakIds = tweakIds ?? [], Changes = changes, Sequence = history.Select(j => j.Sequence).DefaultIfEmpty().Max() + 1 };
        Save(journal);
        int done = 0;
        try
        {
            foreach (var change in changes)
            {
                // The change counts as written before the call, so a write that lands and then
                // throws is rolled back too.
                done++;
                store.Write(change.Setting, new(true, change.Setting.Kind, change.Setting.Data));
                if (!Matches(change.Setting)) throw new IOException("Verification failed for " + change.Setting.Id + ".");
            }
            journal.Status = "Applied";
            Save(journal);
            return journal;
        }
        catch (Exception ex)
        {
            var errors = new List<string>();
            foreach (var change in changes.Skip(done)) change.Restored = true;
            foreach (var change in changes.Take(done).Reverse())
                try { store.Write(change.Setting, change.Before); change.Restored = store.Read(change.Setting) == change.Before; if (!change.Restored) errors.Add("Verification failed for " + change.Setting.Id + "."); }
                catch (Exception rollback) { errors.Add(rollback.Message); }
            journal.Status = errors.Count == 0 ? "Restored" : "RestoreFailed";
            journal.Error = ex.Message + (errors.Count == 0 ? "" : " Rollback: " + string.Join("; ", errors));
            Save(journal);
            throw new IOException(journal.Error, ex);
        }
    }
    /// <summary>
    /// A value that is neither the one written nor the one saved changed outside the program and is
    /// left alone: the journal becomes RestoreFailed and can be retried.
    /// </summary>
    public void Restore(Journal journal)
    {
        var targets = journal.Changes.Where(c => !c.Restored).Select(c => TargetKey(c.Setting)).ToHashSet();
        if (History().FirstOrDefault(j => j.Sequence > journal.Sequence && j.Status != "Restored" && j.Changes.Any(c => !c.Restored && targets.Contains(TargetKey(c.Setting)))) is { } newer)
            throw new InvalidOperationException("Restore \"" + newer.Title + "\" first: it changed the same settings later.");
        var errors = new List<string>();
        foreach (var change in journal.Changes.Where(c => !c.Restored).Reverse())
            try
            {
                var current = store.Read(change.Setting);
                if (current != change.Before)
                {
                    if (!Same(current, change.Setting)) throw new IOException(change.Setting.Id + " was changed outside the program and was not overwritten.");
                    store.Write(change.Setting, change.Before);
                    if (store.Read(change.Setting) != change.Before) throw new IOException("Verification failed for " + change.Setting.Id + ".");
                }
                change.Restored = true;
            }
            catch (Exception ex) { errors.Add(ex.Message); }
        journal.Status = errors.Count == 0 ? "Restored" : "RestoreFailed";
        journal.Error = string.Join("; ", errors);
        Save(journal);
        if (errors.Count > 0) throw new IOException(journal.Error);
    }
}

public static class Preflight
{
    public record Plan(TweakDefinition Tweak, List<Setting> Settings);
    public static void RequireExpert(bool expert) { if (!expert) throw new InvalidOperationException("Enable advanced mode in Settings first."); }
    /// <summary>
    /// Policy comes first, so a refused batch never resolves hardware; then every tweak is resolved
    /// and all failures are reported together.
    /// </summary>
    public static List<Plan> Build(IEnumerable<TweakDefinition> tweaks, bool expert, Func<TweakDefinition, List<Setting>> resolve)
    {
        var list = tweaks.ToList();
        if (list.Any(t => t.Risk == "high")) RequireExpert(expert);
        // A plan setting is resolved against the active plan, which a switch in the same batch would
        // change.
        var types = list.SelectMany(t => t.Operations).Select(o => Planner.Str(o, "type")).ToHashSet();
        if (types.Contains("powerPlan") && types.Contains("powerSetting")) throw new InvalidOperationException("Switch the power plan and change plan settings in separate steps.");
        var plans = new List<Plan>(); var errors = new List<string>();
        foreach (var tweak in list)
            try { plans.Add(new(tweak, resolve(tweak))); }
            catch (Exception ex) { errors.Add(tweak.Name + ": " + ex.Message); }
        if (errors.Count > 0) throw new IOException(string.Join("\n", errors));
        Engine.RequireNoConflict(plans.SelectMany(p => p.Settings));
        return plans;
    }
}

public sealed class ProfileRepository(string path)
{
    /// <summary>
    /// A missing file reads as no profiles; a damaged one throws rather than reading as empty.
    /// </summary>
    public List<Profile> Read()
    {
        if (!File.Exists(path)) return [];
        try { return Validate(JsonSerializer.Deserialize<List<Profile>>(File.ReadAllText(path)) ?? throw new InvalidDataException("empty")); }
        catch (Exception ex) when (ex is JsonException or InvalidDataException) { throw new InvalidDataException("The profile file " + path + " is damaged: " + ex.Message); }
    }
    /// <summary>
    /// The current file is read first, so a damaged one is never overwritten, and kept as
    /// &lt;path&gt;.previous.
    /// </summary>
    public void Save(List<Profile> profiles)
    {
        var valid = Validate(profiles);
        Read();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path + ".tmp", Resources.Json(valid));
        if (File.Exists(path)) File.Copy(path, path + ".previous", true);
        File.Move(path + ".tmp", path, true);
    }
    public static List<Profile> Validate(List<Profile> profiles)
    {
        var result = new List<Profile>();
        foreach (var profile in profiles)
        {
            if (profile == null || string.IsNullOrWhiteSpace(profile.Name)) throw new InvalidDataException("A profile has no name.");
            if (profile.Ids == null || profile.Ids.Length == 0) throw new InvalidDataException("The profile " + profile.Name + " has no settings.");
            if (profile.Ids.FirstOrDefault(id => !FullCatalog.All.Any(t => t.Id == id)) is { } unknown) throw new InvalidDataException("The profile " + profile.Name + " names an unknown setting: " + unknown);
            var name = profile.Name.Trim();
            if (result.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("The profile name " + name + " is repeated.");
            result.Add(new Profile { Name = name, Ids = profile.Ids.Distinct().ToArray() });
        }
        return result;
    }
}
