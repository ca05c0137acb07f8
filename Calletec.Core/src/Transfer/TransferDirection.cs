/*
 * The two directions a transfer can take: Up or Down.
 */
namespace Calletec.Core.Transfer;

public enum TransferDirection
{
    Up,
    Down,
}
