/*
 * Tests cancelling a job through the dashboard API on the shared example host. A successful cancel
 * is followed by the job reading Canceled, with the dashboard's reason and disabled. A malformed
 * id is answered with 400, and an unknown bus with a normal answer whose success flag is false.
 */
namespace MassTransit.Tests.Jobs;

using System.Net;
using MassTransit.Tests.Dashboard;


public class JobCancelTests :
    IClassFixture<ExampleHost>
{
    const string Api = "/masstransit/api/buses";
    readonly ExampleHost _host;

    public JobCancelTests(ExampleHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task A_canceled_job_then_reads_canceled_with_the_reason()
    {
        // Takes the first listed job, which JobTests expects to be the running one.
        var id = (await _host.Get($"{Api}/bus/jobs"))[0].GetProperty("id").GetString();

        Assert.True((await _host.Post($"{Api}/bus/jobs/{id}/cancel")).GetProperty("success").GetBoolean());

        // The cancel is processed in the background, so the test polls until the state turns
        // Canceled.
        var job = await _host.GetUntil($"{Api}/bus/jobs/{id}", x => x.GetProperty("currentState").GetString() == "Canceled");
        Assert.Equal("Canceled", job.GetProperty("currentState").GetString());
        Assert.Equal("Canceled from dashboard", job.GetProperty("reason").GetString());
        Assert.False(job.GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public async Task Cancel_answers_bad_request_for_a_malformed_id_and_no_success_for_an_unknown_bus()
    {
        // An id that is not a Guid is rejected with 400; a raw client is used because Post would
        // throw on that code.
        var response = await _host.CreateClient().PostAsync($"{Api}/bus/jobs/not-a-guid/cancel", null);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);

        // An unknown bus still gets a success status code, and only the body's flag reports the
        // failure.
        Assert.False((await _host.Post($"{Api}/unknown/jobs/{Guid.NewGuid()}/cancel")).GetProperty("success").GetBoolean());
    }
}
