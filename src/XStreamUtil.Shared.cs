/*
 * Keeps one static XStream instance, created on first use inside the class with aliases for string
 * and byte registered.
 */
using Alphaleonis.Win32.Filesystem;
using System;

namespace DaldeLia
{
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
                // Only the first read builds and configures it; later reads reuse that same
                // instance.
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
