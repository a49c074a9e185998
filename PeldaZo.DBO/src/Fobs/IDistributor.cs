/*
 * Declares a distributor data object with a number, code and name, tied to its factory through the
 * Factory attribute and GetFactory.
 */
namespace PeldaZo.DBO.Fobs
{
    /// <summary>
    /// Represents an AutoTraq Distributor.
    /// </summary>
    [Factory(FactoryType = typeof(DistributorFactory))]
    public interface IDistributor : IDBObject
    {
        int DistributorID { get; }

        string Code { get; }

        string Name { get; }

        DistributorFactory GetFactory();
    }
}
