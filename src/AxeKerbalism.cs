/*
 * Reports whether Kerbalism is loaded, scanning the loaded assemblies on first use and caching the
 * answer for all later calls.
 */
using System;
using System.Reflection;

namespace RPAxe
{
	/// <summary>
	/// Runtime detection of Kerbalism by assembly name or by its main type. Detection only.
	/// </summary>
	internal static class AxeKerbalism
	{
		private static bool? _present;

		public static bool Present
		{
			get
			{
				if (!_present.HasValue)
				{
					// Starts as false so a scan with no match still leaves a cached answer.
					_present = false;
					foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
						if (a.GetName().Name == "Kerbalism" ||
							a.GetType("KERBALISM.Kerbalism", throwOnError: false) != null)
						{
							_present = true;
							break;
						}
				}
				return _present.Value;
			}
		}
	}
}
