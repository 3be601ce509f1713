/*
 * Lets Web Forms pages reach the ServiceStack session of the current request. CustomUserSession is
 * the type the auth feature creates, PageBase reads it from the registered cache and keeps it per
 * page instance, and ClearSession drops both that copy and the cache entry.
 */
using System.Collections.Generic;
using ServiceStack.ServiceHost;
using ServiceStack.OrmLite;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.Auth;
using ServiceStack.ServiceInterface.Admin;
using ServiceStack.CacheAccess;
using System.Web.UI;
using System.Web;

namespace LicenseService.App_Start
{
    public class CustomUserSession : AuthUserSession
    {
        public string CustomProperty { get; set; }
    }


    public class PageBase : Page
    {
        private object userSession;
        /// <summary>
        /// Loads the session only on the first call for this page instance; later calls return the
        /// stored object cast to whatever type is asked for.
        /// </summary>
        protected virtual TUserSession SessionAs<TUserSession>() 
        {
            return (TUserSession)(this.userSession ??
                (this.userSession = Cache.SessionAs<TUserSession>()));
        }

        protected CustomUserSession UserSession
        {
            get { return SessionAs<CustomUserSession>(); }
        }

        public ICacheClient Cache
        {
            get { return AppHostBase.Resolve<ICacheClient>(); }
        }

        private ISessionFactory sessionFactory;
        /// <summary>
        /// Prefers a registered factory, otherwise builds one over the cache, and keeps the result
        /// for the page's lifetime.
        /// </summary>
        public virtual ISessionFactory SessionFactory
        {
            get
            {
                return this.sessionFactory ??
                       (this.sessionFactory = AppHostBase.Resolve<ISessionFactory>()
                        ?? new SessionFactory(Cache));
            }
        }

        private ISession session;
        /// <summary>
        /// Hides Page.Session for pages that derive from this class.
        /// </summary>
        public ISession Session
        {
            get
            {
                return session ?? (session = SessionFactory.GetOrCreateSession());
            }
        }

        public void ClearSession()
        {
            userSession = null;
            Cache.Remove(SessionFeature.GetSessionKey());
        }       
    }
}
