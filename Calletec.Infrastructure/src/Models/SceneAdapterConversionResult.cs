/*
 * Immutable outcome of an adapter conversion, including its output path and hash.
 */
namespace Calletec.Infrastructure.Models;

public sealed record SceneAdapterConversionResult(
    string DestinationPath,
    SceneAdapterConversionState State,
    int Modules,
    string Sha256);
