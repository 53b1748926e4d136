/*
 * Defines six ASCII byte markers as static fields; the instance has no state of its own.
 */
using System.Text;



namespace DaldeLia
{
    /// <summary>
    /// Überschrift für alle DS DS Files
    /// </summary>
    public class TelleVexFileHeader
    {
        #region public Member

        public TelleVexFileHeader()
        {
        }

        public static byte[] AES_ONLY = Encoding.ASCII.GetBytes("%SOLVEREN 1.0");
        public static byte[] AES_GZIP = Encoding.ASCII.GetBytes("%SOLVEREN 1.G");
        public static byte[] AES_LZMA = Encoding.ASCII.GetBytes("%SOLVEREN 1.Z");
        /// <summary>
        /// These markers are 8 bytes long, while the three above are 13, so checking a file prefix
        /// means comparing against each marker's own Length.
        /// </summary>
        public static byte[] RAW_DATA = Encoding.ASCII.GetBytes("%EXODATA");
        public static byte[] GZIPDATA = Encoding.ASCII.GetBytes("%EXOGZIP");
        public static byte[] LZMADATA = Encoding.ASCII.GetBytes("%EXOLZMA");

        #endregion
    }
}
