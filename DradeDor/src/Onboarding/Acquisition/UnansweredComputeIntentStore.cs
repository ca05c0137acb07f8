/*
 * Keeps the compute intent in memory only, starting from the type's default value, and raises
 * Changed on every Save.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Models;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;
using Calletec.Infrastructure.Pipeline;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>
/// A compute intent store with nothing on file: it holds the reach in memory
/// and announces each save.
/// </summary>
public sealed class UnansweredComputeIntentStore : IComputeIntentStore
{
    /// <summary>
    /// Starts at default(ComputeIntent) until the first Save.
    /// </summary>
    private ComputeIntent _current;

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <summary>The current reach.</summary>
    public ComputeIntent Current => _current;

    /// <summary>Records the reach and announces what the cards are built from.</summary>
    public void Save(ComputeIntent intent)
    {
        // Changed fires synchronously after the store, even when the intent is unchanged, so
        // handlers reading Current see the new value.
        _current = intent;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
