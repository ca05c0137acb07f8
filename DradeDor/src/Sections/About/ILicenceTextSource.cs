/*
 * Where the About page reads the licences this copy ships with: the fonts it names, the font
 * licence's text, the third-party notices, and the folder the licence files sit in on disk. The
 * embedded source reads them from the app's own resources (Licences/fonts.txt, Licences/OFL.txt,
 * Licences/notices.tsv: component, licence and note per line) and the "licences" folder beside the
 * app; a copy built without them shows empty lists.
 */
using System.Reflection;

namespace DradeDor.Sections.About;

/// <summary>The licences and notices this copy carries.</summary>
public interface ILicenceTextSource
{
    /// <summary>The fonts the app uses.</summary>
    IReadOnlyList<string> FontNames { get; }

    /// <summary>The fonts' licence text.</summary>
    string FontLicenceText { get; }

    /// <summary>The third-party components and their licences.</summary>
    IReadOnlyList<ThirdPartyNotice> Notices { get; }

    /// <summary>The folder the licence files sit in, or null when there is none.</summary>
    string? LicencesFolder { get; }
}

/// <summary>Reads the licences from the app's embedded resources and its licences folder.</summary>
public sealed class EmbeddedLicenceTextSource : ILicenceTextSource
{
    private readonly Assembly _assembly;

    public EmbeddedLicenceTextSource() : this(typeof(EmbeddedLicenceTextSource).Assembly, AppContext.BaseDirectory)
    {
    }

    internal EmbeddedLicenceTextSource(Assembly assembly, string appDirectory)
    {
        _assembly = assembly;
        var folder = Path.Combine(appDirectory, "licences");
        LicencesFolder = Directory.Exists(folder) ? folder : null;
        FontNames = Lines("fonts.txt");
        FontLicenceText = Text("OFL.txt") ?? string.Empty;
        Notices = Lines("notices.tsv")
            .Select(line => line.Split('\t'))
            .Where(parts => parts.Length >= 2)
            .Select(parts => new ThirdPartyNotice(parts[0], parts[1], parts.Length > 2 ? parts[2] : string.Empty))
            .ToList();
    }

    public IReadOnlyList<string> FontNames { get; }

    public string FontLicenceText { get; }

    public IReadOnlyList<ThirdPartyNotice> Notices { get; }

    public string? LicencesFolder { get; }

    private IReadOnlyList<string> Lines(string name) =>
        (Text(name) ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>The text of the embedded resource whose name ends in Licences.{name}, or null.</summary>
    private string? Text(string name)
    {
        var resource = _assembly.GetManifestResourceNames()
            .FirstOrDefault(each => each.EndsWith("Licences." + name, StringComparison.OrdinalIgnoreCase));
        if (resource is null) return null;
        using var stream = _assembly.GetManifestResourceStream(resource);
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
