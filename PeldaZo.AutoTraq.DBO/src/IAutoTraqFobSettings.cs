/*
 * Describes the settings for a fob: its constraints, manager, assigned user, category, route
 * number, whether it is applied, and when it was first applied, last applied and last changed.
 * GetFactory returns an AutoTraqFobSettingsFactory, the type named by the Factory attribute.
 */
using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Users;

namespace PeldaZo.AutoTraq.DBO
{
    using System;

    [Factory(FactoryType = typeof (AutoTraqFobSettingsFactory))]
    public interface IAutoTraqFobSettings : IFobConstraints, IDBObject, IComparable
    {
        IUser ManagedBy { get; }
        IUser AssignedUser { get; }
        IFobCategory Category { get; }
        int RouteNumber { get; }
        bool Applied { get; }

        DateTimeOffset DateWhenFirstApplied { get; }

        DateTimeOffset DateWhenLastApplied {get;}
        DateTimeOffset SettingsChangedDate {get;}
        AutoTraqFobSettingsFactory GetFactory();
    }
}
