/*
 * Runs the console bridge on one STA thread: a one-second timer reconnects when needed, requests
 * an update and prints the state as one JSON line, and disconnects also print at once.
 */
using System.Text.Json;
using System.Windows.Forms;

namespace TeltaZa.SimConnectBridge;

internal static partial class Program
{
    [STAThread]
    private static void Main()
    {
        using var bridge = new SimConnectService();
        using var window = new HiddenMessageWindow(bridge);
        bridge.Disconnected += () => PrintState(bridge);
        using var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        timer.Tick += (_, _) =>
        {
            if (!bridge.IsConnected)
                bridge.TryConnect(window.Handle);
            bridge.RequestUpdate();
            PrintState(bridge);
        };
        timer.Start();
        Application.Run(window);
    }

    private static void PrintState(SimConnectService bridge)
    {
        // Reports connected only when a sample exists, so a new connection prints connected false
        // until its first sample arrives.
        object payload = bridge.IsConnected && bridge.LatestSample is not null
            ? new { connected = true, data = bridge.LatestSample }
            : new { connected = false };

        Console.WriteLine(JsonSerializer.Serialize(payload, JsonOptions));
        Console.Out.Flush();
    }

    /// <summary>
    /// Web defaults make property names camelCase in the output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
