using NHibernate.Sidekick.Data.NHibernate;

namespace NHibernate.Sidekick.Services.Interfaces
{
    /// <summary>
    /// Generic Service contract: the same operations as the Dao, so a caller can hold any service by it
    /// </summary>
    /// <typeparam name="T">Entity</typeparam>
    /// <typeparam name="TId">Identifier of Entity type</typeparam>
    public interface IGenericService<T, TId> : IDao<T, TId>
    {
    }
}
