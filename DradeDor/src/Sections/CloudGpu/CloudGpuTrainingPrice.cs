namespace DradeDor.Sections.CloudGpu
{
    // What one training costs on a card: the card, how long the training takes, its hourly rate and
    // the cost of the whole training.
    public sealed record CloudGpuTrainingPrice(string Card, int Minutes, decimal RatePerHour, decimal Cost);
}
