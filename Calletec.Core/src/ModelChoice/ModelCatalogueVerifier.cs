/*
 * Decides whether a catalogue body and its detached signature may be used, and returns either the
 * parsed catalogue or the first refusal it meets. The checks run in a fixed order: missing keys,
 * size, signature, parsing, then sequence. Bytes are parsed only after a trusted key has verified
 * them. The caller's highest accepted sequence keeps an older signed catalogue from replacing a
 * newer one.
 */
using System;
using System.Collections.Generic;

using Calletec.Core.Licensing.Ed25519;

namespace Calletec.Core.ModelChoice;

// The verifier answers one question: may this catalogue mutate a user's choice. Signature → size
// → parse → roll-back. A refusal is only proof; the catalogue is data, not a right, and there is
// no network operation here in any case.
public static class ModelCatalogueVerifier
{
    // An attacker-controlled blob never reaches the JSON parser.
    public const int MaxCatalogueBytes = 1024 * 1024;

    public static CatalogueDecision Verify(
        ReadOnlyMemory<byte> body,
        ReadOnlySpan<byte> signature,
        IReadOnlyList<byte[]> trustedKeys,
        long highestSequence,
        IEd25519SignatureAlgorithm ed25519)
    {
        ArgumentNullException.ThrowIfNull(trustedKeys);
        ArgumentNullException.ThrowIfNull(ed25519);

        // With no keys nothing could ever verify, so the build reports itself as unconfigured
        // rather than blaming the signature.
        if (trustedKeys.Count == 0)
        {
            return new(null, CatalogueRefusal.NotConfigured,
                "no model-catalogue public key is embedded in this build");
        }

        if (body.Length > MaxCatalogueBytes)
        {
            return new(null, CatalogueRefusal.TooLarge,
                $"catalogue is {body.Length} bytes; the limit is {MaxCatalogueBytes}");
        }

        var signed = false;
        // Any one trusted key is enough; keys are tried in list order and the loop stops at the
        // first match.
        foreach (var key in trustedKeys)
        {
            if (ed25519.Verify(body.Span, signature, key))
            {
                signed = true;
                break;
            }
        }

        if (!signed)
        {
            return new(null, CatalogueRefusal.BadSignature,
                "the signature does not verify against any embedded key");
        }

        ModelCatalogue catalogue;
        try
        {
            catalogue = ModelCatalogueJson.ParseCatalogue(body);
        }
        catch (ModelCatalogueFormatException e)
        {
            return new(null, CatalogueRefusal.Malformed, e.Message);
        }

        // Equal sequences pass: with highestSequence 7, a catalogue at 7 is accepted again and one
        // at 6 is refused.
        if (catalogue.Sequence < highestSequence)
        {
            return new(null, CatalogueRefusal.Rollback,
                $"catalogue sequence {catalogue.Sequence} is older than {highestSequence}, the highest accepted");
        }

        return new(catalogue, null);
    }
}
