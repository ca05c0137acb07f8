/*
 * Two places training can run: this machine or a rented card.
 */
namespace Calletec.Worker.Training;

public enum TrainingPlace
{
    ThisMachine,
    RentedCard,
}
