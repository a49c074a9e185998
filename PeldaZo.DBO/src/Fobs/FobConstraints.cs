using System;

namespace PeldaZo.DBO.Fobs
{
    /// <summary>
    /// The constraints object provides basic behavior for notifying a visitor based on time constraints.
    /// </summary>
    public interface IFobConstraints : IDBObject
    {
        // The access counts starting an a week day of the week.
        int AccessesAllowed { get; }

        // The recurring mode of this constraint - given by number
        IFobConstraintsMode ConstraintsMode { get; }

        // Represents the number of minutes offset into the day to start tracking recurring constraints.
        // If the same day/time value then recurring constraints are between the same days.  If validation does not
        // span more than one day, use the ConstraintIsValid.
        int StartTime { get; }

        // Represents the number of minutes offset into the day to stop tracking recurring constraints.
        // If the same day/time value then recurring constraints are between the same days.  If validation does not
        // span more than one day, use the ConstraintIsValid.
        int StopTime { get; }

        // The number of days after the first access that the constraints remain valid (for Limited mode)
        int DaysUntilExpiration { get; }

        // Determines if the constraints are enabled or not
        bool IsEnabled { get; }

        // Returns true if the constraints are valid on a particular day.  This checks both recurring constraints
        // and if the constraints are within bounding constraints.
        bool IsValid(DayOfWeek day);
    }

    /// <summary>
    /// The constraints mode specifies the mode of constraints recurrence.
    /// </summary>
    [Factory(FactoryType = typeof(FobConstraintsModeFactory))]
    public interface IFobConstraintsMode
    {
        /// <summary>
        /// Mode is identified by number, with Name for display.
        /// </summary>
        int ConstraintsModeID { get; }

        string Name { get; }

        FobConstraintsModeFactory GetFactory();
    }

    /// <summary>
    /// Represents template settings that can be applied to an AutoTraq fob
    /// </summary>
    [Factory(FactoryType = typeof(FobSettingsTemplateFactory))]
    public interface IFobSettingsTemplate : IComparable, IFobConstraints
    {
        /// <summary>
        /// A template is itself a constraints object, so it can be applied directly.
        /// </summary>
        int TemplateID { get; }

        string Description { get; }

        FobSettingsTemplateFactory GetFactory();
    }

    /// <summary>
    /// An interface to a service that provides the settings template for an AutoTraq fob.
    /// </summary>
    public interface IFobSettingsProvider
    {
        /// <summary>
        /// Settings live with the provider rather than the fob.
        /// </summary>
        IFobSettingsTemplate GetFobSettingsTemplate(IAutoTraqFob fob);

        void SetFobSettingsTemplate(IAutoTraqFob fob, IFobSettingsTemplate settings);
    }
}
