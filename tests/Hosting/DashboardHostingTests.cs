/*
 * Tests the dashboard's hosting options on derived hosts: base path formatting, serving client
 * routes, authorization for callers, the management policy on write routes, and the "me" route.
 * Host adds the header-driven test scheme, a "view" and a "manage" role policy, and then the
 * test's own option changes. Send issues a request, with an X-Test-User header only when a user is
 * given, and returns just the status code, so refusals can be compared directly.
 */
namespace MassTransit.Tests.Hosting;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dashboard;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;


public class DashboardHostingTests :
    IClassFixture<ExampleHost>
{
    /// <summary>
    /// Header values in the name;email;role form that TestAuthenticationHandler parses; this one
    /// holds the viewer role and the next one the admin role.
    /// </summary>
    const string Viewer = "vera;vera@example.test;viewer";
    const string Admin = "adam;adam@example.test;admin";
    readonly ExampleHost _host;

    public DashboardHostingTests(ExampleHost host)
    {
        _host = host;
    }

    /// <summary>
    /// A null base path keeps the default, which is expected to be "/masstransit"; " /ops/ " is
    /// expected to lose its spaces and its trailing slash.
    /// </summary>
    [Theory]
    [InlineData(null, "/masstransit")]
    [InlineData(" /ops/ ", "/ops")]
    public async Task The_page_serves_its_client_routes_under_the_formatted_base_path(string? basePath, string prefix)
    {
        using var host = Host(options => options.BasePath = basePath ?? options.BasePath);
        // Auto-redirect is off so the index.html redirect below can be observed rather than
        // followed.
        var client = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        // The root and a client route such as "/queues" both return the page that loads the config
        // script.
        foreach (var path in new[] { "/", "/queues" })
        {
            var page = await client.GetAsync(prefix + path);
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Contains("masstransit-dashboard-config.js", await page.Content.ReadAsStringAsync());
        }

        var redirect = await client.GetAsync($"{prefix}/index.html");
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        Assert.Equal($"{prefix}/", redirect.Headers.Location!.ToString());

        // The config script is served from a fixed well-known path whatever the base path is, and
        // it carries the formatted prefix.
        var config = await client.GetStringAsync("/.well-known/masstransit-dashboard-config.js");
        Assert.Contains($"prefix: \"{prefix}\"", config);
    }

    [Fact]
    public async Task The_site_root_as_base_path_serves_the_api_and_files_from_the_root()
    {
        // With "/" as the base path the API and the static files both sit directly under the site
        // root.
        using var host = Host(options => options.BasePath = "/");

        Assert.Equal(HttpStatusCode.OK, await Send(host, HttpMethod.Get, "/api/buses", null));
        Assert.Equal(HttpStatusCode.OK, await Send(host, HttpMethod.Get, "/index.html", null));
    }

    [Fact]
    public async Task Require_authorization_challenges_anonymous_callers_and_forbids_those_failing_the_policy()
    {
        using var host = Host(options =>
        {
            options.RequireAuthorization = true;
            options.AuthorizationPolicy = "view";
        });

        // The page, the API and the config script must all be covered by the policy.
        foreach (var path in new[] { "/masstransit/", "/masstransit/api/buses", "/.well-known/masstransit-dashboard-config.js" })
        {
            // With no header the caller is anonymous and gets 401. The guest role fails the "view"
            // policy and gets 403, and the viewer passes with 200.
            Assert.Equal(HttpStatusCode.Unauthorized, await Send(host, HttpMethod.Get, path, null));
            Assert.Equal(HttpStatusCode.Forbidden, await Send(host, HttpMethod.Get, path, "nina;nina@example.test;guest"));
            Assert.Equal(HttpStatusCode.OK, await Send(host, HttpMethod.Get, path, Viewer));
        }

        // The example's own orders route is not under the dashboard policy, so it answers 202 to
        // an anonymous caller.
        Assert.Equal(HttpStatusCode.Accepted, await Send(host, HttpMethod.Post, "/orders?quantity=1", null));
    }

    [Theory]
    [InlineData("endpoints/order-audit/stop")]
    [InlineData("queues/order-audit/purge")]
    [InlineData("messages/1/requeue")]
    [InlineData("jobs/5f2ad3b5-5d4a-4c1e-9f39-2f1f8b0c6c11/cancel")]
    public async Task Management_routes_need_the_management_policy_while_read_routes_do_not(string route)
    {
        // Only the management policy is set, so the read routes stay open.
        using var host = Host(options => options.ManagementAuthorizationPolicy = "manage");
        var path = $"/masstransit/api/buses/bus/{route}";

        Assert.Equal(HttpStatusCode.Unauthorized, await Send(host, HttpMethod.Post, path, null));
        Assert.Equal(HttpStatusCode.Forbidden, await Send(host, HttpMethod.Post, path, Viewer));
        // The GET read route is open even to an anonymous caller.
        Assert.Equal(HttpStatusCode.OK, await Send(host, HttpMethod.Get, "/masstransit/api/buses/bus/endpoints", null));

        // Only for the stop route does the test also check that an admin succeeds; the other
        // routes are checked only for refusals.
        if (route.EndsWith("/stop"))
            Assert.Equal(HttpStatusCode.OK, await Send(host, HttpMethod.Post, path, Admin));
    }

    /// <summary>
    /// Rows in order: anonymous with the manage policy cannot manage; with no policy, managing is
    /// allowed even anonymously; the viewer is signed in but fails "manage"; the admin passes it.
    /// </summary>
    [Theory]
    [InlineData(null, "manage", false, null, null, false)]
    [InlineData(null, null, false, null, null, true)]
    [InlineData(Viewer, "manage", true, "vera", "vera@example.test", false)]
    [InlineData(Admin, "manage", true, "adam", "adam@example.test", true)]
    public async Task Me_tells_who_the_caller_is_and_whether_they_may_manage(string? user, string? policy, bool authenticated, string? name, string? email,
        bool canManage)
    {
        using var host = Host(options => options.ManagementAuthorizationPolicy = policy);
        var request = new HttpRequestMessage(HttpMethod.Get, "/masstransit/api/me");
        if (user != null)
            request.Headers.Add("X-Test-User", user);

        var me = await (await host.CreateClient().SendAsync(request)).Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(authenticated, me.GetProperty("isAuthenticated").GetBoolean());
        Assert.Equal(name, me.GetProperty("name").GetString());
        Assert.Equal(email, me.GetProperty("email").GetString());
        Assert.Equal(canManage, me.GetProperty("canManage").GetBoolean());
    }

    /// <summary>
    /// The example with the test scheme, a "view" and a "manage" policy, and the given dashboard options.
    /// </summary>
    WebApplicationFactory<Program> Host(Action<MassTransitDashboardOptions> configure)
    {
        // Derives from the shared fixture; each derived host builds its own server and services,
        // and callers dispose it.
        return _host.WithWebHostBuilder(builder => builder.ConfigureServices(services =>
        {
            // The test scheme is registered as the default, so it runs on every request.
            services.AddAuthentication(TestAuthenticationHandler.SchemeName)
                .AddScheme<AuthenticationSchemeOptions, TestAuthenticationHandler>(TestAuthenticationHandler.SchemeName, null);
            services.AddAuthorization(options =>
            {
                // "view" accepts the viewer or admin role, while "manage" accepts only admin.
                options.AddPolicy("view", policy => policy.RequireRole("viewer", "admin"));
                options.AddPolicy("manage", policy => policy.RequireRole("admin"));
            });
            // PostConfigure runs after the app's own configuration, so the test's option values
            // win.
            services.PostConfigure(configure);
        }));
    }

    static async Task<HttpStatusCode> Send(WebApplicationFactory<Program> host, HttpMethod method, string path, string? user)
    {
        var request = new HttpRequestMessage(method, path);
        if (user != null)
            request.Headers.Add("X-Test-User", user);

        return (await host.CreateClient().SendAsync(request)).StatusCode;
    }
}
