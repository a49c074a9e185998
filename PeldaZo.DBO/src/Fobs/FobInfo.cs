/*
 * Declares the data-object contracts for a fob and its type. Both extend IDBObject, carry a
 * Factory attribute that names their factory class, and expose GetFactory to return that factory.
 */
using System;

namespace PeldaZo.DBO.Fobs
{
    /// <summary>
    /// A data object for FPC fobs 
    /// </summary>
    [Factory(FactoryType = typeof(FobFactory))]
    public interface IFobInfo : IDBObject
    {
        /// <summary>
        /// Each fob points to one distributor and one fob type, and both of those are data objects
        /// with their own factories.
        /// </summary>
        IDistributor Distributor { get; }

        IFobType Type { get; }

        int KeyCode { get; }

        int KeyIndex { get; }

        byte[] EncodedBytes { get; }
        
        string KeyLabel { get; }

        bool IsBlankKey();

        bool IsAutotraq();

        bool IsStandard();

        bool IsEconomy();

        bool IsP1();

        bool IsRoute();

        bool IsZone();

        bool IsEmulated();

        FobFactory GetFactory();
    }

    [Factory(FactoryType = typeof(FobTypeFactory))]
    public interface IFobType : IDBObject
    {
        int TypeID { get; }

        string TypeName { get; }

        string TypeLabel { get; }

        bool SupportsConstraints { get; }

        FobTypeFactory GetFactory();
    }
}
