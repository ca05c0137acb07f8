/*
 * What a rented card is doing for the app: a training run or a scene render.
 */
namespace DradeDor.Ceremony.Passage;

/// <summary>The work a rented card runs.</summary>
public enum RentedWork
{
    Training,
    Render,
}
