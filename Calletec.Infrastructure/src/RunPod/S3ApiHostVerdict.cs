/*
 * Served, NotServed, or Unanswered when no definite answer came back.
 */
namespace Calletec.Infrastructure.RunPod;

public enum S3ApiHostVerdict
{
    Served,
    NotServed,
    Unanswered
}
