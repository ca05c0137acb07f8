/*
 * Tags each output line with its source stream; StandardOutput is the default.
 */
namespace Calletec.Infrastructure.Processes;

/// <summary>Which stream a line of child output was consumed from.</summary>
public enum OutputChannel
{
    StandardOutput,
    StandardError
}
