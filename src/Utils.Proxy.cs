namespace DaldeLia
{
	/// <summary>
	/// Class Utils
	/// </summary>
	public static partial class Utils
	{
		//#################################
		#region net Utils
		//#################################

		#region Adjust Url To Proxy

		/// <summary>
		/// Adjust a url to local proxy if specified.
		/// </summary>
		/// <param name="url">adjusted url</param>
		/// <param name="localProxyPort">local proxy indicated by its port. 0, if none</param>
		/// <returns>adjusted url if local proxy is specified</returns>
		public static string AdjustToProxy(string url, int localProxyPort)
		{
			if ((localProxyPort > 0) && (localProxyPort < 65536))
			{
				if (url.StartsWith("http://"))
				{
					url = @"http://localhost:" + localProxyPort + url.Substring(url.IndexOf('/', 8)); // docId se trouve ensuite
					log.Debug(@"URL adjusted to use proxy at http://localhost:" + localProxyPort);
				}
				else if (url.StartsWith("https://"))
				{
					url = @"https://localhost:" + localProxyPort + url.Substring(url.IndexOf('/', 9)); // docId se trouve ensuite
					log.Debug(@"URL adjusted to use proxy at https://localhost:" + localProxyPort);
				}
				else
				{
					log.Debug(@"Cannot adjusted url to use proxy at https://localhost:" + localProxyPort);
				}

				log.Debug(@"using url  " + url);
			}

			return url;
		}



		#endregion

		#endregion
	}
}
