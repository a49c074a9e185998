/*
 * Read-only record of a lock's asset and customer tags, assigned user, location, service dates,
 * sales and zone route numbers with their fobs, deletion flag and authorizing user. InfoSource and
 * IsInfoSourceTrusted are the only members with setters.
 */
namespace PeldaZo.AutoTraq.DBO
{
    using System;

    using PeldaZo.DBO;
    using PeldaZo.DBO.Fobs;
    using PeldaZo.DBO.Users;

    public interface IAutoTraqLockInformation
    {
        string AssetTag { get; }
        string CustomerTag { get; }
        IUser AssignedUser { get; }
        string LocationName { get; }
        IPhysicalAddress LocationAddress { get; }
        DateTimeOffset DateInService { get; }
        DateTimeOffset EndDate { get; }
        int SalesRouteNumber { get; }
        int ZoneRouteNumber { get; }
        IFobInfo RouteFob { get; }
        IFobInfo ZoneFob { get; }
        bool Deleted { get; }
        string InfoSource { get; set; }
        bool IsInfoSourceTrusted { get; set; }
        IUser AuthorizedBy { get; }
    }
}
