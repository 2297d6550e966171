/*
 * Keeps one process-wide instance that builds a single ISessionFactory lazily from either a fluent
 * or a traditional NHibernate configuration. It hands out one ISession and at most one transaction
 * per logical context: HttpContext.Items during a web request, CallContext otherwise. A
 * SetSessionFactoryAndReturnSession overload has to run before the first plain GetSession so that
 * a configuration is stored when the factory is built. The factory is built only once, so a later
 * configuration call does not replace it. A rollback or a failed commit also closes the context
 * session.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Web;
using FluentNHibernate.Cfg;
using global::NHibernate;
using global::NHibernate.Cache;
using Configuration = global::NHibernate.Cfg.Configuration;

namespace NHibernate.Sidekick.Data.NHibernate
{
   using Action = System.Action;
   using Type = System.Type;

   public class SessionManager
   {
      private const string TransactionKey = "CONTEXT_TRANSACTION";
      private const string SessionKey = "CONTEXT_SESSION";
      public enum NHibernationConfiguration { Traditional, Fluent }
      private ISessionFactory SessionFactory { get; set; }
      /// <summary>
      /// Volatile flag for the double-checked build in GetSession. It is set only after
      /// SessionFactory is assigned, so a thread that reads true finds the factory.
      /// </summary>
      private volatile bool _isInstantiated = false;
      private volatile bool IsFluentlyConfigurated;
      private volatile FluentConfiguration FluentConfiguration;
      private volatile Configuration TraditionalConfiguration;
      private volatile NHibernationConfiguration NHibConfiguration;
      /// <summary>
      /// Maps each configuration kind to the action that builds the factory; the dictionary also
      /// serves as the lock object for that build.
      /// </summary>
      private IDictionary<NHibernationConfiguration, Action> NHibernateConfigurator;

      /// <summary>
      /// The instance lives in the nested class and is created when Instance is first read.
      /// </summary>
      public static SessionManager Instance { get { return Nested.SessionSessionManager; } }
      private SessionManager() {
         NHibernateConfigurator = new Dictionary<NHibernationConfiguration, Action> {
                                                                                        {NHibernationConfiguration.Traditional, () => {
                                                                                                                                   SessionFactory = TraditionalConfiguration.BuildSessionFactory();
                                                                                                                                   _isInstantiated = true;
                                                                                                                                }},
                                                                                        {NHibernationConfiguration.Fluent, () => {
                                                                                                                              SessionFactory = FluentConfiguration.BuildSessionFactory();
                                                                                                                              _isInstantiated = true;
                                                                                                                           }}
                                                                                    };
         
      }
      /// <summary>
      /// If the context already holds a session, that session is returned and the interceptor is
      /// not applied.
      /// </summary>
      public ISession SetSessionFactoryAndReturnSession(FluentConfiguration fluentConfiguration, IInterceptor interceptor) {
         IsFluentlyConfigurated = true;
         FluentConfiguration = fluentConfiguration;
         NHibConfiguration = NHibernationConfiguration.Fluent;
         return GetSession(interceptor, true);
      }
      /// <summary>
      /// Clears the second-level cache: the query cache, every collection role and every entity
      /// class. The sessions' own first-level caches are not touched.
      /// </summary>
      public void Evict_All_Objects_From_Cache() {
         SessionFactory.EvictQueries();
         foreach (var collection in SessionFactory.GetAllCollectionMetadata()) {
            SessionFactory.EvictCollection(collection.Key);
         }
         foreach (var persistentClass in SessionFactory.GetAllClassMetadata()) {
            SessionFactory.EvictEntity(persistentClass.Key);  
         }
         
      }

      public void Evict_Persistent_Class(Type persistentClass) { SessionFactory.Evict(persistentClass); }
      public void Evict_Persistent_Class(Type persistentClass, object id) { SessionFactory.Evict(persistentClass, id); }
      public ISession SetSessionFactoryAndReturnSession(Configuration traditionalConfiguration, IInterceptor interceptor) {
         TraditionalConfiguration = traditionalConfiguration;
         NHibConfiguration = NHibernationConfiguration.Traditional;
         return GetSession(interceptor, true);
      }
      /// <summary>
      /// Both branches end in GetSession(null, false), so the context session is opened without an
      /// interceptor.
      /// </summary>
      public ISession GetSession() {
         return IsFluentlyConfigurated ? GetSession(FluentConfiguration) : GetSession(TraditionalConfiguration);
      }

      public ISession GetSession(Configuration traditionalConfiguration) {
         return GetSession(null, false);
      }

      public ISession GetSession(FluentConfiguration fluentConfiguration) {
         return GetSession(null, false);
      }

      /// <summary>
      /// Returns the context's session, opening one on the first call in this context; if the
      /// factory does not exist yet, it is built first.
      /// </summary>
      public ISession GetSession(IInterceptor interceptor, bool hasInterceptor) {

         ISession session = ContextSession;   
         // Builds the factory on the first call from whichever configuration was registered last;
         // the lock lets only one thread build it.
         if (!_isInstantiated) {
            lock (NHibernateConfigurator) {
               if (!_isInstantiated) InitSessionFactory();
            }
         }
         
         if (session == null) {
            // An interceptor can only be attached here, when the session is opened; a reused
            // session keeps whatever it was opened with.
            session = interceptor != null ? Instance.SessionFactory.WithOptions().Interceptor(interceptor).OpenSession() : Instance.SessionFactory.OpenSession();
            ContextSession = session;
         }
         
         return session;
      }
      private void InitSessionFactory() { NHibernateConfigurator[NHibConfiguration](); }

    

      /// <summary>
      /// Throws when the context already has an open session, because the interceptor would not
      /// reach it.
      /// </summary>
      private void RegisterInterceptor(IInterceptor interceptor) {
         ISession session = ContextSession;

         if (session != null && session.IsOpen) {
            throw new CacheException("You cannot register an interceptor once a session has already been opened");
         }

         GetSession(interceptor, true);
      }

      /// <summary>
      /// Pending changes are flushed before the close, and the context slot is cleared even when
      /// there was no open session.
      /// </summary>
      public static void CloseSession() {
         ISession session = ContextSession;
         if (session != null && session.IsOpen) {
            session.Flush();
            session.Close();
         }

         ContextSession = null;
      }

      /// <summary>
      /// At most one context transaction exists, and a second call joins the open one, so two
      /// locked reads share one lock scope.
      /// </summary>
      public void BeginTransaction() {
         if (!HasOpenTransaction()) {
            ContextTransaction = GetSession().BeginTransaction();
         }
      }

      /// <summary>
      /// On success the transaction is cleared but the session stays open. A HibernateException
      /// causes a rollback, which also closes the session, and is then rethrown.
      /// </summary>
      internal void CommitTransaction() {
         ITransaction transaction = ContextTransaction;

         try {
            if (HasOpenTransaction()) {
               transaction.Commit();
               ContextTransaction = null;
            }
         } catch (HibernateException) {
            RollbackTransaction();
            throw;
         }
      }

      internal bool HasOpenTransaction() {
         ITransaction transaction = ContextTransaction;

         // A transaction already committed or rolled back counts as closed, so a new one can
         // begin.
         return transaction != null && !transaction.WasCommitted && !transaction.WasRolledBack;
      }

      internal void RollbackTransaction() {
         ITransaction transaction = ContextTransaction;

         try {
            if (HasOpenTransaction()) {
               transaction.Rollback();
               ISession session = ContextSession;
               // Clearing drops the rolled-back changes from the session, so the flush inside
               // CloseSession writes none of them.
               session.Clear();
            }

            ContextTransaction = null;
         } finally {
            // Runs even if the rollback throws, so the context never keeps a session whose
            // transaction failed.
            CloseSession();
         }
      }

      /// <summary>
      /// Read and written per context, so each request or call context sees only its own
      /// transaction.
      /// </summary>
      private static ITransaction ContextTransaction {
         get {
            if (IsInWebContext()) {
               return (ITransaction)HttpContext.Current.Items[TransactionKey];
            }
            return (ITransaction)CallContext.GetData(TransactionKey);
         }
         set {
            if (IsInWebContext()) {
               HttpContext.Current.Items[TransactionKey] = value;
            } else {
               CallContext.SetData(TransactionKey, value);
            }
         }
      }

      protected static ISession ContextSession {
         get {
            if (IsInWebContext()) {
               return (ISession)HttpContext.Current.Items[SessionKey];
            }
            return (ISession)CallContext.GetData(SessionKey);
         }
         set {
            if (IsInWebContext()) {
               HttpContext.Current.Items[SessionKey] = value;
            } else {
               CallContext.SetData(SessionKey, value);
            }
         }
      }

      private static bool IsInWebContext() {
         return HttpContext.Current != null;
      }

      private class Nested {
         // Explicit static constructor to tell C# compiler
         // not to mark type as beforefieldinit

         static Nested() { }

         /// <summary>
         /// The CLR runs the type initializer once, so every caller of Instance gets this same
         /// object.
         /// </summary>
         internal static readonly SessionManager SessionSessionManager = new SessionManager();
      }
   }
}
