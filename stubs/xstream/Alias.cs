// Part of the xstream replacement: an alias names a type in the XML.
using System;

namespace xstream
{
    public abstract class Alias
    {
        internal abstract string Name { get; }
        internal abstract Type AliasedType { get; }
    }

    public abstract class StandardAlias : global::xstream.Alias
    {
        protected abstract string Alias { get; }
        protected abstract Type Type { get; }

        internal override string Name => Alias;
        internal override Type AliasedType => Type;
    }
}
