// Replacement for ServiceStack's cache, session and auth parts: an in-memory cache client that holds
// the sessions (key urn:iauthsession:<ss-id cookie>), HTTP Basic sign-in (/auth, /auth/basic, and the
// Authorization header on any request), [Authenticate] (401) and [RequiredRole] (403), open
// registration (/register), and the users with their salted password hashes in the OrmLite database.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using ServiceStack.CacheAccess;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;
using ServiceStack.ServiceInterface.Auth;
using ServiceStack.WebHost.Endpoints;

namespace ServiceStack.CacheAccess
{
    public interface ICacheClient
    {
        bool Remove(string key);
        T Get<T>(string key);
        bool Set<T>(string key, T value);
    }

    /// <summary>
    /// Empty in this stub; ServiceStack's ISession carries an indexer and Get and Set methods for
    /// values kept per session.
    /// </summary>
    public interface ISession
    {
    }

    public interface ISessionFactory
    {
        ISession GetOrCreateSession();
    }
}

namespace ServiceStack.CacheAccess.Providers
{
    public class MemoryCacheClient : ICacheClient
    {
        private readonly ConcurrentDictionary<string, object> entries = new ConcurrentDictionary<string, object>();

        public bool Remove(string key)
        {
            return entries.TryRemove(key, out _);
        }

        public T Get<T>(string key)
        {
            return key != null && entries.TryGetValue(key, out var value) && value is T found ? found : default(T);
        }

        public bool Set<T>(string key, T value)
        {
            entries[key] = value;
            return true;
        }
    }
}

namespace ServiceStack.ServiceInterface
{
    public static class SessionFeature
    {
        public const string SessionIdCookie = "ss-id";

        /// <summary>The cache key of the current request's session (from its ss-id cookie), or null.</summary>
        public static string GetSessionKey()
        {
            return GetSessionKey(HttpContext.Current.Request.Cookies[SessionIdCookie]?.Value);
        }

        internal static string GetSessionKey(string sessionId)
        {
            return sessionId == null ? null : "urn:iauthsession:" + sessionId;
        }
    }

    public static class SessionExtensions
    {
        public static T SessionAs<T>(this ICacheClient cache)
        {
            return cache.Get<T>(SessionFeature.GetSessionKey());
        }
    }

    /// <summary>Keeps one session object per ss-id in the cache.</summary>
    public class SessionFactory : ISessionFactory
    {
        private readonly ICacheClient cache;

        public SessionFactory(ICacheClient cache)
        {
            this.cache = cache;
        }

        public ISession GetOrCreateSession()
        {
            var key = "urn:session:" + SessionFeature.GetSessionKey();
            var session = cache.Get<ISession>(key);
            if (session == null) cache.Set(key, session = new CacheSession());
            return session;
        }

        private class CacheSession : ISession
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthenticateAttribute : RequestFilterAttribute
    {
        internal override void Execute(HttpContext context)
        {
            AuthFeature.GetSession(context);
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class RequiredRoleAttribute : RequestFilterAttribute
    {
        public List<string> RequiredRoles { get; }

        public RequiredRoleAttribute(params string[] roles)
        {
            RequiredRoles = roles.ToList();
        }

        internal override void Execute(HttpContext context)
        {
            var roles = AuthFeature.GetSession(context).Roles ?? new List<string>();
            if (!RequiredRoles.All(roles.Contains)) throw new HttpError(403, "Invalid Role");
        }
    }

    public class AuthResponse
    {
        public string SessionId { get; set; }
        public string UserName { get; set; }
    }

    /// <summary>Signs callers in through its providers: /auth (the first provider) and /auth/{provider}.</summary>
    public class AuthFeature : IPlugin
    {
        private readonly Func<IAuthSession> sessionFactory;
        private readonly IAuthProvider[] authProviders;

        public AuthFeature(Func<IAuthSession> sessionFactory, IAuthProvider[] authProviders)
        {
            this.sessionFactory = sessionFactory;
            this.authProviders = authProviders;
        }

        public void Register(AppHostBase appHost)
        {
            // Only sign-in paths exist here; ServiceStack's authentication service also answers
            // /auth/logout, which this stub does not register.
            appHost.PluginPaths["/auth"] = context => SignIn(context, authProviders[0]);
            foreach (var provider in authProviders)
                appHost.PluginPaths["/auth/" + provider.Provider] = context => SignIn(context, provider);
        }

        private object SignIn(HttpContext context, IAuthProvider provider)
        {
            var session = provider.Authenticate(context, sessionFactory)
                ?? throw new HttpError(401, "Invalid BasicAuth credentials");
            return new AuthResponse { SessionId = session.Id, UserName = session.UserName };
        }

        /// <summary>The signed-in session of the request (its cookie, else its Authorization header); 401 without one.</summary>
        internal static IAuthSession GetSession(HttpContext context)
        {
            var session = AppHostBase.Resolve<ICacheClient>().SessionAs<IAuthSession>();
            if (session != null && session.IsAuthenticated) return session;
            var feature = AppHostBase.Instance.Plugins.OfType<AuthFeature>().FirstOrDefault();
            session = feature?.authProviders.Select(p => p.Authenticate(context, feature.sessionFactory)).FirstOrDefault(s => s != null);
            return session ?? throw new HttpError(401, "Not Authenticated");
        }
    }

    public class Registration
    {
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
    }

    public class RegistrationResponse
    {
        public string UserId { get; set; }
    }

    /// <summary>Lets anyone create a user (without roles) at POST /register.</summary>
    public class RegistrationFeature : IPlugin
    {
        public void Register(AppHostBase appHost)
        {
            appHost.PluginPaths["/register"] = RegisterUser;
        }

        private static object RegisterUser(HttpContext context)
        {
            if (context.Request.HttpMethod != "POST") throw new NotImplementedException("POST /register");
            var request = (Registration)ServiceStackHttpHandlerFactory.Bind(context.Request, typeof(Registration),
                new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
            var user = AppHostBase.Resolve<IUserAuthRepository>().CreateUserAuth(new UserAuth
            {
                UserName = request.UserName,
                FirstName = request.FirstName,
                LastName = request.LastName,
                DisplayName = request.DisplayName,
                Email = request.Email
            }, request.Password);
            return new RegistrationResponse { UserId = user.Id.ToString() };
        }
    }
}

namespace ServiceStack.ServiceInterface.Auth
{
    public interface IAuthSession
    {
        string Id { get; set; }
        string UserAuthId { get; set; }
        string UserName { get; set; }
        List<string> Roles { get; set; }
        bool IsAuthenticated { get; set; }
    }

    public class AuthUserSession : IAuthSession
    {
        public string Id { get; set; }
        public string UserAuthId { get; set; }
        public string UserName { get; set; }
        public List<string> Roles { get; set; }
        public bool IsAuthenticated { get; set; }
    }

    public interface IAuthProvider
    {
        string Provider { get; }

        /// <summary>Signs the caller of the request in and stores the new session; null if the request carries no credentials.</summary>
        IAuthSession Authenticate(HttpContext context, Func<IAuthSession> newSession);
    }

    public class BasicAuthProvider : IAuthProvider
    {
        public string Provider => "basic";

        public IAuthSession Authenticate(HttpContext context, Func<IAuthSession> newSession)
        {
            var header = context.Request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            var colon = credentials.IndexOf(':');
            if (colon < 0) return null;

            if (!AppHostBase.Resolve<IUserAuthRepository>().TryAuthenticate(
                    credentials.Substring(0, colon), credentials.Substring(colon + 1), out var userAuth))
                throw new HttpError(401, "Invalid UserName or Password");

            var session = newSession();
            session.Id = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('/', '_').Replace('+', '-');
            session.UserAuthId = userAuth.Id.ToString();
            session.UserName = userAuth.UserName;
            session.Roles = userAuth.Roles;
            session.IsAuthenticated = true;
            AppHostBase.Resolve<ICacheClient>().Set(SessionFeature.GetSessionKey(session.Id), session);
            context.Response.Cookies.Add(new HttpCookie(SessionFeature.SessionIdCookie, session.Id) { HttpOnly = true });
            return session;
        }
    }

    public class UserAuth
    {
        [AutoIncrement]
        public int Id { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string DisplayName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Salt { get; set; }
        public string PasswordHash { get; set; }
        public List<string> Roles { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime ModifiedDate { get; set; }
    }

    public interface IUserAuthRepository
    {
        UserAuth CreateUserAuth(UserAuth newUser, string password);
        bool TryAuthenticate(string userName, string password, out UserAuth userAuth);
    }

    /// <summary>Keeps the users in the UserAuth table of the OrmLite database.</summary>
    public class OrmLiteAuthRepository : IUserAuthRepository
    {
        private static readonly Regex ValidUserName = new Regex(@"^(?=.{3,15}$)([A-Za-z0-9][._-]?)*$");
        private readonly IDbConnectionFactory dbFactory;

        public OrmLiteAuthRepository(IDbConnectionFactory dbFactory)
        {
            this.dbFactory = dbFactory;
        }

        public void DropAndReCreateTables()
        {
            using (var db = dbFactory.OpenDbConnection())
            {
                // Only UserAuth is dropped and recreated; ServiceStack's repository does the same
                // for its UserOAuthProvider table too.
                db.DropTable<UserAuth>();
                db.CreateTable<UserAuth>();
            }
        }

        /// <summary>Stores a new user with the password's salted hash; the Id is the database's.</summary>
        public UserAuth CreateUserAuth(UserAuth newUser, string password)
        {
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password is required");
            // This stub requires both fields, whereas ServiceStack's repository accepts a new user
            // with either a UserName or an Email.
            if (string.IsNullOrEmpty(newUser.UserName) || string.IsNullOrEmpty(newUser.Email))
                throw new ArgumentException("UserName and Email are required");
            if (!ValidUserName.IsMatch(newUser.UserName)) throw new ArgumentException("UserName contains invalid characters");
            if (GetUserAuthByUserName(newUser.UserName) != null || GetUserAuthByUserName(newUser.Email) != null)
                throw new ArgumentException("UserName or Email already exists");

            new SaltedHash().GetHashAndSaltString(password, out var hash, out var salt);
            newUser.PasswordHash = hash;
            newUser.Salt = salt;
            newUser.CreatedDate = newUser.ModifiedDate = DateTime.UtcNow;
            using (var db = dbFactory.OpenDbConnection())
            {
                db.Insert(newUser);
                return db.QuerySingle<UserAuth>(new { Id = (int)db.GetLastInsertId() });
            }
        }

        public bool TryAuthenticate(string userName, string password, out UserAuth userAuth)
        {
            userAuth = GetUserAuthByUserName(userName);
            return userAuth != null && new SaltedHash().VerifyHashString(password, userAuth.PasswordHash, userAuth.Salt);
        }

        /// <summary>The user by UserName, or by Email when the name holds an @.</summary>
        private UserAuth GetUserAuthByUserName(string userNameOrEmail)
        {
            using (var db = dbFactory.OpenDbConnection())
                return userNameOrEmail.Contains("@")
                    ? db.QuerySingle<UserAuth>(new { Email = userNameOrEmail })
                    : db.QuerySingle<UserAuth>(new { UserName = userNameOrEmail });
        }
    }

    /// <summary>SHA-256 over the UTF-8 text followed by a random 32-byte salt, both Base64.</summary>
    public class SaltedHash
    {
        public void GetHashAndSaltString(string data, out string hash, out string salt)
        {
            var saltBytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(saltBytes);
            salt = Convert.ToBase64String(saltBytes);
            hash = Hash(data, saltBytes);
        }

        public bool VerifyHashString(string data, string hash, string salt)
        {
            return Hash(data, Convert.FromBase64String(salt)) == hash;
        }

        private static string Hash(string data, byte[] salt)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(data).Concat(salt).ToArray()));
        }
    }
}
