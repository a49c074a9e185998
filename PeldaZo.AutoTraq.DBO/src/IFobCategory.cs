/*
 * Defines a fob category with a comparable ID, name, description and a user-added flag.
 */
using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;

namespace PeldaZo.AutoTraq.DBO
{
    using System;

    /// <summary>
    /// A category for fobs.
    /// </summary>
    [Factory(FactoryType = typeof (FobCategoryFactory))]
    public interface IFobCategory : IDBObject, IComparable
    {
        /// <summary>
        /// Typed as IComparable, so the key's concrete type is left to implementers.
        /// </summary>
        IComparable CategoryID { get; }
        string CategoryName { get; }
        string Description { get; }
        bool UserAdded { get; }
        /// <summary>
        /// Returns a FobCategoryFactory, the type named by the Factory attribute.
        /// </summary>
        FobCategoryFactory GetFactory();
    }
}
