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
		IPublicClientApplication publicClientApplication = PublicClientApplicationBuilder.Create("YOUR_INTERACTIVE_CLIENT_ID").WithRedirectUri("https://login.microsoftonline.com/common/oauth2/nativeclient").Build();
		publicClientApplication.UserTokenCache.SetAfterAccess(WriteTokenCache);
		credentials.SetGlobalCredentials(await publicClientApplication.AcquireTokenInteractive(new string[1] { "User.Read" }).ExecuteAsync(), serializedTokenCache, "MsalV3");
	}

	public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
	{
		serializedTokenCache = credentials.SerializedTokenCache;
		try
		{
			if (shouldAuthenticate)
			{
				await AuthenticateAsync().ConfigureAwait(continueOnCapturedContext: false);
				return;
			}
			IPublicClientApplication applicationBuilder = PublicClientApplicationBuilder.Create("YOUR_SILENT_CLIENT_ID").WithRedirectUri("msauth.com.example://auth").Build();
			applicationBuilder.UserTokenCache.SetBeforeAccess(ReadTokenCache);
			IEnumerable<IAccount> accounts = await applicationBuilder.GetAccountsAsync().ConfigureAwait(continueOnCapturedContext: false);
			applicationBuilder.UserTokenCache.SetAfterAccess(WriteTokenCache);
			AuthenticationResult global = await applicationBuilder.AcquireTokenSilent(new string[1] { "User.Read" }, accounts.FirstOrDefault()).ExecuteAsync();
			credentials.SetGlobalCredentials(global, serializedTokenCache, serializerFormat);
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
		if (serializedTokenCache == null)
		{
			return;
		}
		try
		{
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
		if (args.HasStateChanged)
		{
			serializedTokenCache = args.TokenCache.SerializeMsalV3();
		}
	}
}
