/*
 * Obtains Office 365 access tokens through MSAL and stores them in a shared Office365Credentials
 * instance, together with the serialized token cache. RefreshTokenSilentlyAsync loads the cache
 * bytes from the credentials and then either signs in interactively or tries silent acquisition.
 * Cache callbacks restore the bytes before MSAL reads its cache and capture them again after it
 * changes. A silent failure that needs the user falls back to the interactive flow, and other
 * errors are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Finkit.ManicTime.Shared.Logging;

using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Authentication
{
	private readonly Office365Credentials credentials;

	private byte[] serializedTokenCache;

	private const string serializerFormat = "MsalV3";

	public Office365Authentication(Office365Credentials globalCredentials)
	{
		credentials = globalCredentials;
	}

	public async Task AuthenticateAsync()
	{
		// No before-access hook is set here, so MSAL starts with an empty cache. The after-access
		// hook replaces serializedTokenCache only if the sign-in changes the cache.
		IPublicClientApplication publicClientApplication = PublicClientApplicationBuilder.Create("YOUR_INTERACTIVE_CLIENT_ID").WithRedirectUri("https://login.microsoftonline.com/common/oauth2/nativeclient").Build();
		publicClientApplication.UserTokenCache.SetAfterAccess(WriteTokenCache);
		credentials.SetGlobalCredentials(await publicClientApplication.AcquireTokenInteractive(new[] { "User.Read" }).ExecuteAsync(), serializedTokenCache, serializerFormat);
	}

	public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
	{
		// The loaded bytes feed ReadTokenCache. They are also passed back unchanged if MSAL never
		// reports a cache change.
		serializedTokenCache = credentials.SerializedTokenCache;
		try
		{
			if (shouldAuthenticate)
			{
				await AuthenticateAsync().ConfigureAwait(continueOnCapturedContext: false);
				return;
			}
			IPublicClientApplication application = PublicClientApplicationBuilder.Create("YOUR_SILENT_CLIENT_ID").WithRedirectUri("msauth.com.example://auth").Build();
			application.UserTokenCache.SetBeforeAccess(ReadTokenCache);
			IEnumerable<IAccount> accounts = await application.GetAccountsAsync().ConfigureAwait(continueOnCapturedContext: false);
			// The write hook is registered after the account lookup, so only changes made by the
			// silent acquisition below are captured.
			application.UserTokenCache.SetAfterAccess(WriteTokenCache);
			// With no cached account, a null account is passed, and MSAL reports that interaction
			// is required.
			AuthenticationResult authenticationResult = await application.AcquireTokenSilent(new[] { "User.Read" }, accounts.FirstOrDefault()).ExecuteAsync();
			credentials.SetGlobalCredentials(authenticationResult, serializedTokenCache, serializerFormat);
		}
		catch (MsalUiRequiredException)
		{
			await AuthenticateAsync().ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);
			throw;
		}
	}

	private void ReadTokenCache(TokenCacheNotificationArgs args)
	{
		// With no stored bytes there is nothing to restore, and MSAL keeps an empty cache.
		if (serializedTokenCache == null)
		{
			return;
		}
		try
		{
			// The MSAL v3 format is tried first, then the ADAL v3 format. If both fail, each error
			// is logged and the cache stays empty.
			args.TokenCache.DeserializeMsalV3(serializedTokenCache, shouldClearExistingCache: false);
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);
			try
			{
				args.TokenCache.DeserializeAdalV3(serializedTokenCache);
			}
			catch (Exception ex2)
			{
				ApplicationLog.WriteError(ex2);
			}
		}
	}

	private void WriteTokenCache(TokenCacheNotificationArgs args)
	{
		// Unchanged caches are not reserialized, so the field keeps its previous bytes.
		if (args.HasStateChanged)
		{
			serializedTokenCache = args.TokenCache.SerializeMsalV3();
		}
	}
}
