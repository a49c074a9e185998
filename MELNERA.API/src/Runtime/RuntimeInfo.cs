using System;
using System.Collections.Generic;

namespace MELNERA.API.Runtime
{
    /// <summary>
    /// Object which encapsulates all runtime information of the current web service builder context.
    /// </summary>
    public class RuntimeInfo
    {
        /// <summary>
        /// Created eagerly by the static initializer, so every caller shares one store for the life
        /// of the process and no lazy-creation lock is needed.
        /// </summary>
        private static RuntimeInfo _instance = new RuntimeInfo();
        private IDictionary<string, string> _informationBag;
        /// <summary>
        /// One private lock object guards every read and write of the dictionary, because
        /// Dictionary is not safe under concurrent writes.
        /// </summary>
        private object _lockObject = new object();

        /// <summary>
        ///  Initializes the singleton RuntimeInfo class instance.
        /// </summary>
        private RuntimeInfo()
        {
            _informationBag = new Dictionary<string, string>();
        }

        /// <summary>
        /// Returns the singleton instance of RuntimeInfo.
        /// </summary>
        public static RuntimeInfo Instance
        {
            get
            {
                return RuntimeInfo._instance;
            }
        }


        /// <summary>
        /// Initialize the instance of the RuntimeInfo class.
        /// </summary>
        public void Init()
        {
            // Writes a console message only; the store is usable without calling this.
            Console.WriteLine("[ApplicationRunningInformation] instance initialized!");
        }

        /// <summary>
        /// An indexer to get or set application runtime information.
        /// </summary>
        /// <param name="key">A word or phrase which uniquely represents some application runtime information.</param>
        /// <returns>The value which represents some application runtime information.</returns>
        public string this[string key]
        {
            get
            {
                return this.Get(key);
            }
            set
            {
                // Assigning null through the indexer removes the key, so the store never holds
                // null values.
                this.Set(key, value);
            }
        }

        /// <summary>
        /// A thread-safe method to store / add some application runtime information.
        /// </summary>
        /// <param name="key">A word or phrase which uniquely represents some application runtime information.</param>
        /// <param name="value">The value which represents some application runtime information.</param>
        public void Set(string key, string value)
        {
            lock (_lockObject)
            {
                // Adding, overwriting and removing all happen inside one lock, so another thread
                // never sees a half-made update. A null key throws ArgumentNullException.
                if (this._informationBag.ContainsKey(key))
                {
                    if (value != null)
                        this._informationBag[key] = value;
                    else
                        this._informationBag.Remove(key);
                }
                else
                    if (value != null)
                        this._informationBag.Add(key, value);
            }
        }

        /// <summary>
        /// A thread-safe method to get / retrieve some application runtime information. Will return null if no information is present for the given key.
        /// </summary>
        /// <param name="key">A word or phrase which uniquely represents some application runtime information.</param>
        /// <returns>The value which represents some application runtime information.</returns>
        public string Get(string key)
        {
            lock (_lockObject)
            {
                // The check and the read share one lock, so a Set on another thread cannot remove
                // the key in between.
                if (this._informationBag.ContainsKey(key))
                    return this._informationBag[key];
                else
                    return null;
            }
        }

        /// <summary>
        /// A thread-safe bulk-get for key and value pair.
        /// </summary>
        /// <returns>A list of key value pairs.</returns>
        public IList<KeyValuePair<string, string>> GetInfoPairs()
        {
            // Builds a snapshot under the lock, so callers can enumerate it freely while other
            // threads change the store.
            IList<KeyValuePair<string, string>> returnCollection = new List<KeyValuePair<string, string>>();
            lock (_lockObject)
            {
                foreach (KeyValuePair<string, string> kv in _informationBag)
                {
                    returnCollection.Add(new KeyValuePair<string, string>(kv.Key, kv.Value));
                }
            }
            return returnCollection;
        }
     
    }
}
