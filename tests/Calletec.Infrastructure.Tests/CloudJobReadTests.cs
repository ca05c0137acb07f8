/*
 * Checks how the cloud job starter treats a job that the control plane answers with 404: every
 * request goes to a handler returning Not Found, so the base URL is never contacted.
 */
using System.Net;
using Calletec.Infrastructure.Cloud;

namespace Calletec.Infrastructure.Tests;

/// <summary>Reading back a Calletec Cloud job the service no longer knows.</summary>
public class CloudJobReadTests
{
    private sealed class NoSuchJob : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("{\"detail\":\"No such job.\"}") });
    }

    [Fact]
    public async Task A_job_the_service_has_no_record_of_reads_as_unknown_and_is_neither_completed_nor_cancelled()
    {
        var options = new CalletecSecureCloudOptions { BaseUrl = new Uri("http://127.0.0.1:1"), BearerToken = "cc_ada" };
        var starter = new CalletecCloudJobStarter(new CalletecSecureCloudControlPlaneClient(new HttpClient(new NoSuchJob()), options));

        // Reading yields the state "unknown", completing yields null and cancelling reports false.
        Assert.Equal("unknown", (await starter.TryReadAsync("job-gone"))?.State);
        Assert.Null(await starter.TryCompleteAsync("job-gone"));
        Assert.False(await starter.TryCancelAsync("job-gone"));
    }
}
