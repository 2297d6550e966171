/*
 * Marks a property or field for phone-number validation by PhoneValidator. It carries the message
 * reported when a value fails.
 */
using System;
using NHibernate.Validator.Engine;

namespace NHibernate.Sidekick.Utils.Validations
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    [ValidatorClass(typeof(PhoneValidator))]
    public class PhoneAttribute : Attribute, IRuleArgs
    {
        /// <summary>
        /// This is the default failure message, which callers can replace through Message.
        /// </summary>
        private string message = "not a well-formed phone number";

        public string Message
        {
            get { return message; }
            set { message = value; }
        }
    }
}
