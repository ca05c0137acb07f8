namespace Calletec.Core.Licensing;

/// <summary>
/// 自マシンフリーティアの有効/無効入力。
/// </summary>
/// <param name="Enabled">自マシンフリーティアとして検証するか。</param>
public sealed record OwnMachineFreeTier(bool Enabled)
{
    /// <summary>自マシンフリーティア検証を有効にする。</summary>
    public static OwnMachineFreeTier On { get; } = new(true);

    /// <summary>自マシンフリーティア検証を行わない。</summary>
    public static OwnMachineFreeTier Off { get; } = new(false);
}
