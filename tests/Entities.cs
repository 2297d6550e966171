using System;
using System.Collections.Generic;
using NHibernate.Sidekick.Data.Domain;
using NHibernate.Sidekick.Utils.Validations;

namespace Sidekick.Tests
{
    /// <summary>
    /// The entity of the Data and Services tests: a phone number rule on a property and on a field.
    /// </summary>
    public class Customer : DomainObject<Customer, int>
    {
        [Phone]
        private string fax;

        public virtual string Fax { get { return fax; } set { fax = value; } }

        public virtual string Name { get; set; }

        [Phone]
        public virtual string Phone { get; set; }
    }

    /// <summary>
    /// Not mapped: a long identifier, for equality by Id hash.
    /// </summary>
    public class Tag : DomainObject<Tag, long>
    {
    }

    /// <summary>
    /// Not mapped: a string identifier, null until one is given.
    /// </summary>
    public class Label : DomainObject<Label, string>
    {
    }
}

namespace Sidekick.Tests.Conventions
{
    /// <summary>
    /// Parent of a one-to-many and one side of a many-to-many, with an Int32 id and two dates.
    /// </summary>
    public class PurchaseOrder : DomainObject<PurchaseOrder, int>
    {
        public virtual DateTime OrderedOn { get; set; }
        public virtual DateTime? ShippedOn { get; set; }
        public virtual string ExtraordinarilyLongCustomerReference { get; set; }
        public virtual IList<InternationalShipmentOrderLine> InternationalShipmentOrderLines { get; set; } = new List<InternationalShipmentOrderLine>();
        public virtual IList<CatalogueProduct> CatalogueProducts { get; set; } = new List<CatalogueProduct>();
    }

    /// <summary>
    /// Child with its many-to-one back to the order; its name is longer than 30 characters once underscored.
    /// </summary>
    public class InternationalShipmentOrderLine : DomainObject<InternationalShipmentOrderLine, int>
    {
        public virtual PurchaseOrder PurchaseOrder { get; set; }
        public virtual int Quantity { get; set; }
    }

    /// <summary>
    /// The other side of the many-to-many, with a non-integer id.
    /// </summary>
    public class CatalogueProduct : DomainObject<CatalogueProduct, Guid>
    {
        public virtual string Name { get; set; }
        public virtual IList<PurchaseOrder> PurchaseOrders { get; set; } = new List<PurchaseOrder>();
    }
}
