/*
 * Starts the built connector DLL through dotnet, each harness in its own temporary copy of the
 * sample folder, and talks to it over two loopback UDP sockets. Listener receives the telemetry
 * datagrams the connector sends to --port. Control sends JSON to the connector's --control-port
 * and reads any reply. Next filters datagrams until one matches or time runs out, EditState
 * changes state.json while the connector runs, and Dispose kills every started process before
 * deleting the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the built connector as a user does, against a copy of the sample stand-in folder, with a
/// datagram listener on a free loopback port.
/// </summary>
internal sealed class ConnectorHarness : IDisposable
{
    /// <summary>
    /// Both paths come from assembly metadata, and Metadata throws unless exactly one attribute has
    /// the key.
    /// </summary>
    internal static readonly string RepositoryRoot = Metadata("RepositoryRoot");
    internal static readonly string ConnectorDll = Path.Combine(Metadata("ConnectorDirectory"), "msfs_connector.dll");
    /// <summary>
    /// A new GUID per harness keeps each test's folder separate.
    /// </summary>
    internal readonly string StandIn = Path.Combine(Path.GetTempPath(), "msfs_connector_test_" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Port 0 lets the OS pick a free port, and Port reads back the one chosen.
    /// </summary>
    internal readonly UdpClient Listener = new(new IPEndPoint(IPAddress.Loopback, 0));
    internal readonly UdpClient Control = new(new IPEndPoint(IPAddress.Loopback, 0));
    /// <summary>
    /// The probe socket is closed before the connector binds this number, so the port is free when
    /// chosen but not held.
    /// </summary>
    internal readonly int ControlPort = FreePort();
    internal int Port => ((IPEndPoint)Listener.Client.LocalEndPoint!).Port;
    private readonly List<Process> _processes = [];
    private readonly StringBuilder _output = new();

    internal ConnectorHarness()
    {
        Directory.CreateDirectory(StandIn);
        foreach (var file in Directory.GetFiles(Path.Combine(RepositoryRoot, "stubs", "sample")))
            File.Copy(file, Path.Combine(StandIn, Path.GetFileName(file)));
    }

    internal string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>
    /// Meant for one-shot commands: no folder or ports are passed, and the returned text is stdout
    /// followed by stderr.
    /// </summary>
    internal static (int ExitCode, string Output) Run(params string[] args)
    {
        using var process = Process.Start(StartInfo(args))!;
        // stdout is read asynchronously while stderr is read to its end, so a full pipe on either
        // side cannot stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        // Fails the test if the process runs longer than 60 seconds.
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, output.Result + error);
    }

    internal Process Start(Dictionary<string, string>? environment = null, params string[] args)
    {
        // Every started connector sends to Listener, listens on ControlPort and runs at 5 Hz; any
        // extra args come after these.
        var info = StartInfo(["--port", Port.ToString(), "--control-port", ControlPort.ToString(), "--hz", "5", .. args]);
        info.Environment["SIMCONNECT_STANDIN_DIR"] = StandIn;
        // Caller values are applied after SIMCONNECT_STANDIN_DIR is set, so they can add to or
        // override it.
        foreach (var (name, value) in environment ?? new()) info.Environment[name] = value;
        var process = Process.Start(info)!;
        // These handlers run on other threads, so they append under the same lock that Output
        // takes.
        process.OutputDataReceived += (_, line) => { lock (_output) _output.AppendLine(line.Data); };
        process.ErrorDataReceived += (_, line) => { lock (_output) _output.AppendLine(line.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
        return process;
    }

    /// <summary>
    /// The next datagram that satisfies the condition, or a failure after the timeout.
    /// </summary>
    internal JsonObject Next(Func<JsonObject, bool> condition, double seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            // Each receive waits only for the time left, with a floor of 1 ms, because a timeout
            // of 0 would block forever.
            Listener.Client.ReceiveTimeout = (int)Math.Max(1, (deadline - DateTime.UtcNow).TotalMilliseconds);
            IPEndPoint? sender = null;
            try
            {
                var packet = JsonNode.Parse(Listener.Receive(ref sender))!.AsObject();
                // Datagrams that fail the condition are dropped, so later calls never see them.
                if (condition(packet)) return packet;
            }
            catch (SocketException) { break; }
        }
        // Reached when a receive times out; the connector's output so far is attached to the
        // failure.
        throw new Xunit.Sdk.XunitException("No matching datagram. Connector output:\n" + Output);
    }

    internal void Send(object command)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(command);
        Control.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, ControlPort));
    }

    /// <summary>
    /// An answer on the control port, or null when none comes within the time.
    /// </summary>
    internal JsonObject? Reply(double seconds)
    {
        // A timeout raises SocketException, which turns into null.
        Control.Client.ReceiveTimeout = (int)(seconds * 1000);
        IPEndPoint? sender = null;
        try { return JsonNode.Parse(Control.Receive(ref sender))!.AsObject(); }
        catch (SocketException) { return null; }
    }

    internal JsonObject RunwayResult(string icao)
    {
        var uuid = Guid.NewGuid().ToString();
        // Results are matched by request_uuid, since an earlier result can still be on packets;
        // the 25-second wait covers the capture.
        Send(new { request_uuid = uuid, icao, capture_stage = "arrival_context" });
        return Next(packet => packet["msfs_runway_geometry_diagnostics"]?["request_uuid"]?.GetValue<string>() == uuid, 25)
            ["msfs_runway_geometry_diagnostics"]!.AsObject();
    }

    /// <summary>
    /// Rewrites the stand-in's state in one step, as the simulator changes.
    /// </summary>
    internal void EditState(Action<JsonObject> edit)
    {
        var path = Path.Combine(StandIn, "state.json");
        var state = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        edit(state);
        // The new state is written to a temporary file in the same folder and then moved over
        // state.json, so a reader never sees a half-written file.
        File.WriteAllText(path + ".tmp", state.ToJsonString());
        File.Move(path + ".tmp", path, true);
    }

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            // Kill(true) ends the whole process tree, and the wait comes before Directory.Delete
            // removes the folder.
            if (!process.HasExited) process.Kill(true);
            process.WaitForExit();
            process.Dispose();
        }
        Listener.Dispose();
        Control.Dispose();
        Directory.Delete(StandIn, true);
    }

    private static ProcessStartInfo StartInfo(string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(ConnectorDll);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return info;
    }

    private static int FreePort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    private static string Metadata(string key) => typeof(ConnectorHarness).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(item => item.Key == key).Value!;
}
