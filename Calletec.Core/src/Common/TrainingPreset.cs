using System.Text.Json.Serialization;

namespace Calletec.Core.Common;

/// <summary>
/// Which training preset a hardware profile brings.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<TrainingPreset>))]
public enum TrainingPreset { Fast, Balanced, HighFidelity, Proof, TwoEpochs }
