/*
 * Selects which single-entity Dao method a batch call applies to an entity.
 */
namespace NHibernate.Sidekick.Data.NHibernate {
    public enum DataOperation {
        Delete,
        Refresh,
        Save,
        SaveOrUpdate,
        Update
    }
}
