/*
 * Generic data access for DomainObject entities, which fetches the current context session from
 * the SessionManager singleton on every use. Most methods wrap their one session call in a short
 * transaction of their own and commit it at once. A locked GetById instead opens the shared
 * context transaction, which stays open until CommitChanges or RollBackChanges. Save, Update and
 * SaveOrUpdate validate the entity first, and the batch methods dispatch each entity through a
 * DataOperation-to-method dictionary.
 */
namespace NHibernate.Sidekick.Data.NHibernate
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Text;
    using Domain;
    using global::NHibernate.LambdaExtensions;
    using global::NHibernate.Validator.Engine;
    using global::NHibernate.Validator.Exceptions;

    public class Dao<T, TId> : IDao<T, TId> where T : DomainObject<T, TId>
    {
        /// <summary>
        /// Static in a generic class, so each closed Dao&lt;T, TId&gt; type holds its own engine,
        /// created on first use through the property below.
        /// </summary>
        private static ValidatorEngine _validatorEngine;
        private static ValidatorEngine ValidatorEngine
        {
            get
            {
                return (_validatorEngine ?? (_validatorEngine = new ValidatorEngine()));
            }
            set { _validatorEngine = value; }
        }

        private static void ValidateEntityValues(T entity)
        {
            // The detailed list is built only when the quick IsValid check fails. The throw
            // happens inside the caller's transaction, which is then disposed without a commit.
            if (!ValidatorEngine.IsValid(entity)) {
                var invalidValues = ValidatorEngine.Validate(entity);
                var validationErrorMessage = new StringBuilder();
                // One line per invalid value in the form "Property: message", formatted with the
                // invariant culture; two failing properties give a two-line message.
                foreach (var invalidValue in invalidValues)
                    validationErrorMessage.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1}",
                        invalidValue.PropertyName, invalidValue.Message));
                throw new HibernateValidatorException(validationErrorMessage.ToString());
            }
        }

      /// <summary>
      /// Maps each DataOperation to the matching single-entity method of this instance; it is built
      /// per instance because the lambdas call instance methods.
      /// </summary>
      private readonly IDictionary<DataOperation, Action<T>> dataOperationsDictionary;

        public Dao()
        {
            dataOperationsDictionary = new Dictionary<DataOperation, Action<T>>
                                       {
                                           {DataOperation.Delete, t => Delete(t)},
                                           {DataOperation.Refresh, t => Refresh(t)},
                                           {DataOperation.Save, t => Save(t)},
                                           {DataOperation.SaveOrUpdate, t => SaveOrUpdate(t)},
                                           {DataOperation.Update, t => Update(t)}
                                       };
        }

        /// <summary>
        /// Resolved on every access, so each call uses the session held for the current HTTP
        /// request or call context, which is opened there if none exists yet.
        /// </summary>
        private static ISession NHibernateSession { get { return SessionManager.Instance.GetSession(); } }
        private static Type PersitentType { get { return typeof (T); } }

        #region Retrieving
        public T GetById(TId id)
        {
            return GetById(id, shouldLock: false);
        }
        /// <summary>
        /// With shouldLock, LockMode.Upgrade asks the database for a row lock that lasts as long as
        /// the context transaction: until CommitChanges, RollBackChanges or the next write ends it.
        /// </summary>
        public T GetById(TId id, bool shouldLock)
        {
            // Joins or starts the context transaction and leaves it open so the lock is kept; Get
            // returns null when no row has this id.
            if (shouldLock)
            {
                SessionManager.Instance.BeginTransaction();
                return (T)NHibernateSession.Get(PersitentType, id, LockMode.Upgrade);
            }
            using (var transaction = NHibernateSession.BeginTransaction())
            {
                var retVal = (T)NHibernateSession.Get(PersitentType, id);
                transaction.Commit();
                return retVal;
            }
        }

        /// <summary>
        /// No limit, no offset and an empty expression array, so every row of T is returned.
        /// </summary>
        public List<T> GetAll() { return GetByCriteria(null, null, false); }
        public List<T> GetAll(bool isCacheable) { return GetByCriteria(null, null, isCacheable);}
        /// <summary>
        /// Null limits are skipped. For example, maxNumberOfResults 10 with firstResult 20 returns
        /// rows 21 to 30, the third page of ten.
        /// </summary>
        public List<T> GetByCriteria(int? maxNumberOfResults, int? firstResult, bool isCacheable, params Expression<Func<T, bool>>[] expressions)
        {
            var sessionCriteria = NHibernateSession.CreateCriteria(PersitentType);

            if (maxNumberOfResults != null)
                sessionCriteria.SetMaxResults(maxNumberOfResults.Value);

            if (firstResult != null)
                sessionCriteria.SetFirstResult(firstResult.Value);

            // When isCacheable is true, the query is marked for the second-level query cache.
            sessionCriteria.SetCacheable(isCacheable);
            // Each expression becomes a criterion, and added criteria must all hold, so they
            // combine as AND.
            foreach (var expression in expressions)
                sessionCriteria.Add(expression);
            
                // Only ObjectNotFoundException is caught, and it yields null rather than an empty
                // list; other exceptions reach the caller.
                try
                {
                    using (ITransaction transaction = NHibernateSession.BeginTransaction())
                    {
                        var results = sessionCriteria.List().Cast<T>().ToList();
                        transaction.Commit();
                        return results;
                    }
                }
                catch (ObjectNotFoundException)
                {
                    return null;
                }
           
        }
        public List<T> GetByCriteria(int? maxNumberOfResults, int? firstResult, params Expression<Func<T, bool>>[] expressions) { return GetByCriteria(maxNumberOfResults, firstResult, false,expressions); }

        /// <summary>
        /// Expressions combine as AND, and UniqueResult yields null when no row matches.
        /// </summary>
        public T GetUniqueByExpression(bool isCacheable, params Expression<Func<T,bool>>[] expressions)
        {
             using (var transaction = NHibernateSession.BeginTransaction())
             {
                 ICriteria sessionCriteria = NHibernateSession.CreateCriteria(PersitentType);
                 foreach (var expression in expressions)
                     sessionCriteria.Add(expression);

                 sessionCriteria.SetCacheable(isCacheable);
                 try
                 {
                     var retVal = sessionCriteria.UniqueResult<T>();
                     transaction.Commit();
                     return retVal;
                 }
                 catch (ObjectNotFoundException)
                 {
                     return default(T);
                 }
             }
        }
        public T GetUniqueByExpression(params Expression<Func<T, bool>>[] expressions) { return GetUniqueByExpression(false, expressions); }
        #endregion

        /// <summary>
        /// Entities are handled in argument order, each in the transaction of the method it is sent
        /// to, so a failure partway leaves earlier ones committed. An operation missing from the
        /// dictionary throws KeyNotFoundException.
        /// </summary>
        public void OperateCollectionEqually(DataOperation dataOperation, params T[] entities)
        {
            foreach (var entity in entities)
                dataOperationsDictionary[dataOperation](entity);
        }

        /// <summary>
        /// Keys are matched through DomainObject equality, which compares Id hash codes, so two
        /// entities with equal Ids cannot both be keys. Dictionary gives no guaranteed order of
        /// processing.
        /// </summary>
        public void OperateCollectionDifferently(Dictionary<T,DataOperation> entityDictionary)
        {
            foreach (var tDataOperationPair in entityDictionary)
                dataOperationsDictionary[tDataOperationPair.Value](tDataOperationPair.Key);
        }

        #region Persisting

        /// <summary>
        /// Validation runs before Save, so an invalid entity is never handed to the session; the
        /// same instance is returned.
        /// </summary>
        public T Save(T entity)
        {
            using (var transaction = NHibernateSession.BeginTransaction())
            {
                ValidateEntityValues(entity);
                NHibernateSession.Save(entity);
                transaction.Commit();
                return entity;
            }
        }

        /// <summary>
        /// Update attaches an already persisted entity to the session after validation.
        /// </summary>
        public T Update(T entity)
        {
            using (var transaction = NHibernateSession.BeginTransaction())
            {
                ValidateEntityValues(entity);
                NHibernateSession.Update(entity);
                transaction.Commit();
                return entity;
            }
        }

        
        /// <summary>
        /// NHibernate picks insert or update from the entity's identifier state; validation still
        /// runs first.
        /// </summary>
        public T SaveOrUpdate(T entity)
        {
            using (var transaction = NHibernateSession.BeginTransaction())
            {
                ValidateEntityValues(entity);
                NHibernateSession.SaveOrUpdate(entity);
                transaction.Commit();
                return entity;
            }

        }

        public void Delete(T entity)
        {
            using (var transaction = NHibernateSession.BeginTransaction())
            {
                NHibernateSession.Delete(entity);
                transaction.Commit();
            }
        }

        /// <summary>
        /// The entity is loaded first so that Delete receives a persistent instance; a missing row
        /// leaves nothing to delete.
        /// </summary>
        public void Delete(TId id)
        {
            // The lookup commits its own transaction before the delete opens a second one.
            var entity = GetById(id, false);
            if (entity == null)
                return;
            using (var transaction = NHibernateSession.BeginTransaction())
            {
                NHibernateSession.Delete(entity);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Commits the open context transaction, such as one begun by a locked GetById. If there is
        /// none, it only flushes the session's pending changes.
        /// </summary>
        public void CommitChanges()
        {
            if (SessionManager.Instance.HasOpenTransaction())
                SessionManager.Instance.CommitTransaction();
            else
            {
                //Commit any changes made in this session
                SessionManager.Instance.GetSession().Flush();
            }
        }
        
        /// <summary>
        /// Does nothing when no context transaction is open. Otherwise it rolls back and, through
        /// SessionManager, clears and closes the context session.
        /// </summary>
        public void RollBackChanges()
        {
            if (SessionManager.Instance.HasOpenTransaction()) {
                SessionManager.Instance.RollbackTransaction();
            }
        }

        #endregion

        #region Refreshing
        /// <summary>
        /// Reloads the entity's state from the database, overwriting changes not yet written.
        /// </summary>
        public void Refresh(T entity)
        {
            using (var transaction = NHibernateSession.BeginTransaction())
            {
                //Refresh the state of the entity within the context of the session
                SessionManager.Instance.GetSession().Refresh(entity);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Each entity is refreshed in its own transaction, one after another.
        /// </summary>
        public void Refresh(IEnumerable<T> enumerable)
        {
            foreach (var entity in enumerable) {
                Refresh(entity);
            }
        }
        #endregion
    }
}
