using CALVATOR.CommonContracts;
using CALVATOR.Models;
using CALVATOR.Network;
using Microsoft.Extensions.Logging;

namespace CALVATOR.Tests;

public class NetworkConfigProviderTests : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"calvator-{Guid.NewGuid():N}.json");

    public void Dispose() => File.Delete(_file);

    [Fact]
    public void SavedSettingsAreLoadedOnTheNextStart()
    {
        var saved = new NetworkConfig { GatewayType = GatewayType.Kvaser, Protocol = Protocol.CanOpen, BaudRate = BaudRate.Baud125K, Channel = 2, Address = 0x7F };
        new NetworkConfigProvider(_file, new TestLogger<NetworkConfigProvider>()).Save(saved);

        var next = new NetworkConfigProvider(_file, new TestLogger<NetworkConfigProvider>());

        Assert.Equal(saved, next.Current);
    }

    [Fact]
    public void ASettingsFileThatIsNotJsonKeepsTheDefaultsAndLogsTheError()
    {
        File.WriteAllText(_file, "this is not json");
        var logger = new TestLogger<NetworkConfigProvider>();

        var provider = new NetworkConfigProvider(_file, logger);

        Assert.Equal(new NetworkConfig { GatewayType = GatewayType.Peak, Protocol = Protocol.J1939, BaudRate = BaudRate.Baud250K }, provider.Current);
        Assert.Contains(logger.Entries, e => e.Level == LogLevel.Error);
    }
}
