namespace Calletec.Infrastructure.OutputMark;

/// <summary>
/// The country a payment card was issued in, reported by Windows.
/// </summary>
public interface IPaymentCardCountry
{
    /// <summary>
    /// Two letters, or the empty denial — Windows declines a country it does not recognise, and that is not an error.
    /// </summary>
    string Read();
}
