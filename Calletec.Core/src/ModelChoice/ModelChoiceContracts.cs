/*
 * Refusals for a model catalogue, reasons a model choice is held, the overall choice status, the
 * two model feature names, and the kinds of recipe setting.
 */
namespace Calletec.Core.ModelChoice;

public enum CatalogueRefusal
{
    NotConfigured,
    TooLarge,
    BadSignature,
    Malformed,
    Rollback,
}

public enum ModelChoiceHold
{
    NeedsNewerCalletec,
    UnknownFamily,
    InvalidRecipe,
    LicenceNotAllowed,
    DoesNotFitGpu,
    KeyReused,
}

public enum ModelChoiceStatus
{
    UpToDate,
    NotOptedIn,
    ReadyToDownload,
    ReadyToSwitch,
    Held,
}

public static class ModelFeatures
{
    public const string Image = "image";
    public const string Voice = "voice";
}

public enum RecipeSettingKind
{
    Whole,
    Number,
    Choice,
}
