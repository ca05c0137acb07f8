/*
 * Checks how the byte size of a render's likeness is found: a shipped likeness's size is read from
 * its wire parameters, a local checkpoint from the file's length, and a missing, blank or absent
 * path counts as zero.
 */
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.Transfer;

namespace Calletec.Infrastructure.Tests;

public sealed class RentedLikenessSizingTests
{
    private static JobRequest Render(Dictionary<string, string> parameters) =>
        new("render") { Parameters = parameters };

    [Fact]
    public void A_shipped_likeness_is_sized_from_its_wire_parameters_before_any_local_checkpoint()
    {
        // A real 10-byte file, so a size of 10 can only come from reading the file.
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, new byte[10]);
            var shipped = RenderShipmentParameters.With(
                new Dictionary<string, string> { ["checkpoint"] = path },
                new ShippedLikeness("sets/a/abc", "abc", 4096, "likeness.safetensors"));

            // Both parameter sets point at the same 10-byte checkpoint, but shipment parameters
            // win, giving the shipped 4096.
            Assert.Equal(4096, RentedSubmissionEstimate.LikenessBytesOf(Render(new(shipped))));
            Assert.Equal(10, RentedSubmissionEstimate.LikenessBytesOf(Render(new() { ["checkpoint"] = path })));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// None of these names a file that exists, and each is expected to give 0 rather than throw.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("no/such/likeness.safetensors")]
    public void An_unsized_likeness_counts_as_zero_bytes(string? checkpoint)
    {
        var parameters = new Dictionary<string, string>();
        if (checkpoint is not null) parameters["checkpoint"] = checkpoint;
        Assert.Equal(0, RentedSubmissionEstimate.LikenessBytesOf(Render(parameters)));
    }
}
