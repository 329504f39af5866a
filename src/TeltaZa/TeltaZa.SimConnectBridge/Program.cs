using System.Text.Json;

namespace TeltaZa.SimConnectBridge;

internal static partial class Program
{
    private static void PrintState(SimConnectService bridge)
    {
        object payload = bridge.IsConnected && bridge.LatestSample is not null
            ? new { connected = true, data = bridge.LatestSample }
            : new { connected = false };

        Console.WriteLine(JsonSerializer.Serialize(payload, JsonOptions));
        Console.Out.Flush();
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
