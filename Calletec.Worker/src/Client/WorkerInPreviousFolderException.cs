/*
 * Raised when a worker started from the previous data folder is still working, so new work can't
 * go to the current folder's worker yet.
 */
namespace Calletec.Worker.Client;

public sealed class WorkerInPreviousFolderException : InvalidOperationException
{
    public const string OwnerSentence =
        "Calletec is still finishing work from the folder it used before. Let it finish, then try again.";

    public WorkerInPreviousFolderException(string lockPath)
        : base(OwnerSentence)
    {
        LockPath = lockPath;
    }

    public string LockPath { get; }
}
