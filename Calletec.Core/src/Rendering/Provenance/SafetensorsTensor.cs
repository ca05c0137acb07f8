namespace Calletec.Core.Rendering.Provenance;

/// <summary>
/// One tensor a .safetensors file declares in its header.
///
/// The offsets are relative to the END of that header, never to the start of the
/// file, and a 0-length tensor has Begin == End.
/// </summary>
public sealed record SafetensorsTensor(string Name, string DataType, long Begin, long End);
