/*
 * Writes the Debug entry "<member> called", where CallerMemberName supplies the name of the
 * calling member.
 */
using System.Runtime.CompilerServices;
using log4net;

namespace SyncDesk.Mac.Nib
{
	public static class LogExtensions
	{
		public static void MethodCalled (this ILog log, [CallerMemberName] string method = null)
		{
			log.Debug (method + " called");
		}
	}
}
