/*
 * Tests the Engine, which writes settings through an ISettingsStore, records each batch as a
 * journal under a root folder and restores earlier values from it, and tests Preflight, which
 * turns tweaks into plans. MemoryStore keeps values in a dictionary and counts writes so a test
 * can make one chosen write fail. Each EngineTests instance pairs a new store with a fresh
 * temporary root that Dispose deletes if it was created.
 */
using System.IO;
using MelmeMex;
using Xunit;

/// <summary>
/// An in-memory ISettingsStore; FailAt makes that write (counted from 1, rollbacks included) throw,
/// before or after it lands.
/// </summary>
class MemoryStore : ISettingsStore
{
    public Dictionary<string, ValueState> Values = new();
    /// <summary>
    /// Writes starts at 0 and is incremented before the comparison, so the first call is write 1
    /// and the default FailAt of -1 never matches.
    /// </summary>
    public int Writes, FailAt = -1; public bool FailAfterWrite;
    public ValueState Read(Setting s) => Values.GetValueOrDefault(s.Id, new(false, 0, ""));
    public void Write(Setting s, ValueState v)
    {
        // With FailAt = 2, the second call throws here before changing anything; when
        // FailAfterWrite is set, the value lands first and the throw comes after it.
        if (++Writes == FailAt && !FailAfterWrite) throw new IOException("write failed");
        // A state with Exists false removes the entry, which is how restoring a value that did not
        // exist is modelled.
        if (v.Exists) Values[s.Id] = v; else Values.Remove(s.Id);
        if (Writes == FailAt) throw new IOException("write failed after landing");
    }
}

public class EngineTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "melmemex-tests", Guid.NewGuid().ToString("N"));
    readonly MemoryStore store = new();
    readonly Engine engine;
    static readonly Setting A = new("a", "scratch", "first", 4, "1"), B = new("b", @"HKLM:\scratch", "second", 1, "\"x\"");
    public EngineTests() => engine = new Engine(store, root);
    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    [Fact]
    public void AppliesATweakAndRestoresItsPreviousValues()
    {
        var tweak = new TweakDefinition { Id = "show-extensions", Name = "Show file extensions", Operations = [Resources.Parse(@"{""type"":""registry"",""path"":""HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced"",""name"":""HideFileExt"",""value"":0,""kind"":""DWord""}")] };
        var plan = Preflight.Build([tweak], false, Planner.Resolve).Single();
        var setting = plan.Settings.Single();
        store.Values[setting.Id] = new(true, 4, "1");
        var journal = engine.Apply(tweak.Name, plan.Settings, [tweak.Id])!;
        Assert.Equal(new ValueState(true, 4, "0"), store.Read(setting));
        Assert.True(engine.Matches(setting));
        Assert.Equal(["show-extensions"], engine.History().Single().TweakIds);
        engine.Restore(journal);
        Assert.Equal(new ValueState(true, 4, "1"), store.Read(setting));
        Assert.Equal("Restored", engine.History().Single().Status);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AFailedWriteRollsTheBatchBack(bool landed)
    {
        // A holds 7 and B is absent. Write 1 sets A, write 2 fails on B, and the rollback writes
        // that follow succeed; in both cases A is back at 7 and B is absent.
        store.Values[A.Id] = new(true, 4, "7");
        store.FailAt = 2; store.FailAfterWrite = landed;
        Assert.Throws<IOException>(() => engine.Apply("batch", [A, B]));
        Assert.Equal(new ValueState(true, 4, "7"), store.Read(A));
        Assert.False(store.Read(B).Exists);
        var journal = engine.History().Single();
        Assert.Equal("Restored", journal.Status);
        Assert.All(journal.Changes, c => Assert.True(c.Restored));
    }

    [Fact]
    public void MatchingValuesWriteNothingAndConflictsAreRefusedBeforeAnyBackup()
    {
        store.Values[A.Id] = new(true, 4, "1");
        // The alias differs only by id and by the case of path and name, so it targets the same
        // value; A already holds 1, so nothing is written and Apply returns null.
        Assert.Null(engine.Apply("no-op", [A, A with { Id = "alias", Path = @"HKCU:\SCRATCH", Name = "FIRST" }]));
        Assert.Throws<InvalidOperationException>(() => engine.Apply("conflict", [A, A with { Id = "alias", Path = @"HKCU:\SCRATCH", Data = "2" }]));
        Assert.Equal(0, store.Writes);
        Assert.False(Directory.Exists(root));
        // Together with the alias above, a path without a hive matches HKCU regardless of case,
        // but not the same key under HKLM.
        Assert.NotEqual(Engine.TargetKey(A), Engine.TargetKey(A with { Path = @"HKLM:\scratch" }));
    }

    [Fact]
    public void UnfinishedJournalsAndBrokenBackupsBlockNewChanges()
    {
        engine.Save(new Journal { Title = "interrupted", Changes = [new Change { Setting = A, Before = new(false, 0, "") }] });
        store.Values[A.Id] = new(true, 4, "1");
        Assert.Throws<InvalidOperationException>(() => engine.Apply("blocked", [B]));
        // A new Engine on the same root restores the journal from disk; its Before says A did not
        // exist, so A is removed.
        new Engine(store, root).Restore(engine.History().Single());
        Assert.False(store.Read(A).Exists);
        // A journal holding only an Id blocks Apply with InvalidDataException, and a file that is
        // not JSON makes History throw.
        File.WriteAllText(Path.Combine(root, Guid.NewGuid().ToString("N") + ".json"), "{\"Id\":\"x\"}");
        Assert.Throws<InvalidDataException>(() => engine.Apply("blocked", [B]));
        File.WriteAllText(Path.Combine(root, "broken.json"), "not json");
        Assert.Throws<InvalidDataException>(() => engine.History());
        // The single write is the removal of A during the restore; neither blocked Apply reached
        // the store.
        Assert.Equal(1, store.Writes);
        Assert.Throws<ArgumentException>(() => engine.Save(new Journal { Id = "../outside" }));
    }

    [Fact]
    public void RestoreGoesNewestFirstAndLeavesOutsideChangesAlone()
    {
        var first = engine.Apply("first", [A])!;
        // Even with first dated a day ahead and saved again, second stays at the top of History,
        // so the order does not follow Created.
        first.Created = DateTime.Now.AddDays(1); engine.Save(first);
        var second = engine.Apply("second", [A with { Data = "2" }, B])!;
        Assert.Equal(second.Id, engine.History()[0].Id);
        Assert.Throws<InvalidOperationException>(() => engine.Restore(first));
        store.Values[B.Id] = new(true, 1, "\"changed elsewhere\"");
        // Restore puts A back to 1, its value before second, but B no longer holds what second
        // wrote, so B is left as found; the call throws and the journal is marked RestoreFailed.
        Assert.Throws<IOException>(() => engine.Restore(second));
        Assert.Equal("\"changed elsewhere\"", store.Read(B).Data);
        Assert.Equal("1", store.Read(A).Data);
        Assert.Equal("RestoreFailed", engine.History()[0].Status);
        Assert.Throws<InvalidOperationException>(() => engine.Apply("blocked", [A with { Data = "3" }]));
        store.Values[B.Id] = new(true, 1, "\"x\"");
        // Once B holds "x" again, the retry succeeds; restoring first then removes A, and since
        // the store began empty it ends empty.
        engine.Restore(engine.History()[0]);
        engine.Restore(first);
        Assert.Empty(store.Values);
    }
}

public class PreflightTests
{
    static readonly Setting A = new("a", "scratch", "first", 4, "1");
    static TweakDefinition Tweak(string id, string risk = "low", params string[] types) => new() { Id = id, Name = id, Risk = risk, Operations = types.Select(t => Resources.Parse("{\"type\":\"" + t + "\"}")).ToList() };

    [Fact]
    public void HighRiskNeedsAdvancedModeBeforeAnythingIsResolved()
    {
        int reads = 0;
        // The high-risk tweak is refused before the resolver runs, even for the low-risk tweak
        // listed first.
        Assert.Throws<InvalidOperationException>(() => Preflight.Build([Tweak("one"), Tweak("high", "high")], false, _ => { reads++; return [A]; }));
        Assert.Equal(0, reads);
        Assert.Equal(2, Preflight.Build([Tweak("one"), Tweak("high", "high")], true, _ => [A]).Count);
    }

    [Fact]
    public void EveryTweakIsResolvedAndAllFailuresAreReported()
    {
        var seen = new List<string>();
        // "one" and "two" throw while "three" resolves, yet Build calls the resolver for all three
        // in order and reports each failure, prefixed by the tweak id, in one IOException.
        var error = Assert.Throws<IOException>(() => Preflight.Build([Tweak("one"), Tweak("two"), Tweak("three")], false, t => { seen.Add(t.Id); return t.Id == "three" ? [A] : throw new NotSupportedException("no device"); }));
        Assert.Equal(["one", "two", "three"], seen);
        Assert.Contains("one: no device", error.Message);
        Assert.Contains("two: no device", error.Message);
    }

    [Fact]
    public void ConflictingTargetsAndPlanSwitchesWithPlanSettingsAreRefused()
    {
        // "scratch" and "HKCU:\Scratch" are the same target, so different data from two tweaks
        // conflicts even though the setting ids differ.
        Assert.Throws<InvalidOperationException>(() => Preflight.Build([Tweak("one"), Tweak("two")], false, t => [A with { Id = t.Id, Path = t.Id == "one" ? "scratch" : @"HKCU:\Scratch", Data = t.Id == "one" ? "1" : "2" }]));
        Assert.Throws<InvalidOperationException>(() => Preflight.Build([Tweak("plan", "low", "powerPlan"), Tweak("cpu", "low", "powerSetting")], false, _ => []));
    }
}
