/*
 * Names foreign-key columns "Id_" plus the referencing property's name. When Fluent NHibernate
 * passes no property, the referenced type's name is used instead.
 */
using System;
using System.Globalization;
using FluentNHibernate;
using FluentNHibernate.Conventions;

namespace NHibernate.Sidekick.Utils.MappingConventions
{
    using Type = System.Type;

    public class ForeignKeyConvention : FluentNHibernate.Conventions.ForeignKeyConvention
    {
        protected override string GetKeyName(Member property, Type type)
        {
            // Property "Customer" gives "Id_Customer". Names are not underscored or truncated
            // here.
            return property == null
                       ? string.Format(CultureInfo.InvariantCulture, "Id_{0}", type.Name)
                       : string.Format(CultureInfo.InvariantCulture, "Id_{0}", property.Name);
        }
    }
}
