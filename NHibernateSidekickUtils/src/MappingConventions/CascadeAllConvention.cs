/*
 * Fluent NHibernate convention that sets cascade to all on every one-to-one, one-to-many and
 * many-to-one mapping it is applied to. Persistence operations on an entity then flow on to the
 * entities it is associated with.
 */
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.Inspections;
using FluentNHibernate.Conventions.Instances;

namespace NHibernate.Sidekick.Utils.MappingConventions
{
    public class CascadeAllConvention : IHasOneConvention,
                                        IHasManyConvention,
                                        IReferenceConvention
    {
        public void Apply(IOneToOneInstance instance)
        {
            instance.Cascade.All();
        }

        public void Apply(IOneToManyCollectionInstance instance)
        {
            instance.Cascade.All();
        }

        public void Apply(IManyToOneInstance instance)
        {
            instance.Cascade.All();
        }
    }
}
