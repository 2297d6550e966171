/*
 * Maps each property whose type is System.DateTime to the SQL type "date".
 */
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.Inspections;
using FluentNHibernate.Conventions.Instances;

namespace NHibernate.Sidekick.Utils.MappingConventions
{
    public class OracleDateTimeTypeConvention : IPropertyConvention
    {
        public void Apply(IPropertyInstance instance)
        {
            // This compares full type names, so a nullable DateTime property does not match and
            // keeps its default type.
            if (instance.Property.PropertyType.FullName == typeof (System.DateTime).FullName)
            {
                instance.CustomSqlType("date");
            }
        }
    }
}
