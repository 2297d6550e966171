using System;
using FluentNHibernate.Cfg;
using NHibernate.Cfg;
using NHibernate.Sidekick.Data.NHibernate;

namespace NHibernate.Sidekick.Services.Data
{
    using Type = System.Type;

    /// <summary>
    /// To return SessionManager's Session fast
    /// </summary>
    public static class NSession
    {
        /// <summary>
        /// To return SessionManager's Session fast
        /// </summary>
        public static ISession Session => SessionManager.Instance.GetSession();

        /// <summary>
        /// To set Session Factory fast and to return SessionManager's Session
        /// </summary>
        /// <param name="traditionalConfiguration">Standart Nhibernate configuration</param>
        /// <param name="interceptor">Interceptor</param>
        /// <returns>SessionManager's Session</returns>
        public static ISession SetSessionFactory(Configuration traditionalConfiguration, IInterceptor interceptor)
        {
            // Sets the factory on the one SessionManager instance, so it affects every service in
            // the process, and returns the session so the first use can start right away.
            return SessionManager.Instance
                                 .SetSessionFactoryAndReturnSession(traditionalConfiguration, interceptor);
        }

        /// <summary>
        /// To set Session Factory fast and to return SessionManager's Session
        /// </summary>
        /// <param name="fluentConfiguration">Fluent configuration</param>
        /// <param name="interceptor">Interceptor</param>
        /// <returns>SessionManager's Session</returns>
        public static ISession SetSessionFactory(FluentConfiguration fluentConfiguration, IInterceptor interceptor)
        {
            // This overload takes a Fluent configuration and goes to the same SessionManager
            // instance, so whichever call runs last sets the factory.
            return SessionManager.Instance
                                 .SetSessionFactoryAndReturnSession(fluentConfiguration, interceptor);
        }

        /// <summary>
        /// Evict all Cached objects
        /// </summary>
        public static void Evict_All_Objects_From_Cache()
        {
            // Clears the second-level cache for every class, so the next reads go to the database;
            // this can cost a lot under load.
            SessionManager.Instance.Evict_All_Objects_From_Cache();
        }

        /// <summary>
        /// Evict a Persistent class from its Second-Level Cache
        /// </summary>
        /// <param name="persistentClass">Type of the class to evict from Cache</param>
        public static void Evict_Persistent_Class(Type persistentClass)
        {
            // Only the cached entries of the given class are cleared; other classes stay cached.
            SessionManager.Instance.Evict_Persistent_Class(persistentClass);
        }

        /// <summary>
        /// Evict an indentifier instance of a Persistent class from its Second-Level Cache
        /// </summary>
        /// <param name="persistentClass">Type of the class to evict from Cache</param>
        /// <param name="id">Indentifier of the instance inside the class to evict from Cache</param>
        public static void Evict_Persistent_Class(Type persistentClass, object id)
        {
            // The id has type object, so it must have the runtime type of that class's identifier
            // for the right entry to be found.
            SessionManager.Instance.Evict_Persistent_Class(persistentClass, id);
        }
    }
}
