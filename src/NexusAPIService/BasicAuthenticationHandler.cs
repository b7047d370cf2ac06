/*
 * Plugs a credential check into ASP.NET Core authentication. For each request, the framework calls
 * HandleAuthenticateAsync, which leaves parsing and checking to ApiHelper and turns the outcome
 * into a ticket or a failure.
 */
using System;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NexusAPIService
{
    /// <summary>
    /// Basic authentication: the request's credentials are read and checked by ApiHelper.
    /// A valid user gets a ticket carrying its name; anything else fails the request.
    /// </summary>
    public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public BasicAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
            : base(options, logger, encoder)
        {
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            // Any exception from reading the credentials, such as one raised on a malformed
            // header, becomes a failed result instead of escaping into the pipeline.
            try
            {
                ApiCredentials credentials = await ApiHelper.ParseCredentialsAsync(Context).ConfigureAwait(false);
                if (!credentials.IsValid())
                {
                    return AuthenticateResult.Fail("autentificare invalida");
                }

                // Setting the scheme name as the authentication type makes the identity count as
                // authenticated. Its one claim makes User.Identity.Name return the value
                // GetUserName gave.
                var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, credentials.GetUserName()) }, Scheme.Name);
                return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name));
            }
            catch (Exception ex)
            {
                return AuthenticateResult.Fail(ex);
            }
        }
    }
}
