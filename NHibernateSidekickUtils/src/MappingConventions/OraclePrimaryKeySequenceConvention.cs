/*
 * Makes integer identifiers generate from a database sequence named "SEQ_" plus the entity name,
 * for example "SEQ_Order".
 */
using System.Collections.Generic;
using System.Globalization;
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.Instances;

namespace NHibernate.Sidekick.Utils.MappingConventions
{
    public class OraclePrimaryKeySequenceConvention : IIdConvention
    {
        private readonly IList<string> _validSequenceTypes =
            new List<string> {"System.Int32", "System.UInt32", "System.Int64", "System.UInt64"};

        public void Apply(IIdentityInstance instance)
        {
            // Other id types, such as Guid or string, keep their default generator. The sequence
            // name is neither underscored nor truncated.
            if (_validSequenceTypes.Contains(instance.Property.PropertyType.FullName))
                instance.GeneratedBy.Sequence(string.Format(CultureInfo.InvariantCulture, "SEQ_{0}", instance.EntityType.Name));
        }
    }
}
