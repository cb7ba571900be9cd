/*
 * Runs in two roles. In the app process, Start launches this same executable with "--gpu-guard"
 * and the parent's process ID, and every wrapper sends its command through that child as a
 * JsonProcess request. In the guard process, Guard reads one JSON request per stdin line, answers
 * on stdout, and forwards clock, fan and curve commands to an external bridge tool whose hash is
 * checked before it starts. Before any change it writes a marker file, so that a later session
 * restores factory settings after a crash. A supervisor loop shares one semaphore with request
 * handling; every two seconds it resets on heat, on a missing sensor or on a dead parent, and it
 * drives the fan curve.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelmeMex;

public static class Gpu
{
  /// <summary>
  /// Child guard process shared by all wrappers; null before Start and again after Close.
  /// </summary>
  private static JsonProcess? guard;
  /// <summary>
  /// One curve point: temperature in °C and fan speed in percent.
  /// </summary>
  public record FanPoint(double Temp, int Percent);
  public static async Task<object> Start()
  {
    // Reuses an existing child, so repeated Start calls never spawn a second guard; the parent ID
    // lets the guard notice when this process dies.
    if (guard == null) guard = new JsonProcess(Environment.ProcessPath!, new[] { "--gpu-guard", Environment.ProcessId.ToString() });
    var caps = await guard.Request("caps");
    return new { caps, snapshot = await guard.Request("snapshot") };
  }
  /// <summary>
  /// When guard is null the ?. yields a null Task, so ?? throws synchronously instead of returning
  /// a faulted task.
  /// </summary>
  public static Task<JsonElement> Snapshot() => guard?.Request("snapshot") ?? throw new IOException("Initialize the GPU module first.");
  public static Task<JsonElement> Apply(JsonElement args) => guard?.Request("apply", args) ?? throw new IOException("Initialize the GPU module first.");
  public static Task<JsonElement> Reset() => guard?.Request("reset") ?? throw new IOException("Initialize the GPU module first.");
  public static Task<JsonElement> Fan(JsonElement args) => guard?.Request("fan", args) ?? throw new IOException("Initialize the GPU module first.");
  public static Task<JsonElement> Curve(JsonElement args) => guard?.Request("curve", args) ?? throw new IOException("Initialize the GPU module first.");
  public static async Task Close()
  {
    // The finally clears guard even if "stop" fails, so the next Start creates a fresh child.
    if (guard == null) return;
    try { await guard.Request("stop"); }
    finally { guard = null; }
  }
  public static async Task<int> Guard(int parentId)
  {
    // If this file exists, settings may be non-default. Reset deletes it, and Start treats a
    // leftover one as an interrupted session.
    var marker = Path.Combine(Resources.Root, "gpu-session.pending");
    JsonProcess? bridge = null;
    JsonElement caps = default;
    bool active = false;
    FanPoint[]? curve = null;
    int lastFan = -1;
    string? lastError = null;
    // One permit serializes supervisor ticks, request handling and final shutdown, since all of
    // them change bridge, active, curve and lastFan.
    var mutex = new SemaphoreSlim(1);
    bool stop = false;
    bool parentAlive()
    {
      // Any failure to look the process up counts as the parent being gone.
      try { using var p = Process.GetProcessById(parentId); return !p.HasExited; } catch { return false; }
    }
    async Task Reset()
    {
      if (bridge == null) return;
      await bridge.Request("resetGpu");
      // Fan control is returned to auto only when caps is an object with the flag set to true;
      // before Start, caps is default, with an Undefined kind.
      if (caps.ValueKind == JsonValueKind.Object && caps.TryGetProperty("fanControlSupported", out var fan) && fan.ValueKind == JsonValueKind.True) await bridge.Request("setFanAuto");
      active = false; curve = null; lastFan = -1;
      if (File.Exists(marker)) File.Delete(marker);
    }
    async Task Start()
    {
      if (bridge != null) return;
      var bridgePath = Path.Combine(AppContext.BaseDirectory, "tools", "OverclockerBridge.exe");
      if (!File.Exists(bridgePath)) throw new IOException("The optional GPU module (tools/OverclockerBridge.exe) is not included in the standalone download. Other features remain available.");
      // Convert.ToHexString yields uppercase hex, and the comparison is exact, so the reference
      // text must match that form after trimming.
      var expectedHash = Resources.Read("Data.bridge-sha256.txt").Trim();
      using (var fileStream = File.OpenRead(bridgePath))
        if (Convert.ToHexString(SHA256.HashData(fileStream)) != expectedHash) throw new IOException("The GPU module does not match the expected reference file.");
      var candidate = new JsonProcess(bridgePath);
      // bridge is assigned only after the caps query succeeds; a failed candidate is disposed, so
      // the next request retries from scratch.
      try { caps = await candidate.Request("gpuCaps"); bridge = candidate; }
      catch { candidate.Dispose(); throw; }
      // The reset result is reported through lastError, which the next snapshot reply includes.
      if (File.Exists(marker)) { active = true; await Reset(); lastError = "Factory settings restored after an interrupted previous session."; }
    }
    async Task Supervisor()
    {
      while (!stop)
      {
        // The delay runs outside the semaphore so requests can be served between ticks.
        await Task.Delay(2000);
        await mutex.WaitAsync();
        try
        {
          // Setting stop also ends the request loop, because WhenAny sees the supervisor task
          // finish.
          if (!parentAlive())
          {
            if (active) await Reset();
            stop = true; break;
          }
          if (!active || bridge == null) continue;
          try
          {
            var snapshot = await bridge.Request("snapshot");
            var temps = Temperatures(snapshot).ToArray();
            // Hotspot readings trip at 100 and all others at 85; no readings at all also trips.
            // Example: tempC 86 resets, while hotspot 95 alone does not.
            if (temps.Length == 0 || temps.Any(x => x.Path.Contains("hotspot", StringComparison.OrdinalIgnoreCase) ? x.Value >= 100 : x.Value >= 85))
            {
              await Reset(); lastError = "The supervisor restored factory settings due to temperature or a missing sensor."; continue;
            }
            if (curve != null)
            {
              // Prefers a ".tempC" reading; FirstOrDefault on the tuple gives Value 0 when none
              // exists, which falls back to the hottest reading.
              double temp = temps.FirstOrDefault(x => x.Path.EndsWith(".tempC", StringComparison.OrdinalIgnoreCase)).Value;
              if (temp <= 0) temp = temps.Max(x => x.Value);
              int target = FanTarget(curve, temp);
              // A 2-point dead band avoids constant rewrites; lastFan of -1 forces the first
              // write.
              if (Math.Abs(target - lastFan) >= 2)
              {
                await bridge.Request("setFan", Resources.Parse(Resources.Json(new { percent = target })));
                lastFan = target;
              }
            }
          }
          catch (Exception ex)
          {
            // A reset failure is only logged, so the loop keeps running.
            lastError = ex.Message; try { await Reset(); } catch (Exception resetError) { Resources.Log("GPU RESET FAILED: " + resetError.Message); }
          }
        }
        finally { mutex.Release(); }
      }
    }
    // Started before the request loop and runs alongside it.
    var supervisor = Supervisor();
    try
    {
      while (!stop)
      {
        var read = Console.In.ReadLineAsync();
        // Racing the read against the supervisor lets the guard exit when the supervisor stops,
        // even while stdin stays silent.
        if (await Task.WhenAny(read, supervisor) != read) break;
        var request = await read;
        // Null means end of input: the parent closed the pipe.
        if (request == null) break;
        // id is declared outside the try so an error reply can echo it; it stays 0 if parsing
        // fails.
        long id = 0; await mutex.WaitAsync();
        try
        {
          var r = Resources.Parse(request); id = r.GetProperty("id").GetInt64(); var cmd = r.GetProperty("cmd").GetString();
          object? result;
          // "stop" skips Start, so the bridge is never launched just to stop.
          if (cmd == "stop") { if (active) await Reset(); stop = true; result = true; }
          else
          {
            await Start();
            switch (cmd)
            {
              case "caps": result = caps; break;
              case "snapshot":
                { var snapshot = await bridge!.Request("snapshot"); result = new { snapshot, active, lastError, curve }; break; }
              case "reset": await Reset(); result = await bridge!.Request("snapshot"); break;
              case "fan":
                {
                  // The marker is written and flushed to disk before the fan changes, so a crash
                  // mid-change still leaves it behind.
                  if (!caps.TryGetProperty("fanControlSupported", out var fanMode) || fanMode.ValueKind != JsonValueKind.True) throw new IOException("The driver does not support manual fan control.");
                  int percent = r.GetProperty("percent").GetInt32();
                  if (percent < 30 || percent > 100) throw new IOException("Manual fan range: 30–100%.");
                  // Dropping the curve keeps the supervisor from overriding the manual speed.
                  curve = null;
                  Directory.CreateDirectory(Resources.Root);
                  using (var writer = new FileStream(marker, FileMode.Create, FileAccess.Write, FileShare.None)) { writer.WriteByte(1); writer.Flush(true); }
                  active = true;
                  // On failure, settings are rolled back and the error is rethrown so the client
                  // receives it.
                  try { result = await bridge!.Request("setFan", Resources.Parse(Resources.Json(new { percent }))); }
                  catch { await Reset(); throw; }
                  break;
                }
              case "apply":
                // GetBoolean throws on a non-boolean value; the catch below turns that into an
                // error reply.
                if (!caps.TryGetProperty("supported", out var supported) || !supported.GetBoolean()) throw new IOException("The driver does not support manual clock settings.");
                ValidateRange(r, caps, "coreOffsetMhz", "coreOffsetMinMhz", "coreOffsetMaxMhz");
                ValidateRange(r, caps, "memOffsetMhz", "memOffsetMinMhz", "memOffsetMaxMhz");
                ValidateRange(r, caps, "powerPercent", "powerLimitMinPct", "powerLimitMaxPct");
                { var snapshot = await bridge!.Request("snapshot"); var temps = Temperatures(snapshot).ToArray(); if (temps.Length == 0 || temps.Any(x => x.Value >= 80)) throw new IOException("Brak wiarygodnego odczytu temperatury GPU albo temperatura przekracza 80°C."); }
                Directory.CreateDirectory(Resources.Root);
                // The content is a UTC timestamp, but Start checks only whether the file exists.
                using (var writer = new FileStream(marker, FileMode.Create, FileAccess.Write, FileShare.None)) using (var text = new StreamWriter(writer)) { text.Write(DateTime.UtcNow.ToString("O")); text.Flush(); writer.Flush(true); }
                active = true;
                // The whole request object, including id and cmd, is passed through to the bridge.
                try { result = await bridge!.Request("applyGpu", r); }
                catch { await Reset(); throw; }
                break;
              case "curve":
                {
                  if (!caps.TryGetProperty("fanControlSupported", out var curveMode) || curveMode.ValueKind != JsonValueKind.True) throw new IOException("The driver does not support fan control.");
                  var points = ValidateCurve(r.GetProperty("points"));
                  var snapshot = await bridge!.Request("snapshot"); var temps = Temperatures(snapshot).ToArray(); if (temps.Length == 0 || temps.Any(x => x.Value >= 80)) throw new IOException("Brak czujnika GPU lub temperatura przekracza 80°C.");
                  Directory.CreateDirectory(Resources.Root);
                  using (var writer = new FileStream(marker, FileMode.Create, FileAccess.Write, FileShare.None)) { writer.WriteByte(1); writer.Flush(true); }
                  active = true;
                  // The first speed uses the hottest reading, unlike the supervisor, which prefers
                  // ".tempC".
                  int immediate = FanTarget(points, temps.Max(x => x.Value));
                  // The curve is stored only once setFan has succeeded.
                  try { await bridge!.Request("setFan", Resources.Parse(Resources.Json(new { percent = immediate }))); curve = points; lastFan = immediate; result = new { curve, percent = immediate }; }
                  catch { await Reset(); throw; }
                  break;
                }
              default: throw new IOException("Niedozwolona operacja GPU.");
            }
          }
          // Each reply carries the request id plus either ok/data or ok/error.
          Console.WriteLine(Resources.Json(new { id, ok = true, data = result }));
        }
        catch (Exception ex) { Console.WriteLine(Resources.Json(new { id, ok = false, error = ex.Message })); }
        finally { mutex.Release(); }
      }
    }
    finally
    {
      // Taking the semaphore waits out any supervisor tick, so the final reset and bridge shutdown
      // never overlap one.
      stop = true;
      await mutex.WaitAsync();
      try { if (active) await Reset(); if (bridge != null) await bridge.Request("shutdown"); }
      catch (Exception ex) { Resources.Log("GPU shutdown: " + ex.Message); }
      finally { bridge?.Dispose(); mutex.Release(); }
    }
    // Exit code for the guard process.
    return 0;
  }
  internal static void ValidateRange(JsonElement value, JsonElement caps, string key, string minKey, string maxKey)
  {
    // The value must be present, finite, whole and within the inclusive driver limits, and missing
    // limits reject it. Example: with limits -200..200, 150 passes, while 150.5 or 250 throws.
    if (!caps.TryGetProperty(minKey, out var min) || !caps.TryGetProperty(maxKey, out var max) || !min.TryGetDouble(out var lo) || !max.TryGetDouble(out var hi) || !value.TryGetProperty(key, out var item) || !item.TryGetDouble(out var n) || !double.IsFinite(n) || n < lo || n > hi || n != Math.Truncate(n)) throw new IOException("Driver nie potwierdza dozwolonego zakresu: " + key);
  }
  internal static FanPoint[] ValidateCurve(JsonElement json)
  {
    // A point missing "temp" or "percent" makes GetProperty throw.
    var points = json.EnumerateArray().Select(p => new FanPoint(p.GetProperty("temp").GetDouble(), p.GetProperty("percent").GetInt32())).ToArray();
    if (points.Length < 3 || points.Length > 8) throw new IOException("A fan curve requires 3–8 points.");
    for (int i = 0; i < points.Length; i++)
    {
      var p = points[i];
      // Example: (40,30),(60,50),(80,100) passes; (40,50),(60,40) fails because speed decreases.
      if (!double.IsFinite(p.Temp) || p.Temp < 20 || p.Temp > 85 || p.Percent < 30 || p.Percent > 100 || i > 0 && (p.Temp <= points[i - 1].Temp || p.Percent < points[i - 1].Percent)) throw new IOException("Temperatures must increase within 20–85°C; fan speeds must not decrease and must stay within 30–100%.");
    }
    if (points[^1].Percent != 100) throw new IOException("The last fan-curve point must be 100%.");
    return points;
  }
  /// <summary>
  /// Linear interpolation between the two points around temp; requires a non-empty curve with
  /// strictly rising temperatures. Example: with (40,30),(60,50),(80,100) and 70°C, 50 + 50·10/20 =
  /// 75; below 40 gives 30, above 80 gives 100.
  /// </summary>
  internal static int FanTarget(FanPoint[] points, double temp)
  {
    if (temp <= points[0].Temp) return points[0].Percent;
    for (int i = 1; i < points.Length; i++) if (temp <= points[i].Temp) { var a = points[i - 1]; var b = points[i]; return (int)Math.Round(a.Percent + (b.Percent - a.Percent) * (temp - a.Temp) / (b.Temp - a.Temp)); }
    return points[^1].Percent;
  }
  /// <summary>
  /// Recursively walks the snapshot, building paths such as ".gpu.tempC"; array items keep their
  /// parent's path. A number is kept only if its path contains "gpu" and "temp" or "hotspot" and it
  /// lies strictly between 0 and 150.
  /// </summary>
  private static IEnumerable<(string Path, double Value)> Temperatures(JsonElement e, string path = "")
  {
    if (e.ValueKind == JsonValueKind.Object) foreach (var p in e.EnumerateObject()) foreach (var t in Temperatures(p.Value, path + "." + p.Name)) yield return t;
    else if (e.ValueKind == JsonValueKind.Array) foreach (var item in e.EnumerateArray()) foreach (var t in Temperatures(item, path)) yield return t;
    else if (e.ValueKind == JsonValueKind.Number && path.Contains("gpu", StringComparison.OrdinalIgnoreCase) && (path.Contains("temp", StringComparison.OrdinalIgnoreCase) || path.Contains("hotspot", StringComparison.OrdinalIgnoreCase)) && e.TryGetDouble(out var value) && value > 0 && value < 150) yield return (path, value);
  }
}
