// Stand-in for the NHibernate.LambdaExtensions package, which no registry here serves: only the
// ICriteria.Add overload for lambda expressions that the Dao calls, handed on to NHibernate's own
// Restrictions.Where.
using System;
using System.Linq.Expressions;
using NHibernate.Criterion;

namespace NHibernate.LambdaExtensions
{
    /// <summary>
    /// Lambda-expression overloads for ICriteria.
    /// </summary>
    public static class CriteriaExtensions
    {
        /// <summary>
        /// Adds the restriction that the expression describes, e.g. c => c.Name == "Ann".
        /// </summary>
        public static ICriteria Add<T>(this ICriteria criteria, Expression<Func<T, bool>> expression)
        {
            return criteria.Add(Restrictions.Where(expression));
        }
    }
}
