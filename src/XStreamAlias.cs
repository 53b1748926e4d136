/*
 * Hands the StandardAlias base a trimmed alias name and the type T through two overridden
 * properties, falling back to T's simple type name when no usable name is given.
 */
using System;
using xstream;

namespace DaldeLia
{

    public class XStreamAlias<T> : StandardAlias
    {
        private readonly string _aliasName;

        public XStreamAlias()
        {
            _aliasName = typeof(T).Name;
        }

        public XStreamAlias(string aliasName)
        {
            if (string.IsNullOrEmpty(aliasName))
            {
                _aliasName = typeof(T).Name;
                return;
            }
            // A name of only spaces, such as "  ", trims to empty and also falls back to
            // typeof(T).Name.
            if (string.IsNullOrEmpty(aliasName.Trim()))
            {
                _aliasName = typeof(T).Name;
                return;
            }

            _aliasName = aliasName.Trim();
        }

        protected override string Alias
        {
            get { return _aliasName; }
        }

        protected override Type Type
        {
            get { return typeof(T); }
        }
    }
}
