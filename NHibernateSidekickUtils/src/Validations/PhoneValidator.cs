/*
 * Checks values against a NNN-NNN-NNNN phone pattern whose first digit is 2 to 9.
 */
using System.Text.RegularExpressions;
using NHibernate.Validator.Engine;

namespace NHibernate.Sidekick.Utils.Validations
{
    public class PhoneValidator : IInitializableValidator<PhoneAttribute>
    {
        private Regex _regex;

        public void Initialize(PhoneAttribute parameters)
        {
            // Initialize must run before IsValid, which relies on this regex. The attribute's
            // settings are not read.
            _regex = new Regex(@"^[2-9]\d{2}-\d{3}-\d{4}$");
        }

        public bool IsValid(object value, IConstraintValidatorContext constraintValidatorContext)
        {
            // Null always passes. Other values are matched through ToString, so "212-555-0100"
            // passes and "2125550100" fails.
            return value == null || _regex.IsMatch(value.ToString());
        }
    }
}
