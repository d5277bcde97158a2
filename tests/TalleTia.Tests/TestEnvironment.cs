using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging.Abstractions;
using TalleTia.Infrastructure.Database;

// Tests share the data folder, the stand-in client processes (force stop kills them all by
// name) and the App's service provider, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalleTia.Tests;

/// <summary>
/// Points the app data folder (XDG_CONFIG_HOME) and the temp folder at a fresh directory before any
/// test runs, so nothing touches the real user's files.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Root = Directory.CreateTempSubdirectory("talletia-tests-").FullName;
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Directory.CreateDirectory(Path.Combine(Root, "tmp"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Root, "tmp"));
    }

    public static async Task<DatabaseInitializer> NewDatabaseAsync()
    {
        var db = new DatabaseInitializer(Path.Combine(Root, Guid.NewGuid().ToString("N") + ".db"),
            NullLogger<DatabaseInitializer>.Instance);
        await db.InitializeAsync();
        return db;
    }

    /// <summary>Path of a stand-in in the repository's stubs/ folder.</summary>
    public static string Stub(string name)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "stubs", name);
            if (File.Exists(candidate)) return candidate;
        }
        throw new FileNotFoundException("stub not found", name);
    }

    /// <summary>Starts a stand-in server from stubs/ and returns it with the URL it prints.</summary>
    public static (System.Diagnostics.Process Process, string Url) StartServer(string stub, params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(Stub(stub)) { RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var process = System.Diagnostics.Process.Start(psi)!;
        var line = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException(stub + " did not start");
        return (process, line["listening on ".Length..]);
    }

    public static async Task WaitUntilAsync(Func<bool> condition, int timeoutMs = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met");
            await Task.Delay(50);
        }
    }
}
