using System.Globalization;

namespace Dorvara.Licensing
{
	internal static class StringExtensions
	{
		/// <summary>
		/// string.Format with the invariant culture.
		/// </summary>
		public static string FormatInvariantCulture(this string format, params object[] args)
		{
			return string.Format(CultureInfo.InvariantCulture, format, args);
		}
	}
}
