namespace Calletec.Infrastructure.Consent;

/// <summary>Why a pictured-consent decision was not saved.</summary>
public enum PicturedConsentNotSavedReason
{
    /// <summary>The file could not be written.</summary>
    NotWritten = 0,

    /// <summary>A file is in the way that could not be read.</summary>
    Unreadable = 1,

    /// <summary>A file is in the way that a newer build wrote.</summary>
    NewerFormat = 2,
}
