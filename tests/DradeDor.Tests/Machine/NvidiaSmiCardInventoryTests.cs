/*
 * Feeds NvidiaSmiCardInventory fixed query results through a shim that returns the same result for
 * both queries. The first test checks that a comma-separated card line is read into the card's
 * name, total and free memory and driver version. The second checks that a nonzero exit code
 * yields no cards even when the output holds a line.
 */
using Calletec.Infrastructure.Hardware;
using DradeDor.Sections.Machine;

namespace DradeDor.Tests.Machine;

public sealed class NvidiaSmiCardInventoryTests
{
    private sealed class Shim(NvidiaSmiResult result) : INvidiaSmiShim
    {
        public Task<NvidiaSmiResult> QueryAsync(CancellationToken cancellationToken = default) => Task.FromResult(result);

        public Task<NvidiaSmiResult> QueryUtilizationAsync(CancellationToken cancellationToken = default) => Task.FromResult(result);
    }

    [Fact]
    public async Task The_card_query_is_read_into_the_machines_cards()
    {
        // The card query's fields, in order, as the stand-in prints them.
        var output = "0, NVIDIA GeForce RTX 4070 (stand-in), 12282, 1024, 11258, 8.9, Disabled, 555.42.06, 00000000:01:00.0\n";
        // Exit code 0, the card line as output, and an empty error text.
        var inventory = new NvidiaSmiCardInventory(new Shim(new NvidiaSmiResult(NvidiaSmiOutcome.Answered, 0, output, "")));

        var card = Assert.Single(await inventory.ReadAsync());

        Assert.Equal("NVIDIA GeForce RTX 4070 (stand-in)", card.Name);
        Assert.Equal(12282, card.TotalMb);
        Assert.Equal(11258, card.FreeMb);
        Assert.Equal("555.42.06", card.DriverVersion);
    }

    [Fact]
    public async Task A_query_that_fails_gives_no_cards()
    {
        // Answered, but with exit code 9 and an error text. The exit code alone must drop the card
        // line that is present in the output.
        var inventory = new NvidiaSmiCardInventory(new Shim(new NvidiaSmiResult(NvidiaSmiOutcome.Answered, 9, "0, Card, 100, 1, 99\n", "failed")));

        Assert.Empty(await inventory.ReadAsync());
    }
}
