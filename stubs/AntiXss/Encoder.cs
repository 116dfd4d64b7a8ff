// Stand-in for Microsoft's AntiXSS library (Microsoft.Security.Application.Encoder), which NuGet
// does not serve here. It holds only the member the connector calls, and hands on to System.Web.
using System.Web;

namespace Microsoft.Security.Application
{
	public static class Encoder
	{
		// Returns the value as a quoted JavaScript string literal.
		public static string JavaScriptEncode(string input)
		{
			return HttpUtility.JavaScriptStringEncode(input, true);
		}
	}
}
