using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DaldeLia
{
    /// <summary>
    /// Ordered list of mirror strings, identified by a hash of its contents and by a database id.
    /// Both values and the items are write-once, and instances are shared through MirrorListPool.
    /// </summary>
    public class MirrorList : IReadOnlyList<string>
    {
        /// <summary>
        /// An empty item array, contains no mirrors.
        /// </summary>
        private static readonly string[] _empty = new string[0];

        #region Constructors



        /// <summary>
        /// Parameterless constructor, hibernate requires it
        /// </summary>
        private MirrorList()
        {
        }

        /// <summary>
        /// Zero means no database id yet, so it cannot be passed here.
        /// </summary>
        internal MirrorList(long dbid)
        {
            if (dbid == 0)
            {
                throw new ArgumentNullException(nameof(dbid));
            }
            this._dbid = dbid;
        }

        /// <summary>
        /// Key 0 means not computed, so it cannot be passed explicitly. The array is kept by
        /// reference, and the pool passes in a copy.
        /// </summary>
        internal MirrorList(long key, string[] items)
        {
            if (key == 0)
            {
                throw new ArgumentNullException(nameof(key));
            }
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }
            _key = key;
            _items = items;
        }




        #endregion

        #region property accessors

        private long _dbid;

        /// <summary>
        /// Contains the database identifier value for this instance of the MirrorList.
        /// The DBID is set when this instance is constructed by Hibernate (with a DBID),
        /// or by <see cref="MirrorListPool"/> static methods.<br></br>
        /// <br></br>
        /// If the property already contain a DBID, and a DIFFERENT value is tried assigned, the exception <see cref="InvalidOperationException"/> will be thrown.
        /// </summary>
        /// <exception cref="InvalidOperationException">Trying to modify DBID.</exception>
        internal long dbid
        {
            get { return _dbid; }
            set
            {
                // The first assignment registers the object with the pool. Assigning the same
                // value again does nothing.
                if (_dbid == 0)
                {
                    _dbid = value;
                    // try to put pool into a clean state
                    MirrorListPool.RegisterObject(this);
                }
                else if (_dbid != value)
                {
                    throw new InvalidOperationException("DBID cannot be modified");
                }
            }
        }



        /// <summary>
        /// Internal Array containing the mirror entries
        /// </summary>
        private string[] _items;

        /// <summary>
        /// Hold mirrors referred by this mirrorlist
        /// </summary>
        private string[] Items
        {
            // Write-once: once items are set, later assignments are ignored without an error.
            set
            {
                if (_items == null)
                {
                    _items = value;
                }
            }


            get
            {
                if (_items == null)
                {

                    // Unset items read as an empty list, giving Count 0 and Key 0.
                    return _empty;
                }
                return _items;
            }
        }





        private long _key;

        /// <summary>
        /// Checksum for this MirrorList
        /// Hibernate depends on this, key must be defined to a non-zero value.
        /// </summary>
        public long Key
        {
            get
            {
                // Computed lazily. While there are no items it stays 0 and is recalculated on
                // every read.
                if (_key == 0)
                {
                    _key = CalculateKey(Items);
                }
                return _key;
            }
            private set
            {
                // Same write-once rule as dbid, but a conflicting value throws ArgumentException
                // here.
                if (_key == 0)
                {
                    _key = value;
                }
                else if (_key != value)
                {
                    throw new ArgumentException("Key cannot be set to a different value", nameof(Key));
                }
            }
        }



        #endregion



        #region Calculate Key methods

        // calculate the key from the entries hash
        internal static long CalculateKey(string[] items)
        {
            // 0 is the no-key value for null or empty input.
            if (items == null || items.Length == 0)
            {
                return 0;
            }

            using (System.Security.Cryptography.HashAlgorithm hash = System.Security.Cryptography.MD5.Create())
            {
                // A single zero byte follows each item as a separator, so ["ab","c"] and
                // ["a","bc"] hash differently. Item order also changes the key.
                byte[] emptyLine = new byte[1];
                foreach (string item in items)
                {
                    byte[] itembytes = Encoding.UTF8.GetBytes(item);
                    int pos = 0;
                    while (pos < itembytes.Length)
                    {
                        pos += hash.TransformBlock(itembytes, pos, itembytes.Length, itembytes, pos);
                    }

                    hash.TransformBlock(emptyLine, 0, emptyLine.Length, emptyLine, 0);
                }
                hash.TransformFinalBlock(emptyLine, 0, emptyLine.Length);
                byte[] result = hash.Hash;

                // Folds the 16-byte MD5 digest into 64 bits by XOR-ing bytes 0–7 with bytes 8–15.
                return BitConverter.ToInt64(result, 0) ^ BitConverter.ToInt64(result, 8);
            }
        }


        #endregion

        #region IEqualityComparer implementation

        /// <summary>
        /// Consistent with Equals: equal item sequences produce the same key and therefore the same
        /// hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return Key.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // The runtime types must match exactly, so a subclass instance never equals a base
            // instance.
            if (obj == null || !this.GetType().Equals(obj.GetType()))
            {
                return false;
            }
            MirrorList that = (MirrorList)obj;

            if (this.Items.Length != that.Items.Length)
            {
                return false;
            }

            for (int i = 0; i < this.Items.Length; i++)
            {
                if (!String.Equals(this.Items[i], that.Items[i]))
                {
                    return false;
                }
            }
            return true;
        }

        #endregion

        #region IReadOnlyList<string> Members

        public string this[int index]
        {
            get { return Items[index]; }
        }

        public int Count
        {
            get { return Items.Length; }
        }



        #endregion

        #region Convenience for EnumerableQuestions

        public string[] AsArray
        {
            // Returns a copy, so callers cannot change the shared items.
            get { return Items.ToArray(); }
        }



        public IEnumerator<string> GetEnumerator()
        {
            return ((IEnumerable<string>)Items).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        #endregion
    }
}
