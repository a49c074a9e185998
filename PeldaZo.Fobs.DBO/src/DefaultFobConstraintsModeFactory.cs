/*
 * Builds the two constraint modes once, numbered 0 and 1, each given this factory, and returns
 * those same two instances from every call on the shared Instance.
 */
using PeldaZo.DBO.Fobs;

namespace PeldaZo.Fobs.DBO
{
    /// <summary>
    /// The two constraint modes. Their names are stored in the databases.
    /// </summary>
    public class DefaultFobConstraintsModeFactory
    : FobConstraintsModeFactory
    {
        /// <summary>
        /// Created when the class is first used; the protected constructor still lets a subclass
        /// make its own instance with its own pair of modes.
        /// </summary>
        private static readonly DefaultFobConstraintsModeFactory _instance = new DefaultFobConstraintsModeFactory();

        private readonly IFobConstraintsMode _totalAccesses;
        private readonly IFobConstraintsMode _vendorsPerDay;

        protected DefaultFobConstraintsModeFactory()
        {
            _totalAccesses = new FobConstraintsMode(0, "TotalAccesses", this);
            _vendorsPerDay = new FobConstraintsMode(1, "VendorsPerDay", this);
        }

        public static DefaultFobConstraintsModeFactory Instance
        {
            get { return _instance; }
        }

        public override IFobConstraintsMode TotalAccesses
        {
            get { return _totalAccesses; }
        }

        public override IFobConstraintsMode VendorsPerDay
        {
            get { return _vendorsPerDay; }
        }
    }
}
