// Stand-in for the NHibernate.Validator package, which no registry here serves: only the members
// that the Sidekick parts call. The engine reads the validation attributes of an entity's
// properties and fields and runs the validator class that each attribute names.
namespace NHibernate.Validator.Engine
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Names the validator class that checks members carrying the attribute it is put on.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ValidatorClassAttribute : Attribute
    {
        public ValidatorClassAttribute(Type value)
        {
            Value = value;
        }

        public Type Value { get; private set; }
    }

    /// <summary>
    /// A validation attribute: Message is what a failure reports.
    /// </summary>
    public interface IRuleArgs
    {
        string Message { get; set; }
    }

    /// <summary>
    /// Handed to every validator; it carries nothing here.
    /// </summary>
    public interface IConstraintValidatorContext
    {
    }

    /// <summary>
    /// A validator that is set up from its attribute before it checks a value.
    /// </summary>
    public interface IInitializableValidator<in TAttribute> where TAttribute : Attribute
    {
        void Initialize(TAttribute parameters);
        bool IsValid(object value, IConstraintValidatorContext constraintValidatorContext);
    }

    /// <summary>
    /// One broken rule: the member's name and the attribute's message.
    /// </summary>
    public class InvalidValue
    {
        public InvalidValue(string propertyName, string message)
        {
            PropertyName = propertyName;
            Message = message;
        }

        public string PropertyName { get; private set; }
        public string Message { get; private set; }
    }

    /// <summary>
    /// Checks every property and field of an entity against its validation attributes.
    /// </summary>
    public class ValidatorEngine
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public bool IsValid(object entity)
        {
            return Validate(entity).Length == 0;
        }

        public InvalidValue[] Validate(object entity)
        {
            var invalidValues = new List<InvalidValue>();
            foreach (var member in entity.GetType().GetMembers(Members).Where(m => m is PropertyInfo || m is FieldInfo))
            {
                foreach (var attribute in Attribute.GetCustomAttributes(member, true))
                {
                    var validatorClass = (ValidatorClassAttribute)Attribute.GetCustomAttribute(attribute.GetType(), typeof(ValidatorClassAttribute));
                    if (validatorClass == null)
                        continue;

                    var validatorType = typeof(IInitializableValidator<>).MakeGenericType(attribute.GetType());
                    var validator = Activator.CreateInstance(validatorClass.Value);
                    validatorType.GetMethod("Initialize").Invoke(validator, new object[] {attribute});
                    var value = member is PropertyInfo ? ((PropertyInfo)member).GetValue(entity, null) : ((FieldInfo)member).GetValue(entity);
                    if (!(bool)validatorType.GetMethod("IsValid").Invoke(validator, new[] {value, null}))
                        invalidValues.Add(new InvalidValue(member.Name, ((IRuleArgs)attribute).Message));
                }
            }

            return invalidValues.ToArray();
        }
    }
}
