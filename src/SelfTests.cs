/*
 * Runs an in-process suite of checks against the settings engine, its journal files, the catalogs,
 * preflight, profile storage and a few read-only host probes, and returns a text report. Run
 * creates a unique scratch folder, then each Test call runs a lambda and records a PASS line only
 * if nothing escapes, so the first failed assertion ends the whole run. Most engine tests pair a
 * fresh in-memory FakeStore with an Engine whose journal directory is its own named subfolder of
 * that root, so tests never see each other's history. FakeStore counts writes and can fail a
 * chosen write, which is how partial batches and partial restores are simulated.
 */
using Microsoft.Win32;
using System.IO;
using System.Text.Json;
using System.Linq;

namespace MelmeMex;

public static class SelfTests
{
    /// <summary>
    /// A false condition throws with the given message; nothing catches it in Test, so it
    /// propagates out of Run.
    /// </summary>
    static void Assert(bool condition, string message) { if (!condition) throw new Exception(message); }
    /// <summary>
    /// Passes when the action throws an exception of any type; if the action returns normally, this
    /// raises "Expected failure" instead.
    /// </summary>
    static void Throws(Action action) { try { action(); } catch { return; } throw new Exception("Expected failure"); }
    public static string Run()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each run gets a folder that holds
        // no journals from earlier runs.
        string root = Path.Combine(Environment.CurrentDirectory, "artifacts", "tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var result = new List<string>();
        // Neither a nor b is present in a fresh FakeStore, so their original state in most tests
        // is absence, and restoring means deleting them.
        var a = new Setting("a", "scratch", "first", 4, "1");
        var b = new Setting("b", "scratch", "second", 4, "0");
        // Records PASS only after the action returns. There is no catch here.
        void Test(string name, Action action) { action(); result.Add("PASS " + name); }
        (FakeStore, Engine) Create(string name)
        { var store = new FakeStore(); return (store, new Engine(store, Path.Combine(root, name))); }
        // a starts with a different kind and data, and b is absent. Both differ from the desired
        // state, so Apply writes twice. Restore must bring back a's exact kind and data and delete
        // b rather than write an empty value.
        Test("Exact original values and absence restored", () =>
        {
            var (store, engine) = Create("restore");
            store.Values[a.Id] = new(true, 1, "\"original-string\"");
            Journal journal = engine.Apply("test", [a, b]);
            Assert(store.Writes == 2, "Two writes expected");
            engine.Restore(journal);
            Assert(store.Read(a) == new ValueState(true, 1, "\"original-string\""), "Original type lost");
            Assert(!store.Read(b).Exists, "Originally missing value must be deleted");
        });
        // a already holds exactly the desired kind and data, so the expected outcome is a null
        // journal, zero writes and an empty history.
        Test("Already matching settings produce no writes or backup", () =>
        {
            var (store, engine) = Create("no-op");
            store.Values[a.Id] = new(true, 4, "1");
            Assert(engine.Apply("noop", [a]) == null && store.Writes == 0 && engine.History().Count == 0, "No-op must not mutate");
        });
        // FailAt = 2 makes the write of b throw before anything is stored, after a was written.
        // The engine must undo a and mark the journal Restored.
        Test("Mid-batch failure rolls back prior changes", () =>
        {
            var (store, engine) = Create("failure");
            store.FailAt = 2;
            Throws(() => engine.Apply("failure", [a, b]));
            Assert(!store.Read(a).Exists && !store.Read(b).Exists, "Rollback incomplete");
            Assert(engine.History().Single().Status == "Restored", "Journal not restored");
        });
        // With FailAfterWrite, write 2 stores b and then throws, so the caller cannot tell whether
        // b landed. Rollback must still remove both values.
        Test("Write-then-throw failure is recovered", () =>
        {
            var (store, engine) = Create("post-write");
            store.FailAt = 2; store.FailAfterWrite = true;
            Throws(() => engine.Apply("failure", [a, b]));
            Assert(!store.Read(a).Exists && !store.Read(b).Exists, "Uncertain write not restored");
        });
        // After the apply, an outside change to "42" must make Restore throw without overwriting
        // it, mark the journal RestoreFailed and block further applies. Once a is set back to what
        // Apply wrote, retrying the saved history entry deletes a.
        Test("Externally changed values are not overwritten", () =>
        {
            var (store, engine) = Create("conflict");
            Journal journal = engine.Apply("change", [a]);
            store.Values[a.Id] = new(true, 4, "42");
            Throws(() => engine.Restore(journal));
            Assert(store.Read(a).Data == "42", "External value overwritten");
            Assert(engine.History().Single().Status == "RestoreFailed", "Conflict not recorded");
            Throws(() => engine.Apply("blocked", [b]));
            store.Values[a.Id] = new(true, 4, "1"); engine.Restore(engine.History().Single());
            Assert(!store.Read(a).Exists, "Conflict retry failed");
        });
        // A stray broken.json with non-JSON content in the journal directory must make Apply fail
        // before any store write.
        Test("Backups are written before mutation", () =>
        {
            var (store, engine) = Create("durable");
            Directory.CreateDirectory(engine.DirectoryPath);
            File.WriteAllText(Path.Combine(engine.DirectoryPath, "broken.json"), "invalid");
            Throws(() => engine.Apply("blocked", [a]));
            Assert(store.Writes == 0, "Mutation despite broken journal");
        });
        // Simulates a crash: a journal recording both settings as absent is saved, and only a is
        // written. A new Engine over the same directory must refuse a new apply until that journal
        // is restored, which deletes a and leaves b absent.
        Test("Interrupted transaction is recoverable after restart", () =>
        {
            var (store, engine) = Create("restart");
            var interrupted = new Journal { Title = "interrupted", Changes = [new Change { Setting = a, Before = new(false, 0, "") }, new Change { Setting = b, Before = new(false, 0, "") }] };
            engine.Save(interrupted); store.Write(a, new(true, 4, "1"));
            var restarted = new Engine(store, engine.DirectoryPath);
            Throws(() => restarted.Apply("blocked", [b]));
            restarted.Restore(restarted.History().Single());
            Assert(!store.Read(a).Exists && !store.Read(b).Exists, "Restart recovery failed");
        });
        // Two stacked journals on one setting: first takes a from absent to "1", and second takes
        // it from "1" to "2". Restoring first out of order must throw. Restoring second brings
        // back "1", and then restoring first brings back absence.
        Test("History enforces reverse chronological restore", () =>
        {
            var (store, engine) = Create("order");
            var first = engine.Apply("first", [a]); var second = engine.Apply("second", [a with { Data = "2" }]);
            Throws(() => engine.Restore(first));
            engine.Restore(second); Assert(store.Read(a).Data == "1", "Intermediate value not restored");
            engine.Restore(first); Assert(!store.Read(a).Exists, "Original value not restored");
        });
        // Apply uses writes 1 and 2, so FailAt = 3 fails the first write of the restore. The
        // journal must be saved as RestoreFailed, and a second Restore must finish the job.
        Test("Partial restore failure can be retried", () =>
        {
            var (store, engine) = Create("retry");
            Journal journal = engine.Apply("two", [a, b]); store.FailAt = 3;
            Throws(() => engine.Restore(journal));
            Assert(engine.History().Single().Status == "RestoreFailed", "Failed restore not saved");
            engine.Restore(engine.History().Single()); Assert(!store.Read(a).Exists && !store.Read(b).Exists, "Retry did not complete");
        });
        // A regular file occupies the journal directory path, so the backup cannot be written, and
        // Apply must throw with zero store writes.
        Test("Backup write error prevents settings mutation", () =>
        {
            var store = new FakeStore(); string path = Path.Combine(root, "not-directory"); File.WriteAllText(path, "occupied");
            var engine = new Engine(store, path);
            Throws(() => engine.Apply("blocked", [a])); Assert(store.Writes == 0, "Mutation occurred before backup");
        });
        // Each desired Data string must parse as JSON. JsonDocument.Parse throws on invalid text,
        // and the using disposes the document at once.
        Test("Catalog has unique setting IDs and valid desired values", () =>
        {
            Setting[] settings = Catalog.All.SelectMany(t => t.Settings).ToArray();
            Assert(settings.Select(x => x.Id).Distinct().Count() == settings.Length, "Duplicate ID");
            foreach (Setting s in settings) { using JsonDocument _ = JsonDocument.Parse(s.Data); Assert(!string.IsNullOrWhiteSpace(s.Path), "Missing path"); }
        });
        // Uses the real current-user registry under a fresh subkey. The finally block deletes it
        // with throwOnMissingSubKey false, so cleanup does not throw if the key was never created.
        Test("Real registry adapter round-trip in isolated test key", () =>
        {
            string key = @"Software\ZENRIVIOOptimizer.Tests\" + Guid.NewGuid().ToString("N");
            var store = new WindowsStore(); var engine = new Engine(store, Path.Combine(root, "registry"));
            var target = new Setting("scratch", key, "TestValue", 4, "1");
            try
            {
                // The starting states cover absence and several kinds with different data
                // encodings. Every one differs from the desired kind 4 with data "1", so each
                // apply has something to change.
                ValueState[] values =
                [
                    new(false, 0, ""), new(true, 1, "\"original\""), new(true, 2, "\"%TEMP%\""),
                    new(true, 4, "-1"), new(true, 11, "12345678901"), new(true, 3, "\"AAEC\""), new(true, 7, "[\"a\",\"b\"]")
                ];
                // Each cycle first writes and reads back the state directly, which separates
                // adapter round-trip errors from engine restore errors.
                foreach (ValueState original in values)
                {
                    store.Write(target, original); Assert(store.Read(target) == original, "Adapter cannot round-trip initial type");
                    Journal journal = engine.Apply("scratch only", [target]);
                    Assert(store.Read(target) == new ValueState(true, 4, "1"), "Registry write failed");
                    engine.Restore(journal); Assert(store.Read(target) == original, "Original registry value lost");
                }
            }
            finally { Registry.CurrentUser.DeleteSubKey(key, false); }
        });
        // Reads live host data: total memory must be nonzero, disk size must be positive, and the
        // active plan id must appear in the listed plans.
        Test("Read-only telemetry works on this Windows host", () =>
        {
            Assert(Telemetry.Sample().memory.Total != 0, "RAM invalid");
            Assert(Telemetry.Disk().TotalSize > 0, "Disk invalid");
            Assert(Power.Plans().Any(x => x.Id == Power.Active()), "Active power plan missing");
        });
        // Pins the reference catalog to exactly 122 unique IDs. Each entry needs at least one
        // operation whose type string is in the allowlist, and there must be exactly 7 recommended
        // entries, all rated low risk.
        Test("122 catalog entries have valid allowlisted operation types", () =>
        {
            Assert(FullCatalog.All.Count == 122, "Expected 122 reference entries");
            Assert(FullCatalog.All.Select(t => t.Id).Distinct().Count() == 122, "Duplicate tweak IDs");
            string[] types = ["registry", "powerSetting", "powerPlan", "registryChildren", "gpuPreference", "netsh", "bcd", "service", "fsutil", "fsutilTrim", "hibernate", "pagefile", "gpuMsi", "adapterPower", "adapterMtu", "adapterChecksum", "adapterBuffer", "settings", "dnsFlush", "ui"];
            foreach (TweakDefinition tweak in FullCatalog.All)
            {
                Assert(tweak.Operations.Count > 0, "Missing implementation: " + tweak.Id);
                foreach (JsonElement op in tweak.Operations) Assert(types.Contains(Planner.Str(op, "type")), "Unknown operation: " + tweak.Id);
            }
            Assert(FullCatalog.All.Count(t => t.Recommended) == 7, "Recommended profile changed");
            Assert(FullCatalog.All.Where(t => t.Recommended).All(t => t.Risk == "low"), "Unsafe recommendation");
        });
        // The two journals touch different settings, so restoring the older one first must succeed
        // here, unlike the same-setting case, and must leave b in place.
        Test("Independent history records can be restored separately", () =>
        {
            var (store, engine) = Create("independent");
            Journal firstJournal = engine.Apply("one", [a]), secondJournal = engine.Apply("two", [b]);
            engine.Restore(firstJournal);
            Assert(!store.Read(a).Exists && store.Read(b).Exists, "Independent restore touched other record");
            engine.Restore(secondJournal);
        });
        // The stored value is a JSON snapshot. After apply and restore, the snapshot, including
        // its null field, must compare equal to the original. The third argument to Apply links
        // the journal to the tweak ID "example".
        Test("System operations retain structured snapshots", () =>
        {
            var (store, engine) = Create("structured"); var service = Planner.System("service", "Example", new { startType = "Disabled", running = false, delayedAutoStart = false });
            var value = new ValueState(true, 1, Resources.Json(new { startType = "Automatic", running = true, delayedAutoStart = (bool?)null }));
            store.Values[service.Id] = value; var journal = engine.Apply("service", [service], ["example"]);
            Assert(journal.TweakIds.Single() == "example", "Missing tweak link");
            engine.Restore(journal); Assert(store.Read(service) == value, "Structured snapshot changed");
        });
        // With caps -100 to 100: 50 passes, 101 exceeds the max, and the fractional 0.5 is
        // rejected as well. A caps object without min and max rejects even 0.
        Test("GPU range checks reject unknown capabilities and invalid values", () =>
        {
            var caps = Resources.Parse("{\"min\":-100,\"max\":100}");
            Gpu.ValidateRange(Resources.Parse("{\"x\":50}"), caps, "x", "min", "max");
            Throws(() => Gpu.ValidateRange(Resources.Parse("{\"x\":101}"), caps, "x", "min", "max"));
            Throws(() => Gpu.ValidateRange(Resources.Parse("{\"x\":0.5}"), caps, "x", "min", "max"));
            Throws(() => Gpu.ValidateRange(Resources.Parse("{\"x\":0}"), Resources.Parse("{}"), "x", "min", "max"));
        });
        // Only checks that each id yields a non-empty result. Nothing is written.
        Test("Native UI state can be read without mutation", () =>
        {
            foreach (string id in new[] { "mouse", "mouseSpeed", "filterKeys", "stickyKeys", "toggleKeys", "animation", "uiEffects", "dragFullWindows", "cursorShadow", "mouseTrails", "menuDelay" })
                Assert(NativeUi.Read(id).Length > 0, "Missing UI state " + id);
        });
        // Single throws unless the catalog entry resolves to exactly one setting, which is then
        // read through RuntimeStore from the live system.
        Test("Power setting aliases resolve and current plan is readable", () =>
        {
            var setting = Planner.Resolve(FullCatalog.Get("power-cpu-max-100")).Single();
            Assert(new RuntimeStore().Read(setting).Exists, "Cannot read active power setting");
        });
        // Visits only tweaks whose every operation is of type registry. Each resolved path must
        // start with HKCU:\ or HKLM:\. The read result is discarded, so the check here is that
        // reading does not throw.
        Test("Registry catalog entries can be planned without shell execution", () =>
        {
            foreach (TweakDefinition tweak in FullCatalog.All.Where(t => t.Operations.All(o => Planner.Str(o, "type") == "registry")))
            {
                var settings = Planner.Resolve(tweak); Assert(settings.Count > 0, "Empty registry tweak");
                foreach (Setting setting in settings) { Assert(setting.Path.StartsWith("HKCU:\\") || setting.Path.StartsWith("HKLM:\\"), "Invalid registry root"); _ = new RuntimeStore().Read(setting); }
            }
        });
        // For the points (30,30), (60,60) and (85,100), a temperature of 20 clamps to 30, 45
        // interpolates halfway between 30 and 60 to give 45, and 100 clamps to 100. A temperature
        // that drops from 30 to 20 must be rejected, as must a curve topping out at 90 percent.
        Test("Fan curve validation and interpolation enforce bounds", () =>
        {
            Gpu.FanPoint[] curve = Gpu.ValidateCurve(Resources.Parse("[{\"temp\":30,\"percent\":30},{\"temp\":60,\"percent\":60},{\"temp\":85,\"percent\":100}]"));
            Assert(Gpu.FanTarget(curve, 20) == 30 && Gpu.FanTarget(curve, 45) == 45 && Gpu.FanTarget(curve, 100) == 100, "Interpolation failed");
            Throws(() => Gpu.ValidateCurve(Resources.Parse("[{\"temp\":30,\"percent\":30},{\"temp\":20,\"percent\":60},{\"temp\":85,\"percent\":100}]")));
            Throws(() => Gpu.ValidateCurve(Resources.Parse("[{\"temp\":30,\"percent\":30},{\"temp\":60,\"percent\":60},{\"temp\":85,\"percent\":90}]")));
        });
        // Launches this same executable with --protocol-test as a child and exchanges requests
        // with it. The error reply to "fail" must surface as IOException, and "shutdown" ends the
        // peer. GetAwaiter().GetResult() keeps Test synchronous and rethrows the original
        // exception rather than an AggregateException.
        Test("Isolated Windows helper uses JSON pipes and forwards errors", () =>
        {
            Task.Run(async () =>
            {
                using var peer = new JsonProcess(Environment.ProcessPath!, "--protocol-test");
                var response = await peer.Request("probe"); Assert(response.GetProperty("message").GetString() == "Zażółć gęślą", "Pipe response mismatch");
                bool failed = false; try { await peer.Request("fail"); } catch (IOException) { failed = true; }
                Assert(failed, "Helper error was hidden"); await peer.Request("shutdown");
            }).GetAwaiter().GetResult();
        });
        // Two settings with different IDs but the same path, the same name and different data aim
        // at one location. Apply must refuse before any backup or write.
        Test("Conflicting aliases cannot write the same registry target", () =>
        {
            var (store, engine) = Create("target-conflict");
            Throws(() => engine.Apply("conflict", [a, a with { Id = "alias", Data = "2" }]));
            Assert(store.Writes == 0 && engine.History().Count == 0, "Conflict was not blocked before backup/write");
        });
        // A bare path must produce the same key as that path under HKCU:\ regardless of case, and
        // Id must not matter. HKLM:\scratch must stay distinct.
        Test("Registry target aliases normalize root and case", () =>
        {
            Assert(Engine.TargetKey(a) == Engine.TargetKey(a with { Id = "different", Path = "HKCU:\\SCRATCH", Name = "FIRST" }), "Alias targets differ");
            Assert(Engine.TargetKey(a) != Engine.TargetKey(a with { Path = "HKLM:\\scratch" }), "Different hives were merged");
        });
        // first's Created is moved a day ahead and resaved. History must still list second first,
        // and restoring first must keep throwing until second has been restored.
        Test("History order survives a wall clock correction", () =>
        {
            var (_, engine) = Create("clock");
            var first = engine.Apply("first", [a]); first.Created = DateTime.Now.AddDays(1); engine.Save(first);
            var second = engine.Apply("second", [a with { Data = "2" }]);
            Assert(engine.History()[0].Id == second.Id, "History uses mutable wall clock ordering");
            Throws(() => engine.Restore(first)); engine.Restore(second); engine.Restore(first);
        });
        // The engine directory is root/path, so "../outside" would land at root/outside.json. Save
        // must reject it, and the test checks that no such file appears.
        Test("Invalid backup identifier cannot escape backup directory", () =>
        {
            var (store, engine) = Create("path");
            Throws(() => engine.Save(new Journal { Id = "../outside" }));
            Assert(store.Writes == 0 && !File.Exists(Path.Combine(root, "outside.json")), "Invalid backup path accepted");
        });
        // Well-formed JSON that lacks the journal fields must also block Apply with no writes.
        Test("Malformed backup schema blocks writes with actionable error", () =>
        {
            var (store, engine) = Create("schema");
            Directory.CreateDirectory(engine.DirectoryPath);
            File.WriteAllText(Path.Combine(engine.DirectoryPath, Guid.NewGuid().ToString("N") + ".json"), "{}");
            Throws(() => engine.Apply("blocked", [a])); Assert(store.Writes == 0, "Invalid schema allowed a write");
        });
        // The resolver throws only for tweak two. Build must have called it for both tweaks and
        // must let that failure propagate.
        Test("Preflight resolves the complete batch before any apply", () =>
        {
            var one = new TweakDefinition { Id = "one", Name = "one" }; var two = new TweakDefinition { Id = "two", Name = "two" };
            int reads = 0; Throws(() => Preflight.Build([one, two], false, t => { reads++; if (t.Id == "two") throw new IOException("Unsupported device"); return [a]; }));
            Assert(reads == 2, "Did not check unsupported item");
        });
        // Both tweaks resolve to a's target, one with data "1" and the other with "2", so Build
        // must reject the cross-tweak conflict.
        Test("Preflight rejects conflicting cross-tweak targets", () =>
        {
            var one = new TweakDefinition { Id = "one", Name = "one" }; var two = new TweakDefinition { Id = "two", Name = "two" };
            Throws(() => Preflight.Build([one, two], false, t => [a with { Id = t.Id, Data = t.Id == "one" ? "1" : "2" }]));
        });
        // Without expert mode, a high-risk tweak must fail before the resolver runs, so reads
        // stays 0. With expert true, the same risk is accepted and yields one setting.
        // RequireExpert(false) throws on its own.
        Test("Expert guard blocks high risk before resolving hardware", () =>
        {
            int reads = 0; Func<TweakDefinition, List<Setting>> resolver = _ => { reads++; return [a]; };
            var high = new TweakDefinition { Id = "high", Name = "high", Risk = "high" };
            Throws(() => Preflight.Build([high], false, resolver)); Assert(reads == 0, "Hardware resolver reached before policy gate");
            Assert(Preflight.Build([new TweakDefinition { Id = "high", Risk = "high" }], true, _ => [a]).Count == 1, "Expert session not honored");
            Throws(() => Preflight.RequireExpert(false));
        });
        // A single tweak that mixes powerPlan and powerSetting operations must be rejected even in
        // expert mode.
        Test("Plan switch and plan parameters require separate batches", () =>
        {
            var mixed = new TweakDefinition { Id = "mixed" }; mixed.Operations = [Resources.Parse("{\"type\":\"powerPlan\"}"), Resources.Parse("{\"type\":\"powerSetting\"}")];
            Throws(() => Preflight.Build([mixed], true, _ => [a]));
        });
        // An unparsable profiles file makes both Read and Save throw, and its contents must be
        // unchanged afterwards.
        Test("Corrupt profiles remain intact during save attempts", () =>
        {
            string path = Path.Combine(root, "broken-profiles.json"); File.WriteAllText(path, "{broken");
            var repository = new ProfileRepository(path);
            Throws(() => repository.Read()); Throws(() => repository.Save([])); Assert(File.ReadAllText(path) == "{broken", "Corrupt user file was overwritten");
        });
        // Validate must reject a null entry, a profile with no IDs, null Ids, an ID absent from
        // the catalog, and two names that differ only in case.
        Test("Profile validation rejects null empty duplicate and unknown entries", () =>
        {
            Throws(() => ProfileRepository.Validate([null!])); Throws(() => ProfileRepository.Validate([new Profile { Name = "Empty" }]));
            Throws(() => ProfileRepository.Validate([new Profile { Name = "Null", Ids = null! }]));
            Throws(() => ProfileRepository.Validate([new Profile { Name = "Unknown", Ids = ["not-a-tweak"] }]));
            string id = FullCatalog.All[0].Id;
            Throws(() => ProfileRepository.Validate([new Profile { Name = "Same", Ids = [id] }, new Profile { Name = "same", Ids = [id] }]));
        });
        // Saving " First " with a duplicated ID must trim the name and keep one ID. A second save
        // must leave the prior file's contents at path + ".previous".
        Test("Profile writes preserve the previous valid file", () =>
        {
            string path = Path.Combine(root, "profiles.json"); var repository = new ProfileRepository(path);
            string id = FullCatalog.All[0].Id;
            repository.Save([new Profile { Name = " First ", Ids = [id, id] }]);
            Assert(repository.Read()[0].Name == "First" && repository.Read()[0].Ids.Length == 1, "Profile normalization failed");
            string first = File.ReadAllText(path); repository.Save([new Profile { Name = "Second", Ids = [id] }]);
            Assert(File.ReadAllText(path + ".previous") == first, "Previous profile file was lost"); Assert(repository.Read().Single().Name == "Second", "Save failed");
        });
        // One PASS line per test, then the count. Reaching this line means every test passed.
        return string.Join(Environment.NewLine, result) + Environment.NewLine + $"{result.Count} tests passed. No optimization settings were applied.";
    }
    /// <summary>
    /// Keys values by setting Id alone, so two settings with different Ids never share a value here
    /// even when their targets match.
    /// </summary>
    class FakeStore : ISettingsStore
    {
        public Dictionary<string, ValueState> Values = new();
        public int Writes, FailAt = -1; public bool FailAfterWrite;
        /// <summary>
        /// An unknown Id reads as absent with kind 0 and empty data, the same state the tests use
        /// for "absent".
        /// </summary>
        public ValueState Read(Setting s) => Values.GetValueOrDefault(s.Id, new(false, 0, ""));
        public void Write(Setting s, ValueState v)
        {
            // Counts attempts, including the failing one, so FailAt = n targets the nth call
            // across applies and restores alike. A failure before the write leaves Values
            // untouched, and a failure after it stores first and then throws. A non-existing state
            // removes the key, so restoring absence deletes.
            Writes++;
            if (Writes == FailAt && !FailAfterWrite) throw new IOException("Simulated write failure");
            if (v.Exists) Values[s.Id] = v; else Values.Remove(s.Id);
            if (Writes == FailAt && FailAfterWrite) throw new IOException("Simulated post-write failure");
        }
    }
}
