using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace MelmeMex;

public static class Resources
{
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelmeMex");
    public static bool IsAdmin { get { using var id = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); } }
    public static string Json(object? value) => JsonSerializer.Serialize(value);
    /// <summary>
    /// Clone keeps the element usable after the parsed document is disposed.
    /// </summary>
    public static JsonElement Parse(string json) { using var document = JsonDocument.Parse(json); return document.RootElement.Clone(); }
    /// <summary>
    /// Logging never throws: it runs inside error handlers and on the helper's output thread.
    /// </summary>
    public static void Log(string message) { try { Directory.CreateDirectory(Root); File.AppendAllText(Path.Combine(Root, "log.txt"), DateTime.Now.ToString("O") + " " + message + Environment.NewLine); } catch { } }
    public static string Read(string name)
    {
        using var stream = typeof(Resources).Assembly.GetManifestResourceStream("MelmeMex." + name) ?? throw new IOException("Missing resource: " + name);
        return new StreamReader(stream).ReadToEnd();
    }
    /// <summary>
    /// Runs the embedded Data/&lt;name&gt;.ps1 in Windows PowerShell. The preamble hands args over as JSON
    /// in $Arguments, makes every error terminating and turns it into a message on stderr with exit
    /// code 1. The script prints one JSON value; printing nothing means null.
    /// </summary>
    public static JsonElement PS(string name, object? args)
    {
        var script = Path.Combine(Path.GetTempPath(), "MelmeMex-" + Guid.NewGuid().ToString("N") + ".ps1");
        File.WriteAllText(script, "$ErrorActionPreference='Stop'\n[Console]::OutputEncoding=[Text.UTF8Encoding]::new($false)\ntrap { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }\n$Arguments=$env:MELMEMEX_ARGS|ConvertFrom-Json\n" + Read("Data." + name + ".ps1"), new UTF8Encoding(true));
        try
        {
            var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script }) start.ArgumentList.Add(argument);
            start.Environment["MELMEMEX_ARGS"] = Json(args);
            using var process = Process.Start(start) ?? throw new IOException("PowerShell could not be started.");
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new IOException(error.Result.Trim() is { Length: > 0 } text ? text : name + " failed with code " + process.ExitCode + ".");
            return Parse(output.Length > 0 ? output : "null");
        }
        finally { File.Delete(script); }
    }
}
