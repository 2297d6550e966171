/*
 * Names the foreign-key constraint of each one-to-many collection key after the collection member
 * and the owning entity.
 */
using System.Globalization;
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.Inspections;
using FluentNHibernate.Conventions.Instances;
using NHibernate.Sidekick.Utils.Extensions;

namespace NHibernate.Sidekick.Utils.MappingConventions
{
    public class ForeignKeyConstraintConvention : IHasManyConvention
    {
        public void Apply(IOneToManyCollectionInstance instance)
        {
            // Member "Lines" on entity "Order" gives "FK_Lines_Order". Longer names are cut to 30
            // characters, and any trailing underscores are dropped.
            var constraintName = string.Format(CultureInfo.InvariantCulture, "FK_{0}_{1}", instance.Member.Name, instance.EntityType.Name).Truncate(30);
            instance.Key.ForeignKey(constraintName);
        }
    }
}
