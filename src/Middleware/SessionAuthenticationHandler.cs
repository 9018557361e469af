using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Middleware;

/// <summary>
/// Signs the request in with the verified session token (ISessionTokenService), so that
/// [Authorize] endpoints accept a valid token and answer 401 without one.
/// </summary>
public class SessionAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "SessionToken";

    private readonly ISessionTokenService _sessionTokenService;

    public SessionAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, ISessionTokenService sessionTokenService)
        : base(options, logger, encoder)
    {
        _sessionTokenService = sessionTokenService;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var session = _sessionTokenService.GetVerifiedSession(Context);
        if (session == null)
            return Task.FromResult(AuthenticateResult.NoResult());

        var identity = new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.Name, session.UserCode),
            new Claim(ClaimTypes.Email, session.Email),
            new Claim(ClaimTypes.Role, session.Role)
        }.Concat(session.Roles.Select(r => new Claim(ClaimTypes.Role, r))), SchemeName);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }
}
