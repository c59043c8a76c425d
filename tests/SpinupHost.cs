/*
 * Runs the spinup program the way a user does: Program's own Main, with the arguments typed,
 * against stubs/terraform first on PATH, HOME (and so ~/.spinup) in a fresh temporary folder and
 * dummy credentials for the four clouds. Spectre.Console output goes to a TestConsole, which can
 * also type a user's answers, and plain console output to a string. SPINUP_IP_SERVICE_URL points
 * at the given URL, by default at a closed local port, so no IP is found.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Lorvivio.Spinup.Cli.Commands;
using Lorvivio.Spinup.Core.Models;
using Spectre.Console;
using Spectre.Console.Testing;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Lorvivio.Spinup.Tests;

internal sealed class SpinupHost : IDisposable
{
    public static readonly string StubsDirectory = FindStubs();
    private static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH") ?? "";

    public string Home { get; } = Directory.CreateTempSubdirectory("spinup-test-").FullName;
    public TestConsole Console { get; } = new();
    public StringWriter PlainOutput { get; } = new();

    public SpinupHost(string ipServiceUrl = "http://127.0.0.1:9/")
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("PATH", StubsDirectory + Path.PathSeparator + OriginalPath);
        Environment.SetEnvironmentVariable("SPINUP_IP_SERVICE_URL", ipServiceUrl);
        foreach (var name in new[] { "AWS_ACCESS_KEY_ID", "AWS_SECRET_ACCESS_KEY", "ARM_CLIENT_ID", "ARM_CLIENT_SECRET",
                     "ARM_SUBSCRIPTION_ID", "ARM_TENANT_ID", "DIGITALOCEAN_TOKEN" })
        {
            Environment.SetEnvironmentVariable(name, "dummy");
        }
        Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", "/dev/null");
        Environment.SetEnvironmentVariable("GOOGLE_CLOUD_PROJECT", "demo-project");
        Console.Profile.Width = 200;
        AnsiConsole.Console = Console;
        System.Console.SetOut(PlainOutput);
    }

    /// <summary>Everything the run printed, Spectre and plain.</summary>
    public string Output => Console.Output + PlainOutput;

    public async Task<int> RunAsync(params string[] args)
    {
        var main = typeof(ProvisionCommand).Assembly.GetType("Lorvivio.Spinup.Cli.Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        return await (Task<int>)main.Invoke(null, [args])!;
    }

    public string Workspace(string name) => Path.Combine(Home, ".spinup", "workspaces", name);

    public string MainTf(string name) => File.ReadAllText(Path.Combine(Workspace(name), "main.tf"));

    public List<WorkspaceInfo> Index()
    {
        var file = Path.Combine(Home, ".spinup", "workspaces.json");
        return File.Exists(file) ? JsonSerializer.Deserialize<List<WorkspaceInfo>>(File.ReadAllText(file))! : [];
    }

    public Dictionary<string, StackInfo> Stacks()
    {
        var file = Path.Combine(Home, ".spinup", "stacks.json");
        return File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, StackInfo>>(File.ReadAllText(file))! : [];
    }

    public void Dispose()
    {
        System.Console.SetOut(new StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
        Directory.Delete(Home, recursive: true);
    }

    /// <summary>Starts stubs/ip-echo on a free local port; disposing stops it.</summary>
    public static (Process Process, string Url) StartIpEcho()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var process = Process.Start("python3", [Path.Combine(StubsDirectory, "ip-echo"), port.ToString()]);
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                break;
            }
            catch (SocketException)
            {
                Thread.Sleep(50);
            }
        }
        return (process, $"http://127.0.0.1:{port}/");
    }

    private static string FindStubs()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var stubs = Path.Combine(dir.FullName, "stubs");
            if (File.Exists(Path.Combine(stubs, "terraform"))) return stubs;
        }
        throw new DirectoryNotFoundException("stubs/ not found above the test folder");
    }
}
