using Alphaleonis.Win32.Filesystem; //file and path 
using System.Security;
using System.Security.Cryptography;

namespace DaldeLia
{
  public delegate void BytesRead(long current, long total);

  public delegate void BytesWritten(long current, long total);

  public delegate void OnProgress(long inSize, long outSize);
}
