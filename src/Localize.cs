/*
 * Looks up localized strings by key in the assembly's embedded resource set and logs each lookup.
 * The formatting overload gets its pattern through the single-key lookup and fills it in using
 * invariant-culture formatting.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Text;

namespace GARRETRA.BI.StoredProcessService
{
	internal static class Localize
	{
		static ResourceManager _rm = getResourceManager();
		private static ResourceManager getResourceManager()
		{
			return new ResourceManager("GARRETRA.BI.StoredProcessService.Localization", Assembly.GetExecutingAssembly());
		}
		internal static String Text(String key)
		{
			string value = _rm.GetString(key);
			// A missing key is only logged, and null is returned to the caller.
			if (value == null)
				Utils.Log.ErrorFormat("Resource string missing for key: {0}", key);
			if (Utils.Log.IsDebugEnabled)
				Utils.Log.DebugFormat("Resource string retrieved\r\n\tKey:'{0}'\r\n\tValue:'{1}'", key, value);
			return value;
		}

		internal static string Text(string key, params object[] p)
		{
			string format = Localize.Text(key);
			string message = string.Format(Utils.InvariantCulture, format, p);
			if (Utils.Log.IsDebugEnabled)
				Utils.Log.DebugFormat("Formatted resource string '{0}'", message);
			return message;
		}
	}
}
