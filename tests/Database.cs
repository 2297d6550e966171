using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using FluentNHibernate.Automapping;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using FluentNHibernate.Conventions.Helpers;
using NHibernate;
using NHibernate.Cache;
using NHibernate.Sidekick.Services.Data;
using NHibernate.Tool.hbm2ddl;
using NHibernate.Type;
using Npgsql;
using Xunit;

// All tests share one PostgreSQL database, so they may not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sidekick.Tests
{
    /// <summary>
    /// The test database and the configuration that the tests hand to the library, as a program would.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// The connection string comes from SIDEKICK_DB; the default is the database that .ci/run sets up here.
        /// </summary>
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("SIDEKICK_DB")
            ?? "Host=localhost;Database=sidekick;Username=sidekick;Password=sidekick";

        private static readonly Lazy<bool> SharedFactory = new Lazy<bool>(() => {
            NSession.SetSessionFactory(Configure(true), null);
            return true;
        });

        /// <summary>
        /// Customer mapped by automapping, cached in NHibernate's HashtableCacheProvider.
        /// </summary>
        public static FluentConfiguration Configure(bool createSchema)
        {
            return Fluently.Configure()
                .Database(PostgreSQLConfiguration.PostgreSQL83.ConnectionString(ConnectionString))
                .Cache(cache => cache.UseSecondLevelCache().UseQueryCache().ProviderClass<HashtableCacheProvider>())
                .Mappings(m => m.AutoMappings.Add(AutoMap.AssemblyOf<Customer>().Where(t => t == typeof(Customer))
                    .Conventions.Add(ConventionBuilder.Class.Always(c => c.Cache.NonStrictReadWrite()))))
                .ExposeConfiguration(cfg => { if (createSchema) new SchemaExport(cfg).Create(false, true); });
        }

        /// <summary>
        /// Builds the process's one session factory once, then empties the Customer table and the caches.
        /// </summary>
        public static void Reset()
        {
            var ready = SharedFactory.Value;
            Sql("DELETE FROM \"Customer\"");
            NSession.Session.SessionFactory.Evict(typeof(Customer));
            NSession.Session.SessionFactory.EvictQueries();
            NSession.Session.Clear();
        }

        /// <summary>
        /// Runs SQL beside NHibernate; values go in as parameters @p0, @p1, ...
        /// </summary>
        public static object Sql(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                for (var i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("p" + i, values[i]);
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The customers' names in the table, in order, joined by commas.
        /// </summary>
        public static string Names()
        {
            return Sql("SELECT string_agg(name, ',' ORDER BY name) FROM \"Customer\"") as string;
        }

        /// <summary>
        /// Runs the action on a thread of its own (with its own call context) and rethrows what it threw.
        /// </summary>
        public static void OnNewThread(Action action)
        {
            Exception error = null;
            var thread = new Thread(() => { try { action(); } catch (Exception e) { error = e; } });
            thread.Start();
            thread.Join();
            if (error != null) throw new Exception("On the other thread: " + error.Message, error);
        }

        /// <summary>
        /// Runs a static method of the tests in a process of its own, where the library builds its session factory anew
        /// (a process, since Mono 6.8 was seen to abort when Npgsql loads in a second AppDomain).
        /// </summary>
        public static void InFreshProcess(Action scenario)
        {
            var arguments = string.Format("\"{0}\" {1} {2}", typeof(Database).Assembly.Location, scenario.Method.DeclaringType.FullName, scenario.Method.Name);
            using (var process = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, error);
            }
        }

        /// <summary>
        /// The entry point of that process: runs the static method named by type and method name.
        /// </summary>
        public static void Main(string[] args)
        {
            typeof(Database).Assembly.GetType(args[0]).GetMethod(args[1], BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        }
    }

    /// <summary>
    /// Remembers every entity that its session saves.
    /// </summary>
    public class RecordingInterceptor : EmptyInterceptor
    {
        public readonly List<object> Saved = new List<object>();

        public override bool OnSave(object entity, object id, object[] state, string[] propertyNames, IType[] types)
        {
            Saved.Add(entity);
            return false;
        }
    }
}
