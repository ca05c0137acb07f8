namespace DradeDor.Update;

/// <summary>
/// The setup executable a description brings.
/// </summary>
/// <param name="File">Its plain name.</param>
/// <param name="Version">The release's own version.</param>
/// <param name="Sha256">Its bytes' SHA256, lower case hex.</param>
internal readonly record struct ReleaseIndexSetup(
    string File, string Version, string Sha256);
