/*
 * Implements a fob category factory as a singleton whose categories live in a static dictionary
 * keyed by category ID. CreateCategory updates an already cached category or builds and caches a
 * new one. UpdateCategory first swaps its argument for the cached instance with the same ID, then
 * changes the name, description and last-updated time. MarkCategoryDeleted stamps a deletion date,
 * and GetCategory finds a category by ID or by a linear scan over names. Every new category
 * carries the current global database instance ID and the Logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeldaZo.DBO;

namespace PeldaZo.AutoTraq.DBO
{
    #region Class

    public class FobCategoryFactory : IDBOFactory
    {
        #region Constructor

        private static readonly FobCategoryFactory _instance = new FobCategoryFactory();
        /// <summary>
        /// The dictionary is static, so it is shared process-wide independent of the instance.
        /// </summary>
        private static readonly Dictionary<IComparable, IFobCategory> _categories = new Dictionary<IComparable, IFobCategory>();

        private FobCategoryFactory()
        {
        }

        static public FobCategoryFactory Instance
        {
            get
            {
                return _instance;
            }
        }
        
        #endregion

        #region Public properties

        public Action<int, string> Logger { get; set; }

        #endregion

        #region Interface methods

        public virtual IFobCategory CreateCategory(IComparable id, string name, string description, bool isUserCreated, SimpleTimingInfo sti)
        {
            // When the ID is already cached, isUserCreated is ignored and only TimeUpdated is
            // taken from sti.
            Guid dbInstanceID = DatabaseInstanceIDProvider.Current.GetID();

            //crash prevention -> if the id is already here, just update the category
            if (_categories.ContainsKey(id))
                return UpdateCategory(_categories[id], name, description, sti.TimeUpdated);

            // New categories start with DateTimeOffset.MinValue as their deletion date.
            FobCategory result = new FobCategory(id, name, description, DateTimeOffset.MinValue, isUserCreated, sti,
                this, dbInstanceID, Logger);

            _categories.Add(id, result);
            return result;
        }

        public virtual IFobCategory MarkCategoryDeleted(IFobCategory category, DateTimeOffset dateDeleted)
        {
            if (category is FobCategory)
            {
                // Repeating the same deletion date is a no-op, so it does not bump the
                // last-updated time.
                if (((FobCategory)category).DateWhenDeleted != dateDeleted)
                {
                    ((FobCategory)category).DateWhenDeleted = dateDeleted;
                    ((FobCategory)category).TimingInfo = SimpleTimingInfo.ChangeLastUpdated(((FobCategory)category).TimingInfo, dateDeleted);
                }
            }
            return category;
        }

        public virtual IFobCategory UpdateCategory(IFobCategory category, string newname, string newdescription, DateTimeOffset dateWhenUpdated)
        {
            if (category != null)
            {
                // Switching to the cached object with the same ID makes the edit land on the
                // shared instance that other callers hold.
                Guid dbInstanceID = DatabaseInstanceIDProvider.Current.GetID();

                //first, try and look this category up in the cache
                if (_categories.ContainsKey(category.CategoryID))
                    category = _categories[category.CategoryID];

                if (category is FobCategory)
                {
                    //Update it
                    if (category.CategoryName != newname)
                        ((FobCategory)category).CategoryName = newname;
                    if (category.Description != newdescription)
                        ((FobCategory)category).Description = newdescription;

                    ((FobCategory)category).TimingInfo = SimpleTimingInfo.ChangeLastUpdated(((FobCategory)category).TimingInfo, dateWhenUpdated);
                }
                else
                {
                    //Somehow, the thing we got from the cache wasn't a fobcategory?  Re-create it
                    category = CreateCategory(category.CategoryID, newname, newdescription, category.UserAdded,
                            new SimpleTimingInfo(dateWhenUpdated, dateWhenUpdated));
                }

                //Update the cache
                if (_categories.ContainsKey(category.CategoryID))
                {
                    // The entry is replaced only when the cache holds a different object; it is
                    // removed before being added again because Add throws on an existing key.
                    if (!object.ReferenceEquals(_categories[category.CategoryID], category))
                    {
                        _categories.Remove(category.CategoryID);
                        _categories.Add(category.CategoryID, category);
                    }
                }
                else
                {
                    // A category that was never cached gets registered here, so updating an
                    // outside FobCategory adds it to the factory.
                    _categories.Add(category.CategoryID, category);
                }

            }

            return category;
        }

        public virtual IFobCategory GetCategory(IComparable id)
        {
            // Returns null for an unknown ID.
            if (_categories.ContainsKey(id))
                return _categories[id];

            return null;
        }

        public virtual IFobCategory GetCategory(string name)
        {
            foreach(KeyValuePair<IComparable, IFobCategory> kvp in _categories)
            {
                // Case-sensitive, culture-aware comparison; the first match in dictionary order
                // wins. A null name matches a category whose name is null.
                if (String.Compare(kvp.Value.CategoryName, name) == 0)
                    return kvp.Value;
            }

            return null;
        }
        
        #endregion
    }
    #endregion
}
