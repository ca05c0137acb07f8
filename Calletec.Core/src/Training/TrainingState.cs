namespace Calletec.Core.Training;

/// <summary>
/// One completed <c>-ep-NNNNNN-state</c> directory and the epoch it records.
/// </summary>
/// <param name="DirectoryName">The directory name exactly as written, kept so a resume can point at it.</param>
/// <param name="CompletedEpochs">The number of completed epochs the state records.</param>
public sealed record ResumeStateMatch(string DirectoryName, int CompletedEpochs);

/// <summary>
/// A directory in a checkpoint folder, with the instant it was last written.
/// </summary>
/// <param name="Name">The directory name.</param>
/// <param name="LastWriteUtc">The UTC instant the directory was last written.</param>
public sealed record TrainingStateDirectory(string Name, DateTimeOffset LastWriteUtc);
