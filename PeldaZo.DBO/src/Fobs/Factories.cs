using System;
using System.Collections.Generic;

namespace PeldaZo.DBO.Fobs
{
    /// <summary>
    /// The fob types. Each type property always returns the same instance.
    /// </summary>
    public abstract class FobTypeFactory : IDBOFactory
    {
        public abstract IFobType FobTypeFrom(int typeid);

        public abstract IFobType FobTypeFrom(string typeCode);

        public abstract IFobType CreateFobTypeFromDefinition(int id, string fobType, bool supportsConstraints);

        public abstract IFobType UnknownFobType { get; }

        public abstract IFobType Economy { get; }

        public abstract IFobType P1 { get; }

        public abstract IFobType StandardZone { get; }

        public abstract IFobType StandardRoute { get; }

        public abstract IFobType AutoTraqZone { get; }

        public abstract IFobType AutoTraqRoute { get; }

        public abstract IFobType Gen1 { get; }

        public abstract IFobType SwitchRouteEmulator { get; }

        public abstract IFobType FobSafeKeypadEmulator { get; }
    }

    /// <summary>
    /// Creates fobs, from their parts or from the four bytes a device holds.
    /// </summary>
    public abstract class FobFactory : IDBOFactory
    {
        public abstract IFobInfo CreateFobInfo(IDistributor distributor, IFobType fobtype, int keycode, int keyindex);

        public abstract IFobInfo FobInfoFromBytes(byte[] bytes, IFobType fobType);

        /// <summary>
        /// Copies the uploaded properties into the fob; true when something changed.
        /// </summary>
        public abstract bool UpdateAutoTraqFobProperties(IAutoTraqFob fob, IAutoTraqFobProperties autoTraqProperties);

        /// <summary>
        /// Records the constraints (may be null) and expiration the fob reported; true when
        /// something changed.
        /// </summary>
        public abstract bool UpdateAutoTraqFobReportedConstraints(IAutoTraqFob fob, IFobConstraints constraints, DateTimeOffset expirationTime);

        /// <summary>
        /// Tells the factory that data it may hold about fobs is out of date.
        /// </summary>
        public virtual void HintAllFobsChanged()
        {
        }

        public virtual void HintFobChanged(IDistributor distributor, IFobType fobtype, int keycode, int keyindex)
        {
        }
    }

    /// <summary>
    /// Creates distributors and maps distributor ids to their 2 or 3 letter codes and back.
    /// </summary>
    public abstract class DistributorFactory : IDBOFactory
    {
        public abstract IDistributor CreateDistributor(int distributorId);

        public abstract IDistributor CreateDistributor(string distributorCode);

        public abstract IDistributor CreateDistributor(int distributorID, string name);

        public abstract IDistributor CreateDistributor(string distributorCode, string name);

        public abstract IDistributor GetBlankDistributor();

        public abstract string DistributorCodeFromId(int distributorId);

        public abstract int DistributorIdFromCode(string distributorCode);
    }

    public abstract class FobConstraintsModeFactory : IDBOFactory
    {
        public abstract IFobConstraintsMode TotalAccesses { get; }

        public abstract IFobConstraintsMode VendorsPerDay { get; }
    }

    public abstract class FobSettingsTemplateFactory : IDBOFactory
    {
        public abstract IFobSettingsTemplate CreateFobSettingsTemplate(int templateid, string description, IFobConstraintsMode mode, int accessesAllowed,
            int startTime, int stopTime, int daysUntilExpiration, byte validDow);

        public abstract IFobSettingsTemplate CreateFobSettingsTemplate(int templateid, string description, IFobConstraintsMode mode, int accessesAllowed,
            int startTime, int stopTime, int daysUntilExpiration, bool isEnabled, IEnumerable<DayOfWeek> validDays);

        public abstract IFobSettingsTemplate CreateFobSettingsTemplate(IFobConstraintsMode mode, int accessesAllowed,
            int startTime, int stopTime, int daysUntilExpiration, bool isEnabled, IEnumerable<DayOfWeek> validDays);

        public abstract IFobSettingsTemplate CreateFobSettingsTemplate(IFobConstraintsMode mode, int accessesAllowed,
            int startTime, int stopTime, int daysUntilExpiration, byte validDow);
    }

    public interface IStandardFob : IFobInfo
    {
    }

    public interface IEconomyFob : IFobInfo
    {
    }
}
