/*
 * Names many-to-many join tables by joining two raw entity type names with an underscore. The
 * names are not split or truncated.
 */
using System.Globalization;
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.Inspections;

namespace NHibernate.Sidekick.Utils.MappingConventions
{
    public class ManyToManyTableNamingConvention : ManyToManyTableNameConvention
    {
        protected override string GetBiDirectionalTableName(IManyToManyCollectionInspector collection,
                                                            IManyToManyCollectionInspector otherSide)
        {
            // The order follows which collection is passed as collection. From the Order side of
            // an Order–Product pair this gives "Order_Product".
            return string.Format(CultureInfo.InvariantCulture, "{0}_{1}", collection.EntityType.Name, otherSide.EntityType.Name);
        }

        protected override string GetUniDirectionalTableName(IManyToManyCollectionInspector collection)
        {
            // Unidirectional tables pair the owning entity with the collection's child type,
            // because there is no other side to name.
            return string.Format(CultureInfo.InvariantCulture, "{0}_{1}", collection.EntityType.Name, collection.ChildType.Name);
        }
    }
}
