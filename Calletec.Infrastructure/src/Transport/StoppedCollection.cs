using System.Collections.Generic;
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Transport;

/// <summary>The files that landed before a collection stopped, with the job's progress.</summary>
internal sealed record StoppedCollection(IReadOnlyList<string> Landed, JobProgress Progress);
