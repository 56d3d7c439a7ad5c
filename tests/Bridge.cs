/*
 * Runs the bridge as a child dotnet process, keeps its first output line and first error line,
 * connects to it over loopback TCP and stops it with an interrupt. Start must run before Connect,
 * which takes the port from the error line.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

sealed class Bridge : IDisposable
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    readonly Process _process;
    public string? Ready, Advertising;

    Bridge(string port) => _process = Process.Start(new ProcessStartInfo("dotnet", ["Bridge.dll", "--port", port])
    {
        WorkingDirectory = AppContext.BaseDirectory,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
    })!;

    public static async Task<Bridge> Start(string port)
    {
        var bridge = new Bridge(port);
        bridge.Ready = await bridge._process.StandardOutput.ReadLineAsync().WaitAsync(Timeout);
        bridge.Advertising = await bridge._process.StandardError.ReadLineAsync().WaitAsync(Timeout);
        return bridge;
    }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public TcpClient Connect() => new("127.0.0.1", int.Parse(Advertising!.Split(' ', ':')[4]));

    public async Task<(int ExitCode, string Errors)> Stop()
    {
        // Signal 2 is SIGINT, the signal Ctrl+C sends, so the bridge can shut down by itself.
        kill(_process.Id, 2);
        await _process.WaitForExitAsync().WaitAsync(Timeout);
        return (_process.ExitCode, await _process.StandardError.ReadToEndAsync());
    }

    public void Dispose() => _process.Kill();

    [DllImport("libc")]
    static extern int kill(int pid, int signal);
}
