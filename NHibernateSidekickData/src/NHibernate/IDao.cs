/*
 * Declares the data-access operations for entities of type T keyed by TId: lookups, criteria
 * queries, single and batch writes, and ending the context transaction.
 */
namespace NHibernate.Sidekick.Data.NHibernate
{
    using System;
    using System.Collections.Generic;
    using System.Linq.Expressions;

    public interface IDao<T, TId>
    {
        T GetById(TId id, bool shouldLock);
        T GetById(TId id);
        List<T> GetAll();
        List<T> GetAll(bool isCacheable);
        /// <summary>
        /// Null limits mean no maximum and no offset; every expression must hold for a row to be
        /// returned.
        /// </summary>
        List<T> GetByCriteria(int? maxNumberOfResults, int? firstResult, bool isCacheable, params Expression<Func<T, bool>>[] expressions);
        List<T> GetByCriteria(int? maxNumberOfResults, int? firstResult, params Expression<Func<T, bool>>[] expressions);
        T GetUniqueByExpression(params Expression<Func<T, bool>>[] expressions);
        T GetUniqueByExpression(bool isCacheable, params Expression<Func<T, bool>>[] expressions);
        /// <summary>
        /// Applies one operation to each entity in argument order.
        /// </summary>
        void OperateCollectionEqually(DataOperation dataOperation, params T[] entities);
        /// <summary>
        /// Applies to each entity the operation paired with it.
        /// </summary>
        void OperateCollectionDifferently(Dictionary<T,DataOperation> entityDictionary);
        T Save(T entity);
        T Update(T entity);
        T SaveOrUpdate(T entity);
        void Delete(T entity);
        void Delete(TId id);
        void CommitChanges();
        void RollBackChanges();
        void Refresh(T entity);
    }

}
