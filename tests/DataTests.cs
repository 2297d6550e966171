/*
 * Exercises session handling and the generic service against the shared PostgreSQL database. Each
 * test gets a new instance, whose constructor empties the table and the caches, while one session
 * factory serves the whole process. Extra threads, fresh processes and fake web requests isolate
 * the cases that change which session or factory is current. Direct SQL through Database checks
 * what actually reached the table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using NHibernate;
using NHibernate.Sidekick.Data.NHibernate;
using NHibernate.Sidekick.Services;
using NHibernate.Sidekick.Services.Data;
using NHibernate.Sidekick.Services.Interfaces;
using NHibernate.Validator.Exceptions;
using Npgsql;
using Xunit;

namespace Sidekick.Tests
{
    /// <summary>
    /// The Data and Services jobs, through NSession, SessionManager and the Service singletons.
    /// </summary>
    public class DataTests
    {
        private readonly Service<Customer> service = Service<Customer>.Instance;

        public DataTests()
        {
            Database.Reset();
        }

        /// <summary>
        /// Only a name is given, so no phone rule objects; the entity the service returns carries
        /// its new id.
        /// </summary>
        private Customer Saved(string name)
        {
            return service.Save(new Customer { Name = name });
        }

        [Fact]
        public void FluentSetUpBuildsTheFactoryOnceAndHandsOnTheInterceptor()
        {
            // Reset built this factory; the set-up on the other thread must reuse it rather than
            // build another.
            var factory = NSession.Session.SessionFactory;
            var interceptor = new RecordingInterceptor();
            ISession session = null;
            Customer ann = null;
            // Sessions are per thread, so the session opened with the interceptor belongs to that
            // thread only, and this thread's session is left as it was.
            Database.OnNewThread(() => {
                session = NSession.SetSessionFactory(Database.Configure(false), interceptor);
                ann = Saved("Ann");
                Assert.Same(session, NSession.Session);
            });

            Assert.Same(factory, session.SessionFactory);
            // The interceptor saw exactly the saved entity, so the later Save ran through the
            // session opened with it.
            Assert.Equal(new object[] { ann }, interceptor.Saved);
        }

        [Fact]
        public void ConfigurationSetUpBuildsTheFactoryInAFreshProcess()
        {
            // A fresh process has no factory yet, so only there does the Configuration overload
            // build one; the table it writes to was emptied by this test's constructor.
            Database.InFreshProcess(ConfigurationSetUp);
        }

        private static void ConfigurationSetUp()
        {
            var interceptor = new RecordingInterceptor();
            var session = NSession.SetSessionFactory(Database.Configure(false).BuildConfiguration(), interceptor);
            var ann = Service<Customer>.Instance.Save(new Customer { Name = "Ann" });

            Assert.Same(session, NSession.Session);
            Assert.Equal(new object[] { ann }, interceptor.Saved);
            Assert.Equal("Ann", Database.Names());
        }

        [Fact]
        public void SessionIsOnePerThreadAndPerWebRequest()
        {
            var session = NSession.Session;
            Assert.Same(session, SessionManager.Instance.GetSession());
            ISession other = null;
            Database.OnNewThread(() => other = NSession.Session);
            Assert.NotSame(session, other);
            // Closing ends this thread's session, and the next access opens a new one.
            SessionManager.CloseSession();
            Assert.False(session.IsOpen);
            Assert.NotSame(session, NSession.Session);

            var request = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            try
            {
                // With a current HttpContext the session lives in the request's Items under
                // CONTEXT_SESSION instead of on the thread, so a second request gets its own.
                HttpContext.Current = request;
                var requestSession = NSession.Session;
                Assert.Same(requestSession, NSession.Session);
                Assert.Same(requestSession, request.Items["CONTEXT_SESSION"]);
                Assert.NotSame(session, requestSession);

                HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
                Assert.NotSame(requestSession, NSession.Session);
            }
            finally
            {
                // Cleared so that later tests go back to per-thread sessions.
                HttpContext.Current = null;
            }
        }

        [Fact]
        public void ReadsReturnTheMatchingRows()
        {
            var ann = Saved("Ann");
            var bob = Saved("Bob");
            var cid = Saved("Cid");
            NSession.Session.Clear();

            Assert.Equal("Bob", service.GetById(bob.Id).Name);
            Assert.Equal("Cid", service.GetById(cid.Id, true).Name);
            // An id one past the last one saved is expected to be unused, and GetById returns null
            // for it.
            Assert.Null(service.GetById(cid.Id + 1));
            Assert.Equal(new[] { "Ann", "Bob", "Cid" }, service.GetAll().Select(c => c.Name).OrderBy(n => n));
            Assert.Equal(3, service.GetAll(true).Count);
            // With three rows, a first argument of 2 keeps two rows, while a second argument of 2
            // leaves one of the three.
            Assert.Equal(2, service.GetByCriteria(2, null).Count);
            Assert.Single(service.GetByCriteria(null, 2, true));
            // Both expressions apply together, so only rows that satisfy each of them come back.
            Assert.Equal(new[] { "Bob", "Cid" }, service.GetByCriteria(null, null, c => c.Name != "Ann", c => c.Id <= cid.Id).Select(c => c.Name).OrderBy(n => n));
            Assert.Equal(ann.Id, service.GetUniqueByExpression(c => c.Name == "Ann").Id);
            Assert.Null(service.GetUniqueByExpression(true, c => c.Name == "Dee"));

            // An upgrade lock holds the row until the context transaction ends, also when taken again after a commit.
            Action rename = () => Database.Sql("SET lock_timeout = 200; UPDATE \"Customer\" SET name = @p0 WHERE id = @p1", "Cy", cid.Id);
            for (var i = 0; i < 2; i++)
            {
                service.GetById(cid.Id, true);
                // The update runs on a separate connection that waits at most 200 ms for the row,
                // so while the lock is held it fails with a PostgresException instead of hanging.
                Assert.Throws<PostgresException>(rename);
                service.CommitChanges();
            }
            // After the last commit nothing holds the row, so the same update goes through.
            rename();
        }

        [Fact]
        public void WritesStoreValidEntitiesAndRefuseInvalidOnes()
        {
            var ann = service.Save(new Customer { Name = "Ann", Phone = "212-555-0100" });
            Saved("Bob");
            var cid = new Customer { Name = "Cid", Phone = "555-0100", Fax = "112-555-0100" };

            // Both rules fail: Phone on the property and fax on the private field, which the
            // message names by its member name. There is one line per broken rule, and an ordinal
            // sort puts upper-case P before lower-case f.
            var error = Assert.Throws<HibernateValidatorException>(() => service.Save(cid));
            Assert.Equal(new[] { "Phone: not a well-formed phone number", "fax: not a well-formed phone number" },
                         error.Message.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).OrderBy(l => l, StringComparer.Ordinal));
            Assert.Throws<HibernateValidatorException>(() => service.Update(cid));
            Assert.Throws<HibernateValidatorException>(() => service.SaveOrUpdate(cid));
            Assert.Equal("Ann,Bob", Database.Names());

            ann.Name = "Ada";
            // Update writes the changed name of an entity that is already saved; SaveOrUpdate then
            // inserts a new one.
            service.Update(ann);
            service.SaveOrUpdate(new Customer { Name = "Dee", Phone = "313-555-0199" });
            Assert.Equal("Ada,Bob,Dee", Database.Names());
        }

        [Fact]
        public void DeletesRemoveRowsAndRefreshRereadsThem()
        {
            var ann = Saved("Ann");
            var bob = Saved("Bob");
            var cid = Saved("Cid");

            service.Delete(ann);
            NSession.Session.Clear();
            // The session was cleared, so Bob is no longer tracked and is deleted by id alone; a
            // repeat finds no row.
            service.Delete(bob.Id);
            service.Delete(bob.Id); // now a missing id: nothing to delete
            Assert.Equal("Cid", Database.Names());

            cid = service.GetById(cid.Id);
            // The row is changed outside NHibernate, so only Refresh, which rereads the row, shows
            // the new name.
            Database.Sql("UPDATE \"Customer\" SET name = @p0 WHERE id = @p1", "Changed", cid.Id);
            service.Refresh(cid);
            Assert.Equal("Changed", cid.Name);
        }

        [Fact]
        public void BatchesRunEachEntityInItsOwnTransaction()
        {
            var ann = new Customer { Name = "Ann" };
            // The same operation is applied to each entity; ann gets its id here, which the later
            // Delete needs.
            service.OperateCollectionEqually(DataOperation.Save, ann, new Customer { Name = "Bob" });
            Assert.Equal("Ann,Bob", Database.Names());

            service.OperateCollectionDifferently(new Dictionary<Customer, DataOperation> {
                { ann, DataOperation.Delete }, { new Customer { Name = "Cid" }, DataOperation.Save } });
            Assert.Equal("Bob,Cid", Database.Names());

            // Dee, listed first, commits in its own transaction before Eve's invalid phone throws,
            // so Dee stays stored.
            Assert.Throws<HibernateValidatorException>(() => service.OperateCollectionEqually(DataOperation.Save,
                new Customer { Name = "Dee" }, new Customer { Name = "Eve", Phone = "bad" }));
            Assert.Equal("Bob,Cid,Dee", Database.Names());
        }

        [Fact]
        public void UnitOfWorkCommitsOrRollsBackTheContextTransaction()
        {
            var ann = Saved("Ann");
            var session = NSession.Session;
            // The change below is made to a tracked entity inside this transaction; rolling back
            // discards it and closes the session.
            SessionManager.Instance.BeginTransaction();
            ann.Name = "Rolled back";
            service.RollBackChanges();
            Assert.False(session.IsOpen);
            Assert.NotSame(session, NSession.Session);
            Assert.Equal("Ann", Database.Names());

            // ann belonged to the closed session, so it is loaded again in the new one before
            // being changed.
            ann = service.GetById(ann.Id);
            SessionManager.Instance.BeginTransaction();
            ann.Name = "Committed";
            service.CommitChanges();
            Assert.Equal("Committed", Database.Names());

            // No transaction was begun this time, yet CommitChanges still writes the change.
            ann.Name = "Flushed";
            service.CommitChanges();
            Assert.Equal("Flushed", Database.Names());
        }

        [Fact]
        public void EvictionSendsTheNextReadToTheDatabase()
        {
            var ann = Saved("Ann");
            Func<string, string> renameAndRead = name => {
                Database.Sql("UPDATE \"Customer\" SET name = @p0 WHERE id = @p1", name, ann.Id);
                NSession.Session.Clear();
                return service.GetById(ann.Id).Name;
            };

            // This read fills the second-level cache, so later reads that only clear the session
            // return the cached name, not the renamed row.
            NSession.Session.Clear();
            service.GetById(ann.Id);
            Assert.Equal("Ann", renameAndRead("One"));
            // Evicting this one entity sends the next read to the database; that read caches the
            // row again, which is why Three stays hidden behind Two.
            NSession.Evict_Persistent_Class(typeof(Customer), ann.Id);
            Assert.Equal("Two", renameAndRead("Two"));
            Assert.Equal("Two", renameAndRead("Three"));
            // Evicting by class alone drops every cached Customer, and the next read caches again
            // in the same way.
            NSession.Evict_Persistent_Class(typeof(Customer));
            Assert.Equal("Four", renameAndRead("Four"));
            Assert.Equal("Four", renameAndRead("Five"));
            NSession.Evict_All_Objects_From_Cache();
            Assert.Equal("Six", renameAndRead("Six"));
        }

        [Fact]
        public void DomainObjectsAreEqualByIdHash()
        {
            // Equal ids of the same type give equal objects; another type with the same id does
            // not.
            Assert.Equal(new Customer { Id = 7 }, new Customer { Id = 7 });
            Assert.NotEqual(new Customer { Id = 7 }, new Customer { Id = 8 });
            Assert.False(new Customer { Id = 7 }.Equals(new Tag { Id = 7 }));
            // 1 and 2^32 differ, but Int64 gives them the same hash.
            Assert.Equal(new Tag { Id = 1 }, new Tag { Id = 1L << 32 });
            Assert.NotEqual(new Label { Id = "a" }, new Label());
        }

        [Fact]
        public void ServicesAreOneInstancePerClosedType()
        {
            Assert.Same(Service<Customer>.Instance, Service<Customer>.Instance);
            Assert.Same(Service<Customer, int>.Instance, Service<Customer, int>.Instance);
            // Each closed generic type has its own singleton, so the one-argument and two-argument
            // services are different objects.
            Assert.NotSame((object)Service<Customer>.Instance, Service<Customer, int>.Instance);

            IGenericService<Customer, int> generic = Service<Customer, int>.Instance;
            var ann = generic.Save(new Customer { Name = "Ann" });
            // Data saved through the IGenericService view is read back through the other service.
            Assert.Equal("Ann", Service<Customer>.Instance.GetById(ann.Id).Name);
        }
    }
}
