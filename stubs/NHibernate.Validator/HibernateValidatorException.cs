// Stand-in for the NHibernate.Validator package, which no registry here serves: the exception that
// the Dao throws for an entity that breaks its validation rules.
namespace NHibernate.Validator.Exceptions
{
    /// <summary>
    /// Thrown when an entity breaks one or more validation rules.
    /// </summary>
    public class HibernateValidatorException : HibernateException
    {
        public HibernateValidatorException(string message) : base(message)
        {
        }
    }
}
