/*
 * Checks the signed model catalogue and the policy that decides whether to offer a newer model
 * recipe. The signature tests sign a freshly written catalogue with a key derived from a test
 * seed, then vary the signature, the key list and the last accepted sequence. The decision tests
 * build inputs around one recommended recipe and read back the status and any hold.
 */
using Calletec.Core.Licensing.Ed25519;
using Calletec.Core.ModelChoice;

namespace Calletec.Core.Tests;

public class ModelChoiceTests
{
    private static readonly BouncyCastleEd25519SignatureAlgorithm Ed25519 = new();

    // A throwaway key made for the test only; it verifies nothing shipped.
    private static readonly byte[] Seed = System.Security.Cryptography.SHA256.HashData("catalogue test seed"u8);

    /// <summary>
    /// Writes a catalogue with no recipes and no recommendations, so only the sequence number
    /// differs between bodies.
    /// </summary>
    private static byte[] Catalogue(long sequence) => ModelCatalogueJson.WriteCatalogue(
        new ModelCatalogue(ModelCatalogueJson.SchemaVersion, sequence, DateTimeOffset.Parse("2026-11-22T00:00:00Z"),
            [], new Dictionary<string, string>()));

    [Fact]
    public void Verifier_accepts_a_signed_catalogue_and_refuses_a_bad_signature_and_a_rollback()
    {
        var key = Ed25519.DerivePublicKey(Seed);
        var body = Catalogue(7);
        var signature = Ed25519.Sign(body, Seed);

        // Sequence 7 against a last seen 7 is accepted. Flipping one bit of the signature is
        // refused as a bad signature, and a last seen of 8 makes sequence 7 a rollback.
        Assert.True(ModelCatalogueVerifier.Verify(body, signature, [key], 7, Ed25519).Accepted);

        var forged = (byte[])signature.Clone();
        forged[0] ^= 1;
        Assert.Equal(CatalogueRefusal.BadSignature, ModelCatalogueVerifier.Verify(body, forged, [key], 0, Ed25519).Refusal);

        Assert.Equal(CatalogueRefusal.Rollback, ModelCatalogueVerifier.Verify(body, signature, [key], 8, Ed25519).Refusal);
    }

    /// <summary>
    /// With an empty key list the verifier refuses with NotConfigured.
    /// </summary>
    [Fact]
    public void Verifier_refuses_without_an_embedded_key()
        => Assert.Equal(CatalogueRefusal.NotConfigured,
            ModelCatalogueVerifier.Verify(Catalogue(1), new byte[64], [], 0, Ed25519).Refusal);

    [Fact]
    public void IsPublicKey_accepts_a_derived_key_and_rejects_other_lengths()
    {
        // A key derived from the seed is accepted, and a 31-byte array is not.
        Assert.True(BouncyCastleEd25519SignatureAlgorithm.IsPublicKey(Ed25519.DerivePublicKey(Seed)));
        Assert.False(BouncyCastleEd25519SignatureAlgorithm.IsPublicKey(new byte[31]));
    }

    /// <summary>
    /// Every input asks for the voice family. The shipped voice recipe is the only shipped one, the
    /// app version is 1.0.0, and the catalogue recommends whatever recipe is passed in.
    /// </summary>
    private static ModelChoiceInputs Inputs(ModelRecipe recommended, bool optedIn = true, int? vram = null,
        IReadOnlyList<ModelRecipe>? installed = null)
        => new("voice", optedIn,
            new ModelCatalogue(1, 2, DateTimeOffset.UnixEpoch, [recommended],
                new Dictionary<string, string> { ["voice"] = recommended.Key }),
            [ShippedModelChoice.Voice], installed ?? [], null, new Version(1, 0, 0), vram);

    private static readonly ModelRecipe Newer = ShippedModelChoice.Voice with { Key = "qwen3-tts-next", Shipped = false, GpuNeedMb = 7000 };

    [Fact]
    public void Decide_offers_a_newer_recommended_recipe_for_download()
    {
        // The recommended recipe is not among the installed ones, so it must be downloaded. When
        // it is installed, the next test expects a switch instead.
        var choice = ModelChoicePolicy.Decide(Inputs(Newer), ShippedModelChoice.Families());
        Assert.Equal(ModelChoiceStatus.ReadyToDownload, choice.Status);
        Assert.Equal("qwen3-tts-next", choice.Recommended?.Key);
    }

    [Fact]
    public void Decide_switches_without_download_when_the_content_is_installed()
        => Assert.Equal(ModelChoiceStatus.ReadyToSwitch,
            ModelChoicePolicy.Decide(Inputs(Newer, installed: [Newer]), ShippedModelChoice.Families()).Status);

    /// <summary>
    /// With 6000 MB against the recipe's 7000 MB need, it is held as not fitting the GPU. When the
    /// owner has not opted in, nothing is offered and there is no hold.
    /// </summary>
    [Theory]
    [InlineData(false, null, ModelChoiceStatus.NotOptedIn, null)]
    [InlineData(true, 6000, ModelChoiceStatus.Held, ModelChoiceHold.DoesNotFitGpu)]
    public void Decide_holds_back_or_leaves_alone(bool optedIn, int? vram, ModelChoiceStatus status, ModelChoiceHold? hold)
    {
        var choice = ModelChoicePolicy.Decide(Inputs(Newer, optedIn, vram), ShippedModelChoice.Families());
        Assert.Equal(status, choice.Status);
        Assert.Equal(hold, choice.Hold);
    }

    [Fact]
    public void Decide_holds_a_recipe_that_needs_a_newer_app()
    {
        // A minimum app version of 9 is above the 1.0.0 in the inputs.
        var choice = ModelChoicePolicy.Decide(Inputs(Newer with { MinAppVersion = new Version(9, 0, 0) }),
            ShippedModelChoice.Families());
        Assert.Equal(ModelChoiceHold.NeedsNewerCalletec, choice.Hold);
    }

    [Fact]
    public void Decide_holds_a_reused_key_with_other_content()
    {
        // This recipe has the same key as the shipped voice recipe but one file fewer, so it is
        // held as a reused key.
        var reused = ShippedModelChoice.Voice with { Files = ShippedModelChoice.Voice.Files.Skip(1).ToArray(), Shipped = false };
        Assert.Equal(ModelChoiceHold.KeyReused, ModelChoicePolicy.Decide(Inputs(reused), ShippedModelChoice.Families()).Hold);
    }
}
