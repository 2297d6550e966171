using System;

namespace NHibernate.Sidekick.Data.Domain
{
   /// <summary>
   /// Base class for persistent entities; equality depends only on Id.
   /// </summary>
   [Serializable]
    public abstract class DomainObject<T, TId> : IDomainObject<TId> where T: class
    {
      public virtual TId Id { get; set; }
        
        /// <summary>
        /// Two objects are equal when the other one is a T and the hash codes match, which means
        /// only the Id hashes are compared.
        /// </summary>
        public override bool Equals(object obj) {
            var result = obj as T;
            return result != null && GetHashCode() == result.GetHashCode();
        }

        public override int GetHashCode() {
            // A null Id (a reference-type Id not yet given) hashes as 0.
            return Id == null ? 0 : Id.GetHashCode();
         }
    }
}
