namespace MassTransit.Tests.Dashboard;

using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;


/// <summary>
/// The example host, started in memory as the start command starts it.
/// </summary>
public class ExampleHost :
    WebApplicationFactory<Program>
{
    public async Task<JsonElement> Get(string path)
    {
        var response = await CreateClient().GetAsync(path);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task<JsonElement> Post(string path, object? body = null)
    {
        var response = await CreateClient().PostAsJsonAsync(path, body ?? new { });
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Asks again until the answer satisfies the condition, as delivery and telemetry run in the background.
    /// </summary>
    public async Task<JsonElement> GetUntil(string path, Func<JsonElement, bool> condition)
    {
        for (var attempt = 0;; attempt++)
        {
            var result = await Get(path);
            if (condition(result) || attempt == 50)
                return result;

            await Task.Delay(100);
        }
    }
}
