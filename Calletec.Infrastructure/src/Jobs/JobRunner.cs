namespace Calletec.Infrastructure.Jobs;

/// <summary>
/// A registered handler for one job kind. <see cref="JobService"/>'s exception boundary wraps the
/// whole delegate, so any exception a runner lets escape
/// becomes <c>Failed</c> with its <see cref="Exception.Message"/> carried into the journal and
/// progress file verbatim — never swallowed, so the UI-facing message is exactly what was
/// thrown, without this type adding any text of its own.
/// </summary>
public delegate Task JobRunner(JobRequest request, IJobContext context, CancellationToken cancellationToken);
