/*
 * Sets up the library's session factory once for PostgreSQL, auto-mapping only Contact with the
 * Oracle-style conventions and recreating its schema, then works a small address book through the
 * Contact service. Three contacts are saved and one more is refused by the phone rule. The session
 * is then cleared so the reads come from the database, and one contact is read back by a unique
 * match and deleted by its id.
 */
using System;
using FluentNHibernate.Automapping;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using NHibernate.Sidekick.Data.Domain;
using NHibernate.Sidekick.Services;
using NHibernate.Sidekick.Services.Data;
using NHibernate.Sidekick.Utils.MappingConventions;
using NHibernate.Sidekick.Utils.Validations;
using NHibernate.Tool.hbm2ddl;
using NHibernate.Validator.Exceptions;

namespace Sidekick.Example
{
    /// <summary>
    /// A contact of the example's address book.
    /// </summary>
    public class Contact : DomainObject<Contact, int>
    {
        public virtual string FullName { get; set; }

        /// <summary>
        /// Checked when the service saves: a number like 212-555-0100 passes, while 555-0100 is
        /// refused with a HibernateValidatorException.
        /// </summary>
        [Phone]
        public virtual string Phone { get; set; }

        /// <summary>
        /// The Oracle date-time convention maps this to a date column, so the time of day is gone
        /// once the value is read back.
        /// </summary>
        public virtual DateTime AddedOn { get; set; }
    }

    /// <summary>
    /// Uses the library as a program would: sets the session factory once, then saves, validates,
    /// reads and deletes through Service.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var connectionString = Environment.GetEnvironmentVariable("SIDEKICK_DB")
                ?? "Host=localhost;Database=sidekick;Username=sidekick;Password=sidekick";
            // Create(false, true) drops and creates the schema on every run without printing the
            // script; the null second argument means sessions get no interceptor.
            NSession.SetSessionFactory(Fluently.Configure()
                .Database(PostgreSQLConfiguration.PostgreSQL83.ConnectionString(connectionString))
                .Mappings(m => m.AutoMappings.Add(AutoMap.AssemblyOf<Contact>().Where(t => t == typeof(Contact))
                    .Conventions.Add(new OracleNamingConvention(), new OracleForeignKeyConvention(),
                                     new OraclePrimaryKeySequenceConvention(), new OracleDateTimeTypeConvention())))
                .ExposeConfiguration(cfg => new SchemaExport(cfg).Create(false, true)), null);

            var contacts = Service<Contact>.Instance;
            foreach (var contact in new[] { new Contact { FullName = "Ada Lovelace", Phone = "212-555-0101", AddedOn = DateTime.Now },
                                            new Contact { FullName = "Alan Turing", Phone = "212-555-0102", AddedOn = DateTime.Now },
                                            new Contact { FullName = "Grace Hopper", AddedOn = DateTime.Now } })
                Print("Saved", contacts.Save(contact));
            try
            {
                // The phone rule refuses this contact before anything is stored, so the table
                // keeps three contacts.
                contacts.Save(new Contact { FullName = "Bad Number", Phone = "555-0100", AddedOn = DateTime.Now });
            }
            catch (HibernateValidatorException e)
            {
                Console.Write("Refused: " + e.Message);
            }

            // Read back from the database, where the "date" column has kept the day only.
            NSession.Session.Clear();
            // The two nulls set no row limits; the lambda keeps every contact but one.
            foreach (var contact in contacts.GetByCriteria(null, null, c => c.FullName != "Alan Turing"))
                Print("Read", contact);
            var grace = contacts.GetUniqueByExpression(c => c.FullName == "Grace Hopper");
            Print("Unique", grace);
            contacts.Delete(grace.Id);
            Console.WriteLine("Deleted #{0}; {1} contacts left", grace.Id, contacts.GetAll().Count);
        }

        private static void Print(string what, Contact contact)
        {
            // A contact without a phone prints as none, and dates read back from the database show
            // 00:00.
            Console.WriteLine("{0}: #{1} {2}, phone {3}, added {4:yyyy-MM-dd HH:mm}", what, contact.Id, contact.FullName,
                              contact.Phone ?? "none", contact.AddedOn);
        }
    }
}
