/*
 * Holds a lock's descriptive data (tags, assigned user, location, service dates, route and zone
 * fobs, deletion and source flags). Only InfoSource and IsInfoSourceTrusted can be set from
 * outside the assembly.
 */
using System;

using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Users;

namespace PeldaZo.AutoTraq.DBO.HelperTypes
{
    class ATLockInfo : IAutoTraqLockInformation
    {        
        internal ATLockInfo() 
        {
            // The location starts as BasicPhysicalAddress.NONE rather than null, so readers get an
            // address object even when none was assigned.
            this.LocationAddress = BasicPhysicalAddress.NONE;
        }

        public string AssetTag { get; internal set; }

        public string CustomerTag { get; internal set; }
        public IUser AssignedUser { get; internal set; }
        public string LocationName { get; internal set; }
        public IPhysicalAddress LocationAddress { get; internal set; }
        public DateTimeOffset DateInService { get; internal set; }
        public DateTimeOffset EndDate { get; internal set; }

        public int SalesRouteNumber { get; internal set; }
        public int ZoneRouteNumber { get; internal set; }
        public IFobInfo RouteFob { get; internal set; }
        public IFobInfo ZoneFob { get; internal set; }

        public bool Deleted { get; internal set; }
        public string InfoSource { get; set; }
        public bool IsInfoSourceTrusted { get; set; }
        public IUser AuthorizedBy { get; internal set; }
    }
}
