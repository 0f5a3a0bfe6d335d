/*
 * Checks that NetworkConfigProvider reads back what it saved, and that when the settings file is
 * not JSON, cannot be written or cannot be read, it keeps its defaults and logs an error. Each
 * test instance gets its own temp file path, which Dispose removes.
 */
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

        // Passes only if NetworkConfig compares by value, since saved and next.Current are
        // separate objects after the round trip through the file.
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

    [Fact]
    public void ASettingsFileThatCannotBeWrittenOrReadIsLoggedAndTheDefaultsStay()
    {
        var logger = new TestLogger<NetworkConfigProvider>();
        // Nothing exists at _file yet, so the folders along this path are missing and Save cannot
        // write; exactly one error is logged between construction and Save.
        new NetworkConfigProvider(Path.Combine(_file, "missing", "settings.json"), logger).Save(new NetworkConfig { Channel = 1 });
        Assert.Single(logger.Entries, e => e.Level == LogLevel.Error);

        File.WriteAllText(_file, "{\"Channel\": 1}");
        // FileShare.None holds the file open exclusively, so the provider's read fails while this
        // block lasts.
        using (new FileStream(_file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var provider = new NetworkConfigProvider(_file, logger);

            Assert.Equal(0U, provider.Current.Channel);
            // The logger is shared with the step above, so the count is cumulative: one error from
            // there plus one from this failed read.
            Assert.Equal(2, logger.Entries.Count(e => e.Level == LogLevel.Error));
        }
    }
}
