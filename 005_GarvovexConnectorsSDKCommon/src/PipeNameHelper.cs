using System.Linq;

namespace Garvovex.Connectors.SDK.Common
{
	/// <summary>
	/// Helper functions for pipe names.
	/// </summary>
	public static class PipeNameHelper
	{
		/// <summary>
		/// Pipe names have some contraints on characters. Typically we get passed pipe names of the following format: 
		/// "\\.\pipe\release.qv.mptest5.01325484-b800-4223-bfcc-d37bd2a4d70b.28\$_cb9d8770-4cfd-430d-8c63-83db1884ffd5-Zcf7e2c6fa86c3ce93f90cdf5ec9f0dbe561e232, 
		/// What we actually need is the final part, after the final '\\' and without the '.pipe' at the end.
		/// Then we need to address the invalid name characters that could be passed back.
		/// </summary>
		/// <param name="pipeName">The pipe name to tidy up</param>
		/// <returns>
		/// The pipename section of the full pipe name
		/// </returns>
		public static string TidyUpPipeName(string pipeName)
		{
			// Null, empty and whitespace-only names all map to the same "$" default, so callers
			// never receive an empty pipe name.
			if (string.IsNullOrWhiteSpace(pipeName))
			{
				// The default if no pipe name is supplied
				return "$";
			}

			// Get the last section after the last '\\'
			int backSlashIndex = pipeName.LastIndexOf(@"\", System.StringComparison.InvariantCulture);
			if (backSlashIndex >= 0)
			{
				// A name ending in a backslash leaves an empty string here, and an empty string is
				// what gets returned.
				pipeName = pipeName.Substring(backSlashIndex + 1);
			}

			// Get the section before the '.pipe'
			int suffixIndex = pipeName.LastIndexOf(@".pip", System.StringComparison.InvariantCulture);
			if (suffixIndex >= 0)
			{
				// This cuts at the last ".pip", not just ".pipe", so "a.pipx" becomes "a" too, as
				// does any name whose final dot part starts with "pip".
				pipeName = pipeName.Substring(0, suffixIndex);
			}

			// Change all invalid path characters to '$'
			var chars = new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '!' };
			// Each listed character becomes '$', so the result keeps its length, e.g. "a:b?c"
			// becomes "a$b$c". Backslashes only survive to this point when none were found above.
			pipeName = chars.Aggregate(pipeName, (current, badChar) => current.Replace(badChar, '$'));

			return pipeName;
		}
	}
}
