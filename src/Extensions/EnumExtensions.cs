using System;
using System.Linq;

namespace Plugin.AutoClosing.App.Extensions
{
	public static class EnumExtensions
	{
		/// <summary>
		/// The member that the text names (case aside), or null when it names none.
		/// </summary>
		public static T? ParseToEnum<T>(string value) where T : struct
		{
			var name = Enum.GetNames(typeof(T)).FirstOrDefault(n => string.Equals(n, value?.Trim(), StringComparison.OrdinalIgnoreCase));

			return name == null ? (T?)null : (T)Enum.Parse(typeof(T), name);
		}
	}
}
