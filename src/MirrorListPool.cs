using System;
using System.Collections.Generic;
using System.Linq;

namespace DaldeLia
{
    /// <summary>
    /// Process-wide cache of MirrorList instances, indexed twice: by database id and by content
    /// key. Each dictionary is guarded by locking that dictionary itself. Where both are held,
    /// _keypool is locked first.
    /// </summary>
    public static class MirrorListPool
    {
        /// <summary>
        /// Look for MirrorList instances cached in _keypool dictionary through particular items.
        /// If no cache existing, search the DB for an equivalent, and cache the result in pool.
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        public static MirrorList GetMirrorList(string[] items)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            // An empty array hashes to key 0, which the MirrorList constructor rejects if no
            // stored list is found for it.
            long key = MirrorList.CalculateKey(items);
            lock (_keypool)
            {
                if (!_keypool.ContainsKey(key))
                {
                    // lazily put objects with known key in pool
                    if (_keypool.Count < _idpool.Count)
                    {
                        MirrorList[] known;
                        lock (_idpool)
                        {
                            known = _idpool.Values.ToArray();
                        }
                        foreach (MirrorList mirrorList in known)
                        {
                            long k = mirrorList.Key;
                            if (k != 0 && !_keypool.ContainsKey(k))
                            {
                                _keypool.Add(k, mirrorList);
                            }
                        }
                    }

                    if (!_keypool.ContainsKey(key))
                    {
                        // The lookup and the save run while _keypool is locked, so concurrent
                        // callers with the same items get one shared instance.
                        MirrorList mirrorList = MirrorListDAO.Instance.FindByKey(key);
                        if (mirrorList == null)
                        {
                            MirrorListDAO.Instance.Save(mirrorList = new MirrorList(key, items.ToArray()));
                        }
                        // If saving assigns dbid, its setter calls RegisterObject, which may
                        // already add this key. The lock is reentrant on the same thread.
                        if (!_keypool.ContainsKey(key))
                        {
                            _keypool.Add(key, mirrorList);
                        }
                    }
                }
                return _keypool[key];
            }
        }


        /// <summary>
        /// Returns the single instance for this id, creating it with only the id. Its items read as
        /// empty until they are assigned.
        /// </summary>
        internal static MirrorList GetOrCreateArtifact(long dbid)
        {
            lock (_idpool)
            {
                if (!_idpool.ContainsKey(dbid))
                {
                    _idpool.Add(dbid, new MirrorList(dbid));
                }
                return _idpool[dbid];
            }
        }


        private static readonly Dictionary<long, MirrorList> _keypool = new Dictionary<long, MirrorList>();
        private static readonly Dictionary<long, MirrorList> _idpool = new Dictionary<long, MirrorList>();


        /// <summary>
        /// Called from the dbid setter. Id 0 means not yet stored and is not pooled. A different
        /// object with the same id or key throws, so each id and key maps to one instance.
        /// </summary>
        internal static void RegisterObject(MirrorList obj)
        {
            long id = obj.dbid;
            if (id == 0)
            {
                return;
            }

            lock (_idpool)
            {
                if (!_idpool.ContainsKey(id))
                {
                    _idpool.Add(id, obj);
                }
                else if (obj != _idpool[id])
                {
                    throw new InvalidOperationException("Another object with same dbid contained");
                }
            }

            long key = obj.Key;
            if (key != 0)
            {
                lock (_keypool)
                {
                    if (!_keypool.ContainsKey(key))
                    {
                        _keypool.Add(key, obj);
                    }
                    else if (obj != _keypool[key])
                    {
                        throw new InvalidOperationException("Another object with same key contained");
                    }
                }
            }
        }
    }
}
