/*
 * Holds a constraints mode as an id and name tied to the factory that created it, with equality
 * and hashing based on the id alone.
 */
using System;

using PeldaZo.DBO.Fobs;

namespace PeldaZo.Fobs.DBO
{
    public class FobConstraintsMode
    : IFobConstraintsMode
    {
        #region -- Non-Static Members --
        #region -- Member Variables --
        private FobConstraintsModeFactory _factory;
        #endregion
        #region -- Public Interface Members --

        /// <summary>
        /// The factory is stored as given and is what GetFactory later returns.
        /// </summary>
        protected internal FobConstraintsMode(int id, string name, FobConstraintsModeFactory factory)
        {
            this.ConstraintsModeID = id;
            this.Name = name;
            _factory = factory;
        }

        /// <summary>
        /// The the ConstraintsModeID.
        /// </summary>
        public int ConstraintsModeID { get; private set; }

        /// <summary>
        /// The the Name.
        /// </summary>
        public string Name { get; private set; }      

        #region -- Overrides --
        /// <summary>
        /// A string representation of this instance.
        /// </summary>
        /// <returns>A string representation of this instance.</returns>
        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Two modes are equal when their ids match, even if their names differ; obj may be any
        /// IFobConstraintsMode implementation, while null or any other type gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            IFobConstraintsMode o = obj as IFobConstraintsMode;
            if (object.ReferenceEquals(o, null))
                return false;

            return this.ConstraintsModeID.Equals(o.ConstraintsModeID);
        }

        /// <summary>
        /// Hashes only the id, matching Equals so that equal modes fall into the same hash bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return this.ConstraintsModeID.GetHashCode();
        }
        #endregion
        #endregion
        #endregion
        #region -- IFobConstraintsMode --
        public FobConstraintsModeFactory GetFactory()
        {
            return _factory;
        }        
        #endregion
    }
}
