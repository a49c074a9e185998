/*
 * Holds one logon audit entry: who authenticated, from which station, when, how, and with what
 * agent, tagged with the database instance it belongs to.
 */
using PeldaZo.DBO.Users;

namespace PeldaZo.AutoTraq.DBO
{
    using System;

    public class LogonAuditRecord : PeldaZo.DBO.DBObject, IDBInstanceObject
    {
        /// <summary>
        /// All values are fixed here, since the private setters leave no other way to change them.
        /// The unique ID goes to the DBObject base.
        /// </summary>
        public LogonAuditRecord(IComparable uniqueID, Guid dbInstanceid, IUser authuser, Guid stationId, DateTimeOffset timestamp, string accessType, string method, string agent)
            : base(uniqueID)
        {
            DBInstanceID = dbInstanceid;
            AuthUser = authuser;
            Agent = agent;
            AccessType = accessType;
            Method = method;
            StationID = stationId;
            Timestamp = timestamp;
        }

        public DateTimeOffset Timestamp { get; private set; }
        public IUser AuthUser { get; private set; }
        public Guid StationID { get; private set; }
        public string Agent { get; private set; }
        public string Method { get; private set; }
        public string AccessType { get; private set; }
        public Guid DBInstanceID { get; private set; }
    }
}
