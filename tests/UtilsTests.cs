/*
 * Checks the string helpers and the two sets of mapping conventions by building NHibernate
 * mappings for the PurchaseOrder group of entities and reading the names, keys, cascades,
 * generators and SQL types they produce. Each convention test then runs SaveAndLoad in a fresh
 * process, where the library's session factory can still be set to that set's configuration. That
 * round trip shows the schema the set creates works for saving and loading.
 */
using System;
using System.Linq;
using FluentNHibernate.Automapping;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using FluentNHibernate.Conventions;
using NHibernate.Mapping;
using NHibernate.Sidekick.Data.NHibernate;
using NHibernate.Sidekick.Services;
using NHibernate.Sidekick.Services.Data;
using NHibernate.Sidekick.Utils.Extensions;
using NHibernate.Sidekick.Utils.MappingConventions;
using NHibernate.Tool.hbm2ddl;
using Sidekick.Tests.Conventions;
using Xunit;

namespace Sidekick.Tests
{
    /// <summary>
    /// StringHelper, and the two sets of mapping conventions added to an automapping as a program adds them.
    /// </summary>
    public class UtilsTests
    {
        /// <summary>
        /// SaveAndLoad tells the two sets apart by reference; this also holds in the fresh process,
        /// since each wrapper passes this same static field.
        /// </summary>
        private static readonly IConvention[] PlainSet = {
            new CamelCaseToUnderscoreNamingConvention(), new NHibernate.Sidekick.Utils.MappingConventions.ForeignKeyConvention(),
            new ManyToManyTableNamingConvention(), new ForeignKeyConstraintConvention(), new CascadeAllConvention() };

        private static readonly IConvention[] OracleSet = {
            new OracleNamingConvention(), new OracleForeignKeyConvention(), new OraclePrimaryKeySequenceConvention(), new OracleDateTimeTypeConvention() };

        /// <summary>
        /// Only the types in the Conventions namespace are mapped, so Customer and the other test
        /// entities stay out; schema creation is optional because the mapping checks only read the
        /// configuration.
        /// </summary>
        private static FluentConfiguration Configure(IConvention[] conventions, bool createSchema)
        {
            return Fluently.Configure()
                .Database(PostgreSQLConfiguration.PostgreSQL83.ConnectionString(Database.ConnectionString))
                .Mappings(m => m.AutoMappings.Add(AutoMap.AssemblyOf<PurchaseOrder>()
                    .Where(t => t.Namespace == typeof(PurchaseOrder).Namespace).Conventions.Add(conventions)))
                .ExposeConfiguration(cfg => { if (createSchema) new SchemaExport(cfg).Create(false, true); });
        }

        private static NHibernate.Cfg.Configuration Mapping(IConvention[] conventions)
        {
            // BuildMappings fills in the tables, columns and keys that the checks read, without
            // building a session factory.
            var cfg = Configure(conventions, false).BuildConfiguration();
            cfg.BuildMappings();
            return cfg;
        }

        private static Column Column(PersistentClass entity, string property)
        {
            return entity.GetProperty(property).ColumnIterator.Cast<Column>().Single();
        }

        private static string KeyColumns(Collection collection)
        {
            return string.Join(",", collection.Key.ColumnIterator.Select(c => c.Text));
        }

        [Fact]
        public void StringHelperNamesAsItsCommentsSay()
        {
            // Each upper-case letter after the first starts a new word, so ID becomes I_D, and
            // trailing underscores are dropped.
            Assert.Equal("Order_Line", "OrderLine".ToUnderscoredNaming());
            Assert.Equal("I_D", "ID".ToUnderscoredNaming());
            Assert.Equal("Order_Line", "OrderLine__".ToUnderscoredNaming());
            // The first 30 characters end in an underscore, Extraordinarily_Long_Customer_, which
            // is dropped, leaving 29.
            Assert.Equal("Extraordinarily_Long_Customer", "Extraordinarily_Long_Customer_Reference".Truncate(30));
            Assert.Equal("Order", "Order".Truncate(30));
            Assert.Equal("'Order'", "Order".WrapInCharacter('\''));
        }

        [Fact]
        public void PlainSetNamesKeysAndCascadesAndMakesAWorkingSchema()
        {
            var cfg = Mapping(PlainSet);
            var order = cfg.GetClassMapping(typeof(PurchaseOrder));
            var line = cfg.GetClassMapping(typeof(InternationalShipmentOrderLine));
            var lines = cfg.GetCollectionMapping(typeof(PurchaseOrder).FullName + ".InternationalShipmentOrderLines");
            var products = cfg.GetCollectionMapping(typeof(PurchaseOrder).FullName + ".CatalogueProducts");

            // The plain set underscores table and column names at full length but builds the key
            // column Id_PurchaseOrder from the unchanged class name.
            Assert.Equal("Purchase_Order", order.Table.Name);
            Assert.Equal("International_Shipment_Order_Line", line.Table.Name);
            Assert.Equal("Extraordinarily_Long_Customer_Reference", Column(order, "ExtraordinarilyLongCustomerReference").Name);
            Assert.Equal("Id_PurchaseOrder", KeyColumns(lines));
            Assert.Equal("Id_PurchaseOrder", Column(line, "PurchaseOrder").Name);
            // Here the name is FK_ followed by the first 27 characters of the child's class name,
            // 30 characters in all.
            Assert.Equal("FK_InternationalShipmentOrderL", ((SimpleValue)lines.Key).ForeignKeyName);
            // Cascade all on both ends of the one-to-many is what lets SaveAndLoad store the lines
            // along with their order.
            Assert.Equal("all", order.GetProperty("InternationalShipmentOrderLines").Cascade);
            Assert.Equal("all", line.GetProperty("PurchaseOrder").Cascade);
            Assert.Equal("CatalogueProduct_PurchaseOrder", products.CollectionTable.Name);
            Assert.Equal("Id_PurchaseOrder", KeyColumns(products));

            Database.InFreshProcess(SaveAndLoadWithPlainSet);
        }

        [Fact]
        public void OracleSetCutsNamesAndSetsSequencesAndDatesAndMakesAWorkingSchema()
        {
            var cfg = Mapping(OracleSet);
            var order = cfg.GetClassMapping(typeof(PurchaseOrder));
            var line = cfg.GetClassMapping(typeof(InternationalShipmentOrderLine));
            var lines = cfg.GetCollectionMapping(typeof(PurchaseOrder).FullName + ".InternationalShipmentOrderLines");
            var products = cfg.GetCollectionMapping(typeof(PurchaseOrder).FullName + ".CatalogueProducts");
            var orderId = (SimpleValue)order.Identifier;

            Assert.Equal("Purchase_Order", order.Table.Name);
            // The Oracle set cuts table and column names to 30 characters, drops a trailing
            // underscore as Truncate does, and also underscores the key column.
            Assert.Equal("International_Shipment_Order_L", line.Table.Name);
            Assert.Equal("Extraordinarily_Long_Customer", Column(order, "ExtraordinarilyLongCustomerReference").Name);
            Assert.Equal("Id_Purchase_Order", KeyColumns(lines));
            Assert.Equal("Id_Purchase_Order", Column(line, "PurchaseOrder").Name);
            Assert.Equal("Catalogue_Product_Purchase_Ord", products.CollectionTable.Name);
            // The Int32 id gets a sequence named after the class, while the Guid id of
            // CatalogueProduct keeps another generator.
            Assert.Equal("sequence", orderId.IdentifierGeneratorStrategy);
            Assert.Equal("SEQ_PurchaseOrder", orderId.IdentifierGeneratorProperties["sequence"]);
            Assert.NotEqual("sequence", ((SimpleValue)cfg.GetClassMapping(typeof(CatalogueProduct)).Identifier).IdentifierGeneratorStrategy);
            // Only the non-nullable DateTime becomes a date column; the nullable one keeps its
            // default type, which is left null here.
            Assert.Equal("date", Column(order, "OrderedOn").SqlType);
            Assert.Null(Column(order, "ShippedOn").SqlType);

            Database.InFreshProcess(SaveAndLoadWithOracleSet);
        }

        private static void SaveAndLoadWithPlainSet()
        {
            SaveAndLoad(PlainSet);
        }

        private static void SaveAndLoadWithOracleSet()
        {
            SaveAndLoad(OracleSet);
        }

        /// <summary>
        /// Saves an order with two lines and a product through the services, then loads it back in a clean session.
        /// </summary>
        private static void SaveAndLoad(IConvention[] conventions)
        {
            // This runs in the fresh process, so it sets the factory and recreates the schema for
            // this convention set.
            NSession.SetSessionFactory(Configure(conventions, true), null);
            // Saved first because under the Oracle set nothing cascades, and the order's link
            // needs a stored product.
            var product = Service<CatalogueProduct, Guid>.Instance.Save(new CatalogueProduct { Name = "Lamp" });
            var order = new PurchaseOrder { OrderedOn = new DateTime(2026, 12, 13, 15, 30, 0), ExtraordinarilyLongCustomerReference = "R-1" };
            order.CatalogueProducts.Add(product);
            product.PurchaseOrders.Add(order);
            var lines = new[] { new InternationalShipmentOrderLine { PurchaseOrder = order, Quantity = 2 },
                                new InternationalShipmentOrderLine { PurchaseOrder = order, Quantity = 3 } };
            if (conventions == PlainSet)
            {
                // Cascade: the lines are saved with their order.
                foreach (var line in lines) order.InternationalShipmentOrderLines.Add(line);
                Service<PurchaseOrder>.Instance.Save(order);
            }
            else
            {
                // No cascade: the lines are saved after their order, and are found by the key column that both sides name.
                Service<PurchaseOrder>.Instance.Save(order);
                Service<InternationalShipmentOrderLine>.Instance.OperateCollectionEqually(DataOperation.Save, lines);
                // The sequence's last value equals the order's id, which shows the id came from
                // it; last_value is a bigint, hence the cast to long.
                Assert.Equal((long)order.Id, Database.Sql("SELECT last_value FROM seq_purchaseorder"));
            }

            // Cleared so the order and its collections come from the database, not from the
            // instances saved above.
            NSession.Session.Clear();
            var loaded = Service<PurchaseOrder>.Instance.GetById(order.Id);
            // Sorted, since the order of the collection is not fixed.
            Assert.Equal(new[] { 2, 3 }, loaded.InternationalShipmentOrderLines.Select(l => l.Quantity).OrderBy(q => q));
            Assert.Equal("Lamp", loaded.CatalogueProducts.Single().Name);
            Assert.Equal("R-1", loaded.ExtraordinarilyLongCustomerReference);
            // The Oracle set's date column drops the 15:30 time, so only the day survives the
            // round trip.
            Assert.Equal(conventions == PlainSet ? order.OrderedOn : order.OrderedOn.Date, loaded.OrderedOn);
        }
    }
}
