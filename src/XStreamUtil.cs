/*
 * Saves and loads an object of type T as XML through an XStream instance, with every call
 * serialized by a lock on the instance. Each serializer call runs on a task thread whose culture
 * is set for that call. On a FormatException the call is retried once with the other culture.
 * Saving always uses an ISO-style culture built from the invariant sortable date pattern. Loading
 * first tries the local culture and then falls back to that ISO culture.
 */
using System;
using Alphaleonis.Win32.Filesystem;
using System.Threading;
using System.Threading.Tasks;

namespace DaldeLia
{
  public class XStreamUtil<T>
  {
    private xstream.XStream _xstream;

    private readonly System.Globalization.CultureInfo xStreamISOCulture;
    private System.Globalization.CultureInfo xStreamLocalCulture;

    /// <summary>
    /// The invariant sortable pattern "yyyy'-'MM'-'dd'T'HH':'mm':'ss" is split at "'T'". Its date
    /// half becomes the short date pattern and its time half the long time pattern of a copy of the
    /// invariant culture.
    /// </summary>
    public XStreamUtil()
    {
      // calculke the correct ISO date string for the XSream (slashes, etc may differ on Win 11, thus preventing the XStream to Parse a file created with older Windows)
      // xml serializer uses "yyyy-MM-ddTHH:mm:ss", while the "s" format string prints/reads "yyyy-mm-dd'T'HH:mm:ss"
      var parts = System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.SortableDateTimePattern.Split(new string[] { "'T'" }, StringSplitOptions.None);
      xStreamISOCulture = new System.Globalization.CultureInfo(System.Globalization.CultureInfo.InvariantCulture.LCID);
      xStreamISOCulture.DateTimeFormat.ShortDatePattern = parts[0];
      xStreamISOCulture.DateTimeFormat.LongTimePattern = parts[1];
      // also initialize the local culture as backup
      xStreamLocalCulture = System.Globalization.CultureInfo.CurrentCulture;
    }

    /// <summary>
    /// Built on first use with aliases for T, string and byte. Later AddAlias and AddConverter
    /// calls extend this same instance.
    /// </summary>
    private xstream.XStream XStream
    {
      get
      {
        if (_xstream == null)
        {
          xstream.XStream xstream = new xstream.XStream();
          xstream.AddAlias(new XStreamAlias<T>());
          xstream.AddAlias(new XStreamAlias<string>());
          xstream.AddAlias(new XStreamAlias<byte>());

          _xstream = xstream;
        }
        return _xstream;
      }
    }

    public void AddAlias(xstream.Alias alias)
    {
      if (alias == null)
        throw new ArgumentNullException(nameof(alias));

      lock (this)
      {
        XStream.AddAlias(alias);
      }
    }

    public void AddConverter(xstream.Converters.Converter converter)
    {
      if (converter == null)
        throw new ArgumentNullException(nameof(converter));

      lock (this)
      {
        XStream.AddConverter(converter);
      }
    }

    public T Load(String filename)
    {
      lock (this)
      {
        return ExecuteWithCultureFallback(() => (T)XStream.FromXml(File.ReadAllText(filename, System.Text.Encoding.UTF8)));
      }
    }

    public void Save(T data, String filename)
    {
      lock (this)
      {
        // The ISO culture is passed as an explicit fallback, so a format failure during saving is
        // rethrown rather than retried.
        File.WriteAllText(filename, ExecuteWithCultureFallback(() => XStream.ToXml(data), xStreamISOCulture));
      }
    }

    /// <summary>
    /// An explicit culture wins, otherwise the local culture is used, and the ISO culture only when
    /// the local one is null.
    /// </summary>
    private R ExecuteWithCultureFallback<R>(Func<R> func, System.Globalization.CultureInfo useFallback = null)
    {
      try
      {
        System.Globalization.CultureInfo useCulture;
        if (useFallback != null)
          useCulture = useFallback;
        else if (xStreamLocalCulture != null)
          useCulture = xStreamLocalCulture;
        else
          useCulture = xStreamISOCulture;

        // run in a thread/task, because culture can only be set per thread
        var t = Task.Factory.StartNew(() => RunTaskWithCulture(func, useCulture));
        t.Wait();

        if (t.IsFaulted) 
          throw t.Exception;
        // A null result is reported as an ApplicationException. Being no AggregateException, it
        // passes the catch below unchanged.
        if (t.Result != null)
          return t.Result;

        throw new ApplicationException($"Task failed: {t.Status}");
      }
      catch (AggregateException ex)
      {
        // try BOTH cultures once i.e. which ever does not worked last time
        if (ex.InnerException is FormatException && useFallback == null)
        {
          // The retry passes an explicit culture, so a second FormatException is not retried
          // again. For example, a load that fails under the local culture is repeated once under
          // the ISO culture.
          if (xStreamLocalCulture == null)
            return ExecuteWithCultureFallback(func, useFallback: (xStreamLocalCulture = System.Globalization.CultureInfo.CurrentCulture));
          else
            return ExecuteWithCultureFallback(func, useFallback: xStreamISOCulture);
        }
        // Exceptions other than a first-attempt FormatException are rethrown without the
        // AggregateException wrapper.
        throw ex.InnerException;
      }
    }
    
    /// <summary>
    /// Restores the thread's previous culture in finally, because the task may run on a reused pool
    /// thread.
    /// </summary>
    private R RunTaskWithCulture<R>(Func<R> func, System.Globalization.CultureInfo withCulture)
    {
      System.Globalization.CultureInfo backup = null;
      try
      {
        backup = System.Threading.Thread.CurrentThread.CurrentCulture;
        System.Threading.Thread.CurrentThread.CurrentCulture = withCulture;
        return func();
      }
      finally
      {
        System.Threading.Thread.CurrentThread.CurrentCulture = backup;
      }
    }
  }
}
