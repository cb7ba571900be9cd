/*
 * Runs a helper process and exchanges one-line JSON requests and replies over its standard input
 * and output. The constructor starts it and sends its standard error lines to the log. Request
 * lets one call run at a time, tags each request with an increasing id and reads output lines
 * until the reply with that id arrives. TestPeer plays the other side of this exchange on the
 * console. Dispose closes the helper's input before releasing the process.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace MelmeMex;

public sealed class JsonProcess : IDisposable
{
    /// <summary>
    /// Held across the whole write-and-read exchange so that concurrent callers cannot interleave
    /// requests or take each other's replies.
    /// </summary>
    readonly SemaphoreSlim gate = new(1);
    readonly Process process;
    /// <summary>
    /// Last id issued. It only changes inside the gate, so ids start at 1 and rise by one per
    /// request.
    /// </summary>
    long next;
    /// <summary>
    /// A diagnostic loopback used to sanity-check the framing and UTF-8 handling
    /// without starting the real hardware helper.
    /// </summary>
    internal static void TestPeer()
    {
        for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
        {
            var request = Resources.Parse(line);
            var id = request.GetProperty("id").GetInt64();
            var command = request.GetProperty("cmd").GetString();
            Console.WriteLine(command == "fail"
                ? Resources.Json(new { id, ok = false, error = "Testowany błąd" })
                : Resources.Json(new { id, ok = true, data = new { message = "Zażółć gęślą" } }));
            // The shutdown reply is written before the loop stops.
            if (command == "shutdown") break;
        }
    }

    public JsonProcess(string path, params string[] args)
    {
        var start = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in args) start.ArgumentList.Add(argument);
        process = Process.Start(start) ?? throw new IOException("The hardware module could not be started.");
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) Resources.Log("GPU: " + e.Data); };
        // Standard error is drained asynchronously so that a full error pipe cannot stall the
        // helper while Request waits on standard output.
        process.BeginErrorReadLine();
    }

    public async Task<JsonElement> Request(string cmd, JsonElement args = default)
    {
        await gate.WaitAsync();
        try
        {
            if (process.HasExited) throw new IOException("The hardware module has exited.");
            var id = ++next;
            var request = new Dictionary<string, object?>();
            if (args.ValueKind == JsonValueKind.Object)
                foreach (var property in args.EnumerateObject())
                    if (property.Name is not ("id" or "cmd")) request[property.Name] = property.Value;
            request["id"] = id;
            request["cmd"] = cmd;
            await process.StandardInput.WriteLineAsync(Resources.Json(request));
            await process.StandardInput.FlushAsync();
            // Twenty seconds covers the whole wait, however many lines are skipped. On expiry the
            // pending read is cancelled.
            using var timeout = new CancellationTokenSource(20000);
            while (true)
            {
                var line = await process.StandardOutput.ReadLineAsync(timeout.Token);
                if (line == null) throw new IOException("The hardware module closed the connection.");
                JsonElement response;
                // A line that fails to parse is skipped rather than ending the request.
                try { response = Resources.Parse(line); } catch { continue; }
                // Replies with another id are discarded: a late answer 4 arriving while request 5
                // waits is read and dropped.
                if (response.ValueKind == JsonValueKind.Object && response.TryGetProperty("id", out var responseId) && responseId.ValueKind == JsonValueKind.Number && responseId.TryGetInt64(out var responseNumber) && responseNumber == id)
                {
                    if (!response.GetProperty("ok").GetBoolean())
                        throw new IOException(response.GetProperty("error").GetString());
                    // Cloning gives an element that does not depend on the lifetime of the parsed
                    // document.
                    return response.GetProperty("data").Clone();
                }
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public void Dispose()
    {
        // Closing input signals end of input to the helper. Errors are ignored so that the process
        // is still disposed.
        try { process.StandardInput.Close(); } catch { }
        process.Dispose();
    }
}
