/*
 * The one override a rented-GPU refusal may offer: none, start anyway (the credit is short of the
 * estimate but covers it), or try anyway (no card looked free).
 */
namespace DradeDor.Sections.CloudGpu;

public enum RentedRefusalOverride
{
    None,
    StartAnyway,
    TryAnyway,
}
