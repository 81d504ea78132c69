/*
 * Signs callers in for tests from the X-Test-User header. Without the header it returns NoResult,
 * so the caller stays anonymous and authorization can answer 401. With the header, the value is
 * split on ';' into name, email and role claims for an authenticated principal under the "Test"
 * scheme.
 */
namespace MassTransit.Tests.Hosting;

using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;


/// <summary>
/// Signs the caller in from the "X-Test-User" header ("name;email;role"); without the header the caller stays anonymous.
/// </summary>
public class TestAuthenticationHandler :
    AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "Test";

    public TestAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Request.Headers.TryGetValue("X-Test-User", out var value))
            return Task.FromResult(AuthenticateResult.NoResult());

        // At least three parts are needed: fewer makes the indexing below throw, and any extra
        // parts are ignored.
        var parts = value.ToString().Split(';');
        // Passing the scheme name as the authentication type is what makes ClaimsIdentity report
        // itself as authenticated.
        var identity = new ClaimsIdentity([
            new Claim(ClaimTypes.Name, parts[0]),
            new Claim(ClaimTypes.Email, parts[1]),
            new Claim(ClaimTypes.Role, parts[2])
        ], SchemeName);

        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }
}
