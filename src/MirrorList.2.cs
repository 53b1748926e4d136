using NHibernate.Criterion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace DaldeLia
{
    /// <summary>
    /// immutable
    /// </summary>
    public class MirrorList : IReadOnlyList<string>
    {
        private static readonly string[] _empty = new string[0];

        private long _dbid;
        private long _key;
        private string[] _items;

        private MirrorList()
        {
        }

        internal MirrorList(long dbid)
        {
            if (dbid == 0)
                throw new ArgumentNullException("dbid");
            this._dbid = dbid;
        }

        internal MirrorList(long key, string[] items)
        {
            if (key == 0)
                throw new ArgumentNullException("key");
            if (items == null)
                throw new ArgumentNullException("items");
            this._key = key;
            _items = items;
        }


        internal long dbid
        {
            get => _dbid;
            set
            {
                // dbid is write-once: the first nonzero assignment registers the object in the
                // pools; reassigning the same value is a no-op.
                if (_dbid == 0)
                {
                    _dbid = value;
                    MirrorListPool.RegisterObject(this);
                }
                else if (_dbid != value)
                {
                    throw new InvalidOperationException("DBID cannot be modified");
                }
            }
        }

        private string[] Items
        {
            get => _items ?? _empty;
            set
            {
                //for nhibernate lazy load
                if (_items == null)
                    _items = value;
            }
        }


        public long Key
        {
            get
            {
                // Key is computed lazily because lists loaded by dbid get their items later; it
                // stays 0 while items are empty.
                if (_key == 0)
                    _key = CalculateKey(Items);
                return _key;
            }
            private set
            {
                // Write-once like dbid; a persisted key differing from the stored one is rejected.
                if (_key == 0)
                    _key = value;
                else if (_key != value)
                {
                    throw new ArgumentException("Key cannot be set to a different value", "Key");
                }
            }
        }


        /// <summary>
        /// Key is derived from the ordered items: each item's UTF-8 bytes followed by a one-byte
        /// separator, then one more separator byte to finalize. The separator keeps ["ab"] and
        /// ["a","b"] apart, and order matters. Null or empty input gives 0, which elsewhere means
        /// "no key yet".
        /// </summary>
        internal static long CalculateKey(string[] items)
        {
            if (items == null || items.Length == 0)
                return 0;
            {
                using (var md5 = MD5.Create())
                {
                    var bytes1 = new byte[1];
                    foreach (var value in items)
                    {
                        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
                        int at = 0;
                        while (at < bytes.Length)
                        {
                            // TransformBlock consumes the whole count passed, so this loop
                            // normally runs once; an empty string adds no bytes, only its
                            // separator.
                            at += md5.TransformBlock(bytes, at, bytes.Length, bytes, at);
                        }
                        md5.TransformBlock(bytes1, 0, bytes1.Length, bytes1, 0);
                    }
                    md5.TransformFinalBlock(bytes1, 0, bytes1.Length);

                    var bytes3 = md5.Hash;
                    // The 16-byte MD5 digest is folded to 64 bits by XORing its two halves, so
                    // distinct lists can in principle share a key.
                    return BitConverter.ToInt64(bytes3, 0) ^ BitConverter.ToInt64(bytes3, 8);
                }
            }
        }


        public override int GetHashCode()
        {
            return Key.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Equality compares items in order, while the hash uses Key, which is derived from the
            // same items, so equal lists hash alike.
            if (obj == null || !this.GetType().Equals(obj.GetType()))
            {
                return false;
            }
            else
            {
                var other = (MirrorList)obj;
                if (Items.Length != other.Items.Length)
                    return false;
                for (int x = 0; x < Items.Length; x++)
                {
                    if (!string.Equals(Items[x], other.Items[x]))
                        return false;
                }
                return true;
            }

        }

        #region IReadOnlyList<string> Members


        public string this[int index] => Items[index];

        public int Count => Items.Length;

        /// <summary>
        /// Returns a copy so callers cannot mutate the shared items.
        /// </summary>
        public string[] AsArray => Items.ToArray();


        #endregion

        #region IEnumerable<string> Members

        public IEnumerator<string> GetEnumerator()
        {
            return ((IEnumerable<string>)Items).GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)Items).GetEnumerator();
        }

        #endregion
    }


    public class MirrorListDAO : GenericDAO<MirrorList, long>
    {

        public static readonly MirrorListDAO Instance;

        static MirrorListDAO()
        {
            Instance = new MirrorListDAO();
        }

        private MirrorListDAO() { }

        public MirrorList FindByKey(long key)
        {
            var criteria = NHibernate.Criterion.DetachedCriteria.For<MirrorList>()
                .Add(Restrictions.Eq(nameof(MirrorList.Key), key));
            var ret = GetItemsWithCriteria(criteria);
            // An absent key yields null; if several rows match, the first is used.
            if (ret.Count == 0)
                return null;
            return ret.FirstOrDefault();
        }

    }


    public static class MirrorListPool
    {
        private static readonly System.Collections.Generic.Dictionary<long, MirrorList> _keypool;
        private static readonly System.Collections.Generic.Dictionary<long, MirrorList> _idpool;

        static MirrorListPool()
        {
            _keypool = new System.Collections.Generic.Dictionary<long, MirrorList>();
            _idpool = new Dictionary<long, MirrorList>();
        }

        public static MirrorList GetMirrorList(string[] items)
        {
            if (items == null)
                throw new ArgumentNullException("items");

            long key = MirrorList.CalculateKey(items);
            // Both pools are locked independently; the id pool is read here under the key lock
            // only, so callers must not hold the id lock when calling this.
            lock (_keypool)
            {
                if (!_keypool.ContainsKey(key))
                {
                    // When fewer lists are keyed than loaded by id, lists that NHibernate
                    // populated after registration (items arriving later) are indexed by key here
                    // before a database lookup is tried.
                    if (_keypool.Count < _idpool.Count)
                    {
                        foreach (var one in _idpool.Values)
                        {
                            var k = one.Key;
                            if ((k != 0) & (!_keypool.ContainsKey(k)))
                            {
                                _keypool.Add(k, one);
                            }
                        }
                    }
                    if (!_keypool.ContainsKey(key))
                    {
                        // Only on a pool miss is the database queried; a new list is saved only
                        // when no row with this key exists, keeping one stored row per content.
                        var ret = MirrorListDAO.Instance.FindByKey(key);
                        if (ret == null)
                        {
                            // The items are copied so later changes to the caller's array cannot
                            // alter a list whose key is already fixed.
                            ret = new MirrorList(key, items.ToArray());
                            MirrorListDAO.Instance.Save(ret);
                        }
                        // Save may assign dbid and register the object under this key already, so
                        // adding again would throw on the duplicate.
                        if (!_keypool.ContainsKey(key))
                            _keypool.Add(key, ret);
                    }
                }
                return _keypool[key];
            }
        }

        /// <summary>
        /// Returns the single pooled instance for a dbid, creating an empty placeholder that is
        /// filled in when loaded.
        /// </summary>
        internal static MirrorList GetOrCreateArtifact(long dbid)
        {
            lock (_idpool)
            {
                if (!_idpool.ContainsKey(dbid))
                {
                    var one = new MirrorList(dbid);
                    _idpool.Add(dbid, one);
                }
                return _idpool[dbid];
            }
        }

        internal static void RegisterObject(MirrorList obj)
        {
            long dbid, key;

            dbid = obj.dbid;
            if (dbid == 0)
                return;
            lock (_idpool)
            {
                if (!_idpool.ContainsKey(dbid))
                {
                    _idpool.Add(dbid, obj);
                }
                else if (obj != _idpool[dbid])
                {
                    // Two instances for one dbid or key would break the one-object-per-row rule
                    // the pool maintains.
                    throw new InvalidOperationException("Another object with same dbid contained");
                }
            }

            key = obj.Key;
            // A list with no items yet has key 0 and is only indexed by id until its key can be
            // computed.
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
