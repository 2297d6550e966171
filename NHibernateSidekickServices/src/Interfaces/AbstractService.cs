using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using NHibernate.Sidekick.Data.Domain;
using NHibernate.Sidekick.Data.NHibernate;
using NHibernate.Sidekick.Services.Data;

namespace NHibernate.Sidekick.Services.Interfaces
{
    /// <summary>
    /// Abstract Service
    /// </summary>
    /// <typeparam name="T">Entity</typeparam>
    /// <typeparam name="TId">Identifier of Entity type</typeparam>
    public abstract class AbstractService<T, TId> : IGenericService<T, TId>, IDao<T, TId> where T : DomainObject<T, TId>
    {
        #region Properties

        /// <summary>
        /// A criteria instance used to communicate with DB
        /// </summary>
        private ICriteria Criteria { get { return NSession.Session.CreateCriteria(typeof(T)); } }

        /// <summary>
        /// Dao
        /// </summary>
        protected IDao<T, TId> Dao { get { return new Dao<T, TId>(); } }

        #endregion

        #region Methods

        /// <summary>
        /// Gets an instance with the given identifier with the given lock mode
        /// </summary>
        /// <param name="id">Identifier</param>
        /// <param name="shouldLock">Boolean lock state of the instance to pessimistic</param>
        /// <returns>A T instance</returns>
        public T GetById(TId id, bool shouldLock)
        {
            // Every call to Dao builds a new Dao object, so no state is kept between calls here;
            // any state lives in the session behind it.
            return Dao.GetById(id, shouldLock);
        }

        /// <summary>
        /// Gets an instance with the given identifier
        /// </summary>
        /// <param name="id">Identifier</param>
        /// <returns>A T instance</returns>
        public T GetById(TId id)
        {
            // Unlike the overload above, no lock request is passed, so the lock choice is left to
            // the Dao.
            return Dao.GetById(id);
        }

        /// <summary>
        /// Gets all DB's records with the given Entity
        /// </summary>
        /// <returns>A collection of Entities</returns>
        public List<T> GetAll()
        {
            // Returns every row for T with no paging, so the list grows with the table.
            return Dao.GetAll();
        }

        /// <summary>
        /// Gets all DB's records with the given Entity (is cacheable option applied)
        /// </summary>
        /// <param name="isCacheable">True if Entity should be cached</param>
        /// <returns>A collection of Entities</returns>
        public List<T> GetAll(bool isCacheable)
        {
            // The cacheable flag is passed through unchanged; it only matters if the session
            // factory has query caching set up.
            return Dao.GetAll(isCacheable);
        }

        /// <summary>
        /// Gets all DB's records with the given Entity that meet all given Expression
        /// </summary>
        /// <param name="maxNumberOfResults">Maximum number of results criteria</param>
        /// <param name="firstResult">First result criteria</param>
        /// <param name="isCacheable">True if Entity should be cached</param>
        /// <param name="expressions">Any number of NHibernate Expression</param>
        /// <returns>A collection of Entities</returns>
        public List<T> GetByCriteria(int? maxNumberOfResults, int? firstResult, bool isCacheable, params Expression<Func<T, bool>>[] expressions)
        {
            // Passing null for maxNumberOfResults or firstResult leaves that limit to the Dao. All
            // expressions are handed over together, and the summary says every one of them must
            // match.
            return Dao.GetByCriteria(maxNumberOfResults, firstResult, isCacheable, expressions);
        }

        /// <summary>
        /// Gets all DB's records with the given Entity that meet all given Expression
        /// </summary>
        /// <param name="maxNumberOfResults">Maximum number of results criteria</param>
        /// <param name="firstResult">First result criteria</param>
        /// <param name="expressions">Any number of NHibernate Expression</param>
        /// <returns>A collection of Entities</returns>
        public List<T> GetByCriteria(int? maxNumberOfResults, int? firstResult, params Expression<Func<T, bool>>[] expressions)
        {
            // This overload always passes false for isCacheable, so queries made through it are
            // never marked cacheable.
            return GetByCriteria(maxNumberOfResults, firstResult, false, expressions);
        }

        /// <summary>
        /// Gets the unique DB record with the given Entity that meets all given Expression
        /// </summary>
        /// <param name="expressions">Any number of NHibernate Expression</param>
        /// <returns>The selected Entity</returns>
        public T GetUniqueByExpression(params Expression<Func<T, bool>>[] expressions)
        {
            // The result is meant to be the single match; how none or several matches are handled
            // is left to the Dao.
            return Dao.GetUniqueByExpression(expressions);
        }

        /// <summary>
        /// Gets the unique DB record with the given Entity that meets all given Expression (is cacheable option applied)
        /// </summary>
        /// <param name="isCacheable">True if Entity should be cached</param>
        /// <param name="expressions">Any number of NHibernate Expression</param>
        /// <returns>The selected Entity</returns>
        public T GetUniqueByExpression(bool isCacheable, params Expression<Func<T, bool>>[] expressions)
        {
            return Dao.GetUniqueByExpression(isCacheable, expressions);
        }

        /// <summary>
        /// Operates the given collection by DataOperation in a single transaction
        /// </summary>
        /// <param name="dataOperation">DataOperation type (Save, Update or Delete)</param>
        /// <param name="entities">Collection of Entities to use</param>
        public void OperateCollectionEqually(DataOperation dataOperation, params T[] entities)
        {
            // One DataOperation is applied to every entity in the array. The summary says this
            // runs in one transaction, so a failure part way is meant to undo the whole batch.
            Dao.OperateCollectionEqually(dataOperation, entities);
        }

        /// <summary>
        /// Operates the given collection by their own specified  DataOperation
        /// </summary>
        /// <param name="entityDictionary">Collection of entity and DataOperation pairs</param>
        public void OperateCollectionDifferently(Dictionary<T, DataOperation> entityDictionary)
        {
            // Since the dictionary keys are entities, each entity can appear only once, and its
            // Equals and GetHashCode decide what counts as a duplicate.
            Dao.OperateCollectionDifferently(entityDictionary);
        }

        /// <summary>
        /// Saves the given instance
        /// </summary>
        /// <param name="entity">Entity reference which have to be saved</param>
        /// <returns>Saved instance</returns>
        public T Save(T entity)
        {
            // The caller gets back the instance the Dao returns, which should be used from here on
            // in place of the argument.
            return Dao.Save(entity);
        }

        /// <summary>
        /// Updates the given instance
        /// </summary>
        /// <param name="entity">Entity reference which have to be updated</param>
        /// <returns>Updated instance</returns>
        public T Update(T entity)
        {
            return Dao.Update(entity);
        }

        /// <summary>
        /// Saves or updates the given instance
        /// </summary>
        /// <param name="entity">Entity reference which have to be saved/updated</param>
        /// <returns>Saved/Updated instance</returns>
        public T SaveOrUpdate(T entity)
        {
            return Dao.SaveOrUpdate(entity);
        }

        /// <summary>
        /// Deletes the given instance based on Entity Reference
        /// </summary>
        /// <param name="entity">Entity reference which have to be deleted</param>
        public void Delete(T entity)
        {
            // Deletes by the entity reference; the overload below deletes by identifier.
            Dao.Delete(entity);
        }

        /// <summary>
        /// Deletes the given instance based on Identifier
        /// </summary>
        /// <param name="id">Entity reference which have to be deleted</param>
        public void Delete(TId id)
        {
            Dao.Delete(id);
        }

        /// <summary>
        /// Commits the changes in the transaction to DB
        /// </summary>
        public void CommitChanges()
        {
            // This commit goes through a fresh Dao, so the transaction it ends must belong to the
            // shared session, not to this service object.
            Dao.CommitChanges();
        }

        /// <summary>
        /// Rolls back the changes in DB
        /// </summary>
        public void RollBackChanges()
        {
            // As with the commit, the rollback acts through the shared session and not through any
            // state kept in this class.
            Dao.RollBackChanges();
        }

        /// <summary>
        /// Re-reads the state of the given Entity from db
        /// </summary>
        /// <param name="entity">Entity reference to use refresh method on</param>
        public void Refresh(T entity)
        {
            // Reloads the entity's state from the database, overwriting any changes in memory that
            // have not been saved.
            Dao.Refresh(entity);
        }

        #endregion
    }
}
