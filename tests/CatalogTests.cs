/*
 * Checks the full tweak catalog, the smaller classic catalog and the profile repository.
 * CatalogTests asserts counts, id syntax, allowed categories and risks, and the operation types in
 * use. It checks that registry writes under HKLM or a Policies key require Admin, and that the
 * page's JSON copy has description and restart fields. ProfileTests gives each instance its own
 * temporary file and uses the first two catalog ids as valid profile entries.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using MelmeMex;
using Xunit;

public class CatalogTests
{
    /// <summary>
    /// The test compares this array with the operation types actually used, in both directions, so
    /// adding a type to the catalog or dropping one fails until this array changes too.
    /// </summary>
    static readonly string[] Types = ["registry", "powerSetting", "powerPlan", "registryChildren", "gpuPreference", "netsh", "bcd", "service", "fsutil", "fsutilTrim", "hibernate", "pagefile", "gpuMsi", "adapterPower", "adapterMtu", "adapterChecksum", "adapterBuffer", "settings", "dnsFlush", "ui"];

    [Fact]
    public void TheCatalogHolds122EntriesThatFollowItsRules()
    {
        var all = FullCatalog.All;
        Assert.Equal(122, all.Count);
        // Equal counts before and after Distinct mean no id repeats; one duplicate among 122
        // entries would give 121.
        Assert.Equal(122, all.Select(t => t.Id).Distinct().Count());
        // Ids are lowercase letters and digits joined by single hyphens: "power-cpu-max-100"
        // passes, while a capital letter or a leading, trailing or doubled hyphen fails.
        Assert.All(all, t => Assert.Matches("^[a-z0-9]+(-[a-z0-9]+)*$", t.Id));
        Assert.All(all, t => Assert.Contains(t.Category, new[] { "performance", "gaming", "network", "debloat", "privacy", "power", "advanced" }));
        Assert.All(all, t => Assert.Contains(t.Risk, new[] { "low", "medium", "high" }));
        Assert.Equal(7, all.Count(t => t.Recommended));
        Assert.All(all.Where(t => t.Recommended), t => Assert.Equal("low", t.Risk));
        Assert.All(all, t => Assert.NotEmpty(t.Operations));
        var used = all.SelectMany(t => t.Operations).Select(o => Planner.Str(o, "type")).ToHashSet();
        Assert.Subset(Types.ToHashSet(), used);
        // Subset alone only shows every listed type is used; the equal count also rules out a used
        // type that the array lacks.
        Assert.Equal(Types.Length, used.Count);
        // A standard user cannot write under HKLM or a Policies key, so Backend must ask for elevation first.
        Assert.All(all.Where(t => t.Operations.Any(o => Planner.Str(o, "type") == "registry" && Regex.IsMatch(Planner.Str(o, "path"), @"^HKLM:|\\Policies\\"))), t => Assert.True(t.Admin, t.Id));
        Assert.Equal("powerSetting", Planner.Str(FullCatalog.Get("power-cpu-max-100").Operations.Single(), "type"));
        Assert.Throws<ArgumentException>(() => FullCatalog.Get("no-such-tweak"));
        // The page reads the fields that the C# side leaves out.
        foreach (var entry in Resources.Parse(Resources.Read("Web.catalog.json")).EnumerateArray())
        {
            Assert.False(string.IsNullOrWhiteSpace(entry.GetProperty("description").GetString()));
            Assert.Contains(entry.GetProperty("restart").ValueKind, new[] { JsonValueKind.True, JsonValueKind.False });
        }
        // Each entry made only of registry operations must resolve to at least one setting, and
        // each setting path must begin with HKCU:\ or HKLM:\.
        foreach (var tweak in all.Where(t => t.Operations.All(o => Planner.Str(o, "type") == "registry")))
        {
            var settings = Planner.Resolve(tweak);
            Assert.NotEmpty(settings);
            Assert.All(settings, s => Assert.Matches(@"^HK(CU|LM):\\", s.Path));
        }
    }

    [Fact]
    public void TheClassicListHoldsWhatMainWindowsProfilesAndChecksUse()
    {
        var ids = Catalog.All.Select(t => t.Id).ToArray();
        Assert.Subset(ids.ToHashSet(), new HashSet<string> { "game", "capture", "transparency", "animations", "menu", "ads", "extensions", "mouse" });
        // Exactly one classic entry mentions "myszy" in its title, category or description,
        // compared without case under the current culture.
        Assert.Single(Catalog.All, t => (t.Title + " " + t.Category + " " + t.Description).Contains("myszy", StringComparison.CurrentCultureIgnoreCase));
        var settings = Catalog.All.SelectMany(t => t.Settings).ToArray();
        Assert.Equal(settings.Length, settings.Select(s => s.Id).Distinct().Count());
        // The using disposes each parsed document; parsing throws if Data is not valid JSON. Paths
        // here must not start with HK, unlike the resolved full-catalog settings above.
        Assert.All(settings, s => { using var _ = JsonDocument.Parse(s.Data); Assert.DoesNotMatch("^HK", s.Path); });
    }
}

public class ProfileTests : IDisposable
{
    /// <summary>
    /// A fresh GUID folder per test instance keeps tests from sharing a file; Dispose deletes that
    /// folder recursively.
    /// </summary>
    readonly string path = Path.Combine(Path.GetTempPath(), "melmemex-tests", Guid.NewGuid().ToString("N"), "profiles.json");
    static readonly string Id = FullCatalog.All[0].Id, Other = FullCatalog.All[1].Id;
    public void Dispose() => Directory.Delete(Path.GetDirectoryName(path)!, true);

    [Fact]
    public void ProfilesAreSavedNormalizedAndThePreviousFileIsKept()
    {
        var repository = new ProfileRepository(path);
        Assert.Empty(repository.Read());
        // Saving trims the name and drops the repeated id while keeping first-seen order: " Gaming
        // " with [Id, Id, Other] reads back as "Gaming" with [Id, Other].
        repository.Save([new Profile { Name = " Gaming ", Ids = [Id, Id, Other] }]);
        var saved = Assert.Single(repository.Read());
        Assert.Equal("Gaming", saved.Name);
        Assert.Equal([Id, Other], saved.Ids);
        var first = File.ReadAllText(path);
        repository.Save([saved, new Profile { Name = "Quiet", Ids = [Other] }]);
        // The second save leaves the content from before it in profiles.json.previous.
        Assert.Equal(first, File.ReadAllText(path + ".previous"));
        Assert.Equal(2, repository.Read().Count);
        // What Backend exports with Resources.Json, it imports with a plain deserializer.
        Assert.Equal("Quiet", JsonSerializer.Deserialize<List<Profile>>(Resources.Json(repository.Read()))![1].Name);
    }

    [Fact]
    public void InvalidProfilesAndDamagedFilesAreRefused()
    {
        // Refused in turn: a null profile, no ids, null Ids, an unknown tweak id, and two names
        // equal after trimming and ignoring case.
        Assert.Throws<InvalidDataException>(() => ProfileRepository.Validate([null!]));
        Assert.Throws<InvalidDataException>(() => ProfileRepository.Validate([new Profile { Name = "Empty" }]));
        Assert.Throws<InvalidDataException>(() => ProfileRepository.Validate([new Profile { Name = "Null", Ids = null! }]));
        Assert.Throws<InvalidDataException>(() => ProfileRepository.Validate([new Profile { Name = "Unknown", Ids = [Id, "not-a-tweak"] }]));
        Assert.Throws<InvalidDataException>(() => ProfileRepository.Validate([new Profile { Name = "Same", Ids = [Id] }, new Profile { Name = " same", Ids = [Other] }]));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{broken");
        var repository = new ProfileRepository(path);
        // Once the file is damaged, Read throws and Save refuses to write, so the damaged content
        // stays on disk as it was.
        Assert.Throws<InvalidDataException>(() => repository.Read());
        Assert.Throws<InvalidDataException>(() => repository.Save([new Profile { Name = "New", Ids = [Id] }]));
        Assert.Equal("{broken", File.ReadAllText(path));
    }
}
