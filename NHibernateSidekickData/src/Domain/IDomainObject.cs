/*
 * Contract for any entity that exposes a settable identifier of type TId.
 */
namespace NHibernate.Sidekick.Data.Domain
{
   public interface IDomainObject<TId>
   {
       TId Id { get; set; }
   }
}
