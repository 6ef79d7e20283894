/*
 * Obtains Microsoft Graph tokens through MSAL and hands each result, together with the serialized
 * token cache, to a shared Office365Credentials object. The refresh path loads the last saved
 * cache into MSAL and tries a silent request for the first cached account. When MSAL reports that
 * user interaction is needed, it falls back to interactive sign-in. The cache callbacks and both
 * entry points share _previousTokenCache to carry serialized bytes into and out of MSAL.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class AuthenticationConstants
{
    // The Client ID is used by the application to uniquely identify itself to Azure AD.
    public const string ClientId = "YOUR_CLIENT_ID";

    // RedirectUri is the URI where Azure AD will return OAuth responses
    public const string ReplyUri = "http://localhost";

    // These are the scopes you request when a user logs in
    public static string[] GraphScopes = { "User.Read", "Mail.Read", "Calendars.Read", "ADDITIONAL_SCOPE" };
}

public class Office365Authentication
{
    private readonly Office365Credentials _globalCredentials;
    /// <summary>
    /// This is the serialized cache shared by the MSAL callbacks and the SetGlobalCredentials
    /// calls, and null means there is nothing to load.
    /// </summary>
    private byte[] _previousTokenCache;

    const string MsalV3 = "MsalV3";

    public Office365Authentication(Office365Credentials globalCredentials)
    {
        _globalCredentials = globalCredentials;
    }

    public async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        var publicClientApplicationBuilder = PublicClientApplicationBuilder
            .Create(AuthenticationConstants.ClientId)
            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
            .WithRedirectUri(AuthenticationConstants.ReplyUri);

        var publicClientApplication = publicClientApplicationBuilder.Build();
        // Only the after-access hook is set, so interactive sign-in starts from an empty cache and
        // the cache MSAL writes lands in _previousTokenCache before it is passed on.
        publicClientApplication.UserTokenCache.SetAfterAccess(AfterAccessNotification);

        var authenticationResult = await publicClientApplication
            .AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
            .ExecuteAsync(cancellationToken);

        _globalCredentials.SetGlobalCredentials(authenticationResult, _previousTokenCache, MsalV3);
    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
    {
        try
        {
            // This must be set before the client is built so BeforeAccessNotification can load it,
            // and if MSAL changes nothing, the same bytes are saved back.
            _previousTokenCache = _globalCredentials.SerializedTokenCache;

            if (shouldAuthenticate)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            var publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            publicClientApplication.UserTokenCache.SetBeforeAccess(BeforeAccessNotification);
            publicClientApplication.UserTokenCache.SetAfterAccess(AfterAccessNotification);
            var accounts = await publicClientApplication.GetAccountsAsync().ConfigureAwait(false);
            // With no cached account FirstOrDefault yields null, the silent request fails, and
            // control goes to the MsalUiRequiredException branch.
            var authenticationResult = await publicClientApplication
                .AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                .ExecuteAsync();

            _globalCredentials.SetGlobalCredentials(authenticationResult, _previousTokenCache, MsalV3);
        }
        catch (MsalUiRequiredException)
        {
            await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
            throw;
        }
    }

    void BeforeAccessNotification(TokenCacheNotificationArgs args)
    {
        if (_previousTokenCache != null)
        {
            try
            {
                // Passing false merges into the in-memory cache instead of clearing it; if the
                // bytes are not MSAL v3, ADAL v3 is tried, and failures are only logged.
                args.TokenCache.DeserializeMsalV3(_previousTokenCache, false);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                try
                {
                    args.TokenCache.DeserializeAdalV3(_previousTokenCache);
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                }
            }
        }
    }

    private void AfterAccessNotification(TokenCacheNotificationArgs args)
    {
        // The cache is re-serialized only when MSAL changed it, so plain reads keep the bytes
        // loaded before.
        if (args.HasStateChanged)
        {
            _previousTokenCache = args.TokenCache.SerializeMsalV3();
        }
    }
}
