/*
 * Applies one naming rule to tables, columns and many-to-many join tables: split the PascalCase
 * name at its capitals, join the words with underscores, and cut the result to 30 characters. The
 * class handles both class and property instances. As a ManyToManyTableNameConvention subclass it
 * also supplies join table names. All paths go through OracleConventionSetter, so the rule lives
 * in one place.
 */
using System.Globalization;
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.Inspections;
using FluentNHibernate.Conventions.Instances;
using NHibernate.Sidekick.Utils.Extensions;

namespace NHibernate.Sidekick.Utils.MappingConventions
{
    public class OracleNamingConvention : ManyToManyTableNameConvention, IClassConvention, IPropertyConvention
    {
        public void Apply(IClassInstance instance)
        {
            instance.Table(OracleConventionSetter.ApplyOracleNamingConventions(instance.EntityType.Name));
        }

        public void Apply(IPropertyInstance instance)
        {
            instance.Column(OracleConventionSetter.ApplyOracleNamingConventions(instance.Property.Name));
        }

        protected override string GetBiDirectionalTableName(IManyToManyCollectionInspector collection,
                                                            IManyToManyCollectionInspector otherSide)
        {
            // Bidirectional join tables join both entity names, e.g. "OrderProduct", which
            // underscoring makes "Order_Product" before truncation.
            string tableName = string.Format(CultureInfo.InvariantCulture, "{0}{1}", collection.EntityType.Name,
                                             otherSide.EntityType.Name);
            return OracleConventionSetter.ApplyOracleNamingConventions(tableName);
        }

        protected override string GetUniDirectionalTableName(IManyToManyCollectionInspector collection)
        {
            // Unidirectional join tables combine the owner with the collection's child type rather
            // than the other side's entity.
            string tableName = string.Format(CultureInfo.InvariantCulture, "{0}{1}", collection.EntityType.Name,
                                             collection.ChildType.Name);
            return OracleConventionSetter.ApplyOracleNamingConventions(tableName);
        }
    }

    internal static class OracleConventionSetter
    {
        public static string ApplyOracleNamingConventions(string text)
        {
            // Underscoring runs before truncation, so the added underscores count toward the
            // 30-character limit. A cut that lands on an underscore drops it.
            return text.ToUnderscoredNaming().Truncate(30);
        }
    }
}
