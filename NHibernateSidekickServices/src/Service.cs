using System;
using System.Globalization;
using NHibernate.Sidekick.Data.Domain;
using NHibernate.Sidekick.Services.Interfaces;

namespace NHibernate.Sidekick.Services
{
    /// <summary>
    /// Singleton Service which can be used w/out any factory or manager classes (Default Identifier has Int32 type) and inherits AbstractService.
    /// </summary>
    /// <typeparam name="T">Entity</typeparam>
    public sealed class Service<T> : AbstractService<T, Int32> where T : DomainObject<T, Int32>
    {
        #region Properties

        /// <summary>
        /// Static field (Type of the class is created when referenced first time)
        /// </summary>
        public static Service<T> Instance { get { return Nested.Service; } }

        #endregion

        #region Nested Classes

        /// <summary>
        /// Creates instance of the service when Service.Instance is referenced (Lazy)
        /// </summary>
        private class Nested
        {
            /// <summary>
            /// The static initializer of this nested class runs only when Instance is first read,
            /// and the CLR runs it once and thread-safely, so the singleton is created lazily
            /// without a lock.
            /// </summary>
            internal static readonly Service<T> Service = new Service<T>();

            /// <summary>
            /// A nested class with no explicit static constructor may be marked beforefieldinit, so
            /// the exact moment of creation is not guaranteed; it still happens once.
            /// </summary>
            public Nested()
            {
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Private constructor (Singleton)
        /// </summary>
        private Service()
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Only T is shown because the identifier type is always Int32 here.
        /// </summary>
        public override string ToString()
        {
            // The text is formatted with the current culture, so it may change between locales; it
            // is for display, not parsing.
            return string.Format(CultureInfo.CurrentCulture, "Service for {0}", typeof(T));
        }

        #endregion
    }

    /// <summary>
    /// Singleton Service which can be used w/out any factory or manager classes (Same as Service - but Identifier type is set by user) and inherits AbstractService.
    /// </summary>
    /// <typeparam name="T">Entity</typeparam>
    /// <typeparam name="TId">Identifier of the Entity</typeparam>
    public sealed class Service<T, TId> : AbstractService<T, TId> where T : DomainObject<T, TId>
    {
        #region Properties

        /// <summary>
        /// Static field (Type of the class is created when referenced first time)
        /// </summary>
        public static Service<T, TId> Instance { get { return Nested.Service; } }

        #endregion

        #region Nested Classes

        /// <summary>
        /// Creates instance of the service when Service.Instance is referenced (Lazy)
        /// </summary>
        private class Nested
        {
            /// <summary>
            /// Each closed pair of T and TId has its own static field, so Service&lt;A, int&gt; and
            /// Service&lt;A, long&gt; are separate singletons.
            /// </summary>
            internal static readonly Service<T, TId> Service = new Service<T, TId>();

            /// <summary>
            /// Having instances of Nested does not matter; only its static field is used.
            /// </summary>
            public Nested()
            {
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Private constructor (Singleton)
        /// </summary>
        private Service()
        {
        }

        #endregion

        #region Methods

        public override string ToString()
        {
            // TId is left out of the text, so two services for the same T with different
            // identifier types show the same string.
            return string.Format(CultureInfo.CurrentCulture, "Service for {0}", typeof(T));
        }

        #endregion
    }
}
