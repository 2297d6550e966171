/*
 * Fluent NHibernate convention that names each entity's table and each property's column by the
 * underscored form of the type or property name. For example, "OrderLine" becomes "Order_Line". No
 * length limit is applied.
 */
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.Inspections;
using FluentNHibernate.Conventions.Instances;
using NHibernate.Sidekick.Utils.Extensions;

namespace NHibernate.Sidekick.Utils.MappingConventions
{
    public class CamelCaseToUnderscoreNamingConvention : IClassConvention, IPropertyConvention
    {
        public void Apply(IClassInstance instance)
        {
            instance.Table(StringHelper.ToUnderscoredNaming(instance.EntityType.Name));
        }

        public void Apply(IPropertyInstance instance)
        {
            instance.Column(StringHelper.ToUnderscoredNaming(instance.Property.Name));
        }
    }
}
