/*
 * Runs Gpu.Guard in this process over a line-based JSON protocol: each request is one object with
 * an id and a cmd, and each reply is one line carrying the same id, ok, and data or error.
 * GuardSession replaces the console with anonymous pipes, so Guard reads requests from one pipe
 * and writes replies to the other; Dispose restores the console. The tests cover the command set,
 * refusal of a helper whose hash differs, and the supervisor resetting the GPU on overheating.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using MelmeMex;
using Xunit;

/// <summary>
/// Gpu.Guard run in this process, with console input and output redirected to pipes and this
/// process as its parent; it starts the stand-in helper from tools/.
/// </summary>
sealed class GuardSession : IDisposable
{
    readonly TextReader consoleIn = Console.In; readonly TextWriter consoleOut = Console.Out;
    readonly AnonymousPipeServerStream input = new(PipeDirection.Out), output = new(PipeDirection.In);
    readonly StreamWriter requests; readonly StreamReader replies;
    public readonly Task<int> Guard;
    /// <summary>
    /// The last request id sent; Send checks that each reply carries it, which pairs replies to
    /// requests one to one.
    /// </summary>
    long next;
    public GuardSession()
    {
        Console.SetIn(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, input.ClientSafePipeHandle)));
        // AutoFlush sends each reply line as soon as Guard writes it; a buffered writer could
        // leave Send blocked in ReadLine.
        Console.SetOut(new StreamWriter(new AnonymousPipeClientStream(PipeDirection.Out, output.ClientSafePipeHandle)) { AutoFlush = true });
        requests = new StreamWriter(input) { AutoFlush = true }; replies = new StreamReader(output);
        Guard = Task.Run(() => Gpu.Guard(Environment.ProcessId));
    }
    /// <summary>
    /// The reply's data, or the guard's error as an IOException.
    /// </summary>
    public JsonElement Send(string cmd, object? args = null)
    {
        // The fields of args become request fields, and id and cmd are then set over any fields
        // with the same names.
        var request = JsonSerializer.SerializeToNode(args ?? new { })!.AsObject();
        request["id"] = ++next; request["cmd"] = cmd;
        requests.WriteLine(request.ToJsonString());
        // A closed pipe makes ReadLine return null, which is reported as an IOException instead of
        // a parse error.
        var reply = Resources.Parse(replies.ReadLine() ?? throw new IOException("The guard closed its output."));
        Assert.Equal(next, reply.GetProperty("id").GetInt64());
        return reply.GetProperty("ok").GetBoolean() ? reply.GetProperty("data") : throw new IOException(reply.GetProperty("error").GetString());
    }
    public void Dispose()
    {
        // Closing the request pipe ends Guard's input. Waiting up to ten seconds before restoring
        // the console, and disposing output last, lets Guard finish writing to the pipe.
        input.Dispose();
        Guard.Wait(10000);
        Console.SetIn(consoleIn); Console.SetOut(consoleOut);
        output.Dispose();
    }
}

public class GpuTests
{
    [Fact]
    public void TheGuardRunsTheOverclockerThroughTheHelper()
    {
        using var session = new GuardSession();
        var caps = session.Send("caps");
        Assert.True(caps.GetProperty("supported").GetBoolean());
        var state = session.Send("snapshot");
        Assert.False(state.GetProperty("active").GetBoolean());
        var applied = session.Send("apply", new { coreOffsetMhz = 100, memOffsetMhz = 500, powerPercent = 110 });
        Assert.Equal(1900, applied.GetProperty("gpu").GetProperty("coreClockMhz").GetInt32());
        // An offset of 400 is refused with an error naming the field, and the session stays usable
        // afterwards.
        Assert.Contains("coreOffsetMhz", Assert.Throws<IOException>(() => session.Send("apply", new { coreOffsetMhz = 400, memOffsetMhz = 0, powerPercent = 100 })).Message);
        Assert.Equal(70, session.Send("fan", new { percent = 70 }).GetProperty("gpu").GetProperty("fanPercent").GetInt32());
        // With 71.6 °C between the (60, 50) and (80, 100) points, a straight line gives 50 + 11.6
        // / 20 × 50 = 79.
        var curve = session.Send("curve", new { points = new[] { new { temp = 40, percent = 30 }, new { temp = 60, percent = 50 }, new { temp = 80, percent = 100 } } });
        // The first speed follows the hottest reading (71.6 °C hotspot) on the curve: 79 %.
        Assert.Equal(79, curve.GetProperty("percent").GetInt32());
        Assert.True(session.Send("snapshot").GetProperty("active").GetBoolean());
        var reset = session.Send("reset").GetProperty("gpu");
        Assert.Equal(0, reset.GetProperty("coreOffsetMhz").GetInt32());
        Assert.True(reset.GetProperty("fanAuto").GetBoolean());
        Assert.False(session.Send("snapshot").GetProperty("active").GetBoolean());
        Assert.True(session.Send("stop").GetBoolean());
        Assert.Equal(0, session.Guard.Result);
    }

    [Fact]
    public void AHelperWithAnotherHashIsRefused()
    {
        var helper = Path.Combine(AppContext.BaseDirectory, "tools", "OverclockerBridge.exe");
        var original = File.ReadAllBytes(helper);
        try
        {
            // Appending a byte changes the helper's hash; the finally block writes the saved bytes
            // back for later tests.
            File.AppendAllText(helper, "\n");
            using var session = new GuardSession();
            Assert.Contains("does not match", Assert.Throws<IOException>(() => session.Send("caps")).Message);
            Assert.True(session.Send("stop").GetBoolean());
        }
        finally { File.WriteAllBytes(helper, original); }
    }

    [Fact]
    public void TheSupervisorRestoresFactorySettingsWhenTheGpuOverheats()
    {
        using var session = new GuardSession();
        session.Send("fan", new { percent = 40 });
        // At most load with the fan held at 40 % the simulated GPU reaches 94.8 °C, past the 85 °C limit.
        session.Send("apply", new { coreOffsetMhz = 250, memOffsetMhz = 1500, powerPercent = 125 });
        var state = session.Send("snapshot");
        // Polls up to 40 times, 200 ms apart (about eight seconds), until the supervisor clears
        // active.
        for (int i = 0; i < 40 && state.GetProperty("active").GetBoolean(); i++) { Thread.Sleep(200); state = session.Send("snapshot"); }
        Assert.False(state.GetProperty("active").GetBoolean());
        // After the trip, lastError mentions temperature, the core offset is back at 0 and the
        // reading is under the limit.
        Assert.Contains("temperature", state.GetProperty("lastError").GetString());
        Assert.Equal(0, state.GetProperty("snapshot").GetProperty("gpu").GetProperty("coreOffsetMhz").GetInt32());
        Assert.True(state.GetProperty("snapshot").GetProperty("gpu").GetProperty("tempC").GetDouble() < 85);
        session.Send("stop");
    }
}
