using Alphaleonis.Win32.Filesystem;
using System;

namespace DaldeLia
{
    /// <summary>
    /// Loads and saves one type T as XML; every access to the shared serializer goes through
    /// lock(this), since the serializer does not allow reentrant use.
    /// </summary>
    public class XStreamUtil<T>
    {
        /// <summary>
        /// Class which does not support reentrant acccess
        /// </summary>
        xstream.XStream _xstream;
        xstream.XStream XStream
        {
            get
            {
                // Lazily created on first use; the getter itself takes no lock, so callers reach
                // it only inside lock(this).
                if (_xstream == null)
                {
                    _xstream = new xstream.XStream();
                    // Aliases for T, string and byte are registered before any converter, so they
                    // are always present when Load or Save run.
                    _xstream.AddAlias(new XStreamAlias<T>());
                    _xstream.AddAlias(new XStreamAlias<string>());
                    _xstream.AddAlias(new XStreamAlias<byte>());
                }
                return _xstream;
            }
        }

        /// <summary>
        /// Rejects null before locking; a null alias never reaches the serializer.
        /// </summary>
        private void addAlias(xstream.Alias alias)
        {
            if (alias == null)
            {
                throw new ArgumentNullException("alias");
            }
            lock (this)
            {
                XStream.AddAlias(alias);
            }
        }

        public void AddConverter(xstream.Converters.Converter converter)
        {
            if (converter == null)
            {
                throw new ArgumentNullException("converter");
            }
            lock (this)
            {
                XStream.AddConverter(converter);
            }
        }

        /// <summary>
        /// The cast throws if the XML describes a type other than T; a missing file throws from the
        /// read.
        /// </summary>
        public T Load(string filename)
        {
            lock (this)
            {
                var t = (T)XStream.FromXml(File.ReadAllText(filename));
                return t;
            }
        }

        /// <summary>
        /// Overwrites any existing file with the full XML text.
        /// </summary>
        public void Save(T data, string filename)
        {
            lock (this)
            {
                File.WriteAllText(filename, XStream.ToXml(data));
            }
        }
    }

    /// <summary>
    /// One static serializer shared by all callers, with only the string and byte aliases; its
    /// getter has no lock.
    /// </summary>
    public class XStreamUtil
    {
        /// <summary>
        /// Class which does not support reentrant acccess
        /// </summary>
        static xstream.XStream _xstream;
        static xstream.XStream XStream
        {
            get
            {
                if (_xstream == null)
                {
                    _xstream = new xstream.XStream();
                    _xstream.AddAlias(new XStreamAlias<string>());
                    _xstream.AddAlias(new XStreamAlias<byte>());
                }
                return _xstream;
            }
        }
    }
}
