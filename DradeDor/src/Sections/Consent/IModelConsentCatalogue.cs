/*
 * Source of the model consent list. Every member except List has a default, so a catalogue that
 * only lists returns an empty face map, refuses withdrawal, reports voice deletion as done,
 * reports no voice and never raises Changed.
 */
namespace DradeDor.Sections.Consent;

public interface IModelConsentCatalogue
{
    IReadOnlyList<ModelConsentRow> List();

    IReadOnlyDictionary<string, string> FacesOf(IReadOnlyCollection<string> likenessIds) => new Dictionary<string, string>(StringComparer.Ordinal);

    ModelConsentRow Withdraw(string likenessId) => throw new NotSupportedException("This catalogue does not withdraw consent.");

    bool DeleteVoice(string likenessId) => true;

    bool HasVoice(string likenessId) => false;

    event EventHandler? Changed
    {
        add { }
        remove { }
    }
}
