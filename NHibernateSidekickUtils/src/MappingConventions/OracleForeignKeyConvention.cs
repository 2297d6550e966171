/*
 * Names foreign-key columns "Id_" plus the underscored property name, or the underscored type name
 * when no property is given. The result is cut to 30 characters.
 */
using System;
using FluentNHibernate;
using FluentNHibernate.Conventions;
using NHibernate.Sidekick.Utils.Extensions;

namespace NHibernate.Sidekick.Utils.MappingConventions
{
    using Type = System.Type;

    public class OracleForeignKeyConvention : FluentNHibernate.Conventions.ForeignKeyConvention
    {
        protected override string GetKeyName(Member property, Type type)
        {
            string s = property == null
                                   ? "Id_" + type.Name.ToUnderscoredNaming()
                                   : "Id_" + property.Name.ToUnderscoredNaming();

            // "ShippingAddress" gives "Id_Shipping_Address", 19 characters, which is left
            // unchanged.
            return StringHelper.Truncate(s, 30);
        }
    }
}
