/*
 * Each test makes its own HelperProcess through Store or Uia, exchanges lines with Write and Read
 * or with Send, and disposes it, which ends a helper that is still running. Every request is one
 * written line and every reply one read line, so a helper that answers a line with nothing or with
 * several lines leaves later Reads out of step. Root is found once and serves both the helper
 * executables and the stub files.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

// Starts a built helper under Mono, as the desktop app does, and talks to it in JSON lines.
sealed class HelperProcess : IDisposable
{
    static readonly string Root = FindRoot();
    readonly Process _process;

    public HelperProcess(string exe, params (string Name, string Value)[] environment)
    {
        var start = new ProcessStartInfo("mono", Path.Combine(Root, exe))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        // The stand-ins' variables are cleared, so only what a test sets reaches the helper.
        foreach (var name in new[] { "STORE_STUB_CATALOG", "STORE_STUB_PACKAGE", "UIA_STUB_SCREEN" }) start.Environment[name] = "";
        // These are applied after the blanks, so a test's value for a stub variable replaces its
        // empty one.
        foreach (var (name, value) in environment) start.Environment[name] = value;
        _process = Process.Start(start)!;
    }

    public static string Stub(string name) => Path.Combine(Root, "stubs", name);

    public static HelperProcess Store(params (string, string)[] environment) => new HelperProcess("StoreHelper/bin/Debug/net48/StoreHelper.exe", environment);

    /// <summary>
    /// The UIA helper always gets stubs/screen.txt as its screen.
    /// </summary>
    public static HelperProcess Uia() => new HelperProcess("UiaHelper/bin/Debug/net48/UiaHelper.exe", ("UIA_STUB_SCREEN", Stub("screen.txt")));

    public void Write(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    public JsonElement Read()
    {
        // The 30-second wait turns a silent helper into a failed assertion instead of a hung test;
        // the line must hold one whole JSON document.
        var line = _process.StandardOutput.ReadLineAsync();
        Assert.True(line.Wait(TimeSpan.FromSeconds(30)), "the helper did not answer");
        return JsonDocument.Parse(line.Result!).RootElement;
    }

    public JsonElement Send(string line)
    {
        Write(line);
        return Read();
    }

    public int WaitForExit()
    {
        Assert.True(_process.WaitForExit(30000), "the helper did not exit");
        return _process.ExitCode;
    }

    public void Dispose()
    {
        // A helper never sent shutdown is still running here and is killed before its handle is
        // released.
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }

    static string FindRoot()
    {
        // Climbs parent directories from the test binary until one holds a stubs folder; with
        // none, GetDirectoryName reaches null and Path.Combine throws.
        var directory = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(directory, "stubs"))) directory = Path.GetDirectoryName(directory)!;
        return directory;
    }
}
