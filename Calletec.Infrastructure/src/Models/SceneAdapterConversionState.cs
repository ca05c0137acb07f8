namespace Calletec.Infrastructure.Models;

public enum SceneAdapterConversionState
{
    /// <summary>
    /// Converted means the conversion ran now rather than being found already done.
    /// </summary>
    Converted,

    /// <summary>An exact verified intermediate already contains this adapter.</summary>
    AlreadyConverted
}
