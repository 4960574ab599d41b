// Stand-in for the sign-in library surface that Office365Authentication calls. Interactive sign-in answers the
// local user with a new token valid for an hour; silent sign-in answers for an account found in the serialised
// token cache, else throws MsalUiRequiredException. The cache serialises as the list of signed-in accounts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Identity.Client
{
    public interface IAccount
    {
        string Username { get; }
    }

    public class AuthenticationResult
    {
        public AuthenticationResult(string accessToken, DateTimeOffset expiresOn, IAccount account)
        {
            AccessToken = accessToken;
            ExpiresOn = expiresOn;
            Account = account;
        }

        public string AccessToken { get; }
        public DateTimeOffset ExpiresOn { get; }
        public IAccount Account { get; }
    }

    public class MsalUiRequiredException : Exception
    {
        public MsalUiRequiredException(string message) : base(message)
        {
        }
    }

    public interface ITokenCacheSerializer
    {
        void DeserializeMsalV3(byte[] data, bool shouldClearExistingCache = false);
        void DeserializeAdalV3(byte[] data);
        byte[] SerializeMsalV3();
    }

    public class TokenCacheNotificationArgs
    {
        internal TokenCacheNotificationArgs(ITokenCacheSerializer tokenCache, bool hasStateChanged)
        {
            TokenCache = tokenCache;
            HasStateChanged = hasStateChanged;
        }

        public ITokenCacheSerializer TokenCache { get; }
        public bool HasStateChanged { get; }
    }

    public interface ITokenCache
    {
        void SetBeforeAccess(Action<TokenCacheNotificationArgs> beforeAccess);
        void SetAfterAccess(Action<TokenCacheNotificationArgs> afterAccess);
    }

    public interface IPublicClientApplication
    {
        ITokenCache UserTokenCache { get; }
        Task<IEnumerable<IAccount>> GetAccountsAsync();
        TokenRequest AcquireTokenInteractive(IEnumerable<string> scopes);
        TokenRequest AcquireTokenSilent(IEnumerable<string> scopes, IAccount account);
    }

    public class TokenRequest
    {
        private readonly Func<AuthenticationResult> execute;

        internal TokenRequest(Func<AuthenticationResult> execute)
        {
            this.execute = execute;
        }

        public Task<AuthenticationResult> ExecuteAsync()
        {
            try
            {
                return Task.FromResult(execute());
            }
            catch (Exception e)
            {
                return Task.FromException<AuthenticationResult>(e);
            }
        }
    }

    public class PublicClientApplicationBuilder
    {
        private PublicClientApplicationBuilder()
        {
        }

        /// <summary>
        /// The client id here, like the redirect URI below, is ignored, whereas MSAL uses them to
        /// identify the application.
        /// </summary>
        public static PublicClientApplicationBuilder Create(string clientId)
        {
            return new PublicClientApplicationBuilder();
        }

        public PublicClientApplicationBuilder WithRedirectUri(string redirectUri)
        {
            return this;
        }

        public IPublicClientApplication Build()
        {
            return new PublicClientApplication();
        }
    }

    internal class Account : IAccount
    {
        public Account(string username)
        {
            Username = username;
        }

        public string Username { get; }
    }

    internal class PublicClientApplication : IPublicClientApplication, ITokenCache, ITokenCacheSerializer
    {
        private readonly List<string> accounts = new List<string>();
        private Action<TokenCacheNotificationArgs> beforeAccess = _ => { };
        private Action<TokenCacheNotificationArgs> afterAccess = _ => { };

        public ITokenCache UserTokenCache => this;

        public void SetBeforeAccess(Action<TokenCacheNotificationArgs> callback) => beforeAccess = callback;

        public void SetAfterAccess(Action<TokenCacheNotificationArgs> callback) => afterAccess = callback;

        public Task<IEnumerable<IAccount>> GetAccountsAsync()
        {
            beforeAccess(new TokenCacheNotificationArgs(this, false));
            return Task.FromResult<IEnumerable<IAccount>>(accounts.Select(a => new Account(a)).ToArray());
        }

        public TokenRequest AcquireTokenInteractive(IEnumerable<string> scopes)
        {
            // Signs in the local user with no prompt and returns a random token valid for an hour,
            // unlike MSAL, which shows an interactive sign-in.
            return new TokenRequest(() =>
            {
                beforeAccess(new TokenCacheNotificationArgs(this, false));
                if (!accounts.Contains(Environment.UserName))
                    accounts.Add(Environment.UserName);
                afterAccess(new TokenCacheNotificationArgs(this, true));
                return NewToken(Environment.UserName);
            });
        }

        public TokenRequest AcquireTokenSilent(IEnumerable<string> scopes, IAccount account)
        {
            return new TokenRequest(() =>
            {
                beforeAccess(new TokenCacheNotificationArgs(this, false));
                if (account == null || !accounts.Contains(account.Username))
                    throw new MsalUiRequiredException("No account in the token cache: sign in interactively.");
                afterAccess(new TokenCacheNotificationArgs(this, false));
                return NewToken(account.Username);
            });
        }

        private static AuthenticationResult NewToken(string username)
        {
            return new AuthenticationResult(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow.AddHours(1), new Account(username));
        }

        /// <summary>
        /// Reads the data as newline-separated user names and merges them into the account list
        /// unless asked to clear it first, unlike MSAL, which reads its own serialised cache
        /// format.
        /// </summary>
        public void DeserializeMsalV3(byte[] data, bool shouldClearExistingCache = false)
        {
            if (shouldClearExistingCache)
                accounts.Clear();
            foreach (var account in Encoding.UTF8.GetString(data).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!accounts.Contains(account))
                    accounts.Add(account);
            }
        }

        /// <summary>
        /// Reads the same newline-separated format as DeserializeMsalV3, unlike MSAL, which reads
        /// the ADAL cache format here.
        /// </summary>
        public void DeserializeAdalV3(byte[] data)
        {
            DeserializeMsalV3(data);
        }

        public byte[] SerializeMsalV3()
        {
            return Encoding.UTF8.GetBytes(string.Join("\n", accounts));
        }
    }
}
