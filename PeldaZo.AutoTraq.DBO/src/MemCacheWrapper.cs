/*
 * Gives a typed view over the process-wide MemoryCache.Default, adding a per-wrapper key prefix
 * and a version counter. Separate wrappers therefore never see each other's entries, and Clear can
 * invalidate everything at once without walking the cache.
 */
namespace PeldaZo.AutoTraq.DBO
{
    using System;
    using System.Runtime.Caching;

    public class MemCacheWrapper<TKeyType, TItemType> where TItemType : class
    {
        /// <summary>
        /// Raised by Clear, after which entries stored under an older version read as missing. For
        /// example, Put stores an item at version 0, Clear makes the version 1, and Get then
        /// returns null for that key.
        /// </summary>
        private int _version;
        private string _wrapper_uid;
        private ObjectCache _cache;


        public MemCacheWrapper()
        {
            _cache = MemoryCache.Default;
            _version = 0;
            _wrapper_uid = Guid.NewGuid().ToString();
        }
  
        public TItemType Get(TKeyType key)
        {
            string full_key = _wrapper_uid + key.ToString();
            VersionedItemWrapper wrapper = _cache.Get(full_key) as VersionedItemWrapper;
            if (wrapper == null || wrapper.Version != _version)
                return null;
            return wrapper.Item;
        }


        public void Put(TKeyType key, TItemType item)
        {
            string full_key = _wrapper_uid + key.ToString();
            CacheItemPolicy policy = new CacheItemPolicy();
            policy.SlidingExpiration = TimeSpan.FromSeconds(30);
            _cache.Set(full_key, new VersionedItemWrapper(item, _version), policy);
        }

        public void Clear()
        {
            _version++;
        }

        private class VersionedItemWrapper
        {
            public TItemType Item;
            public int Version;
            public VersionedItemWrapper(TItemType item, int version)
            {
                Item = item;
                Version = version;
            }
        }
     
    }
}
