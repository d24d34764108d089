/*
 * Wraps IJSRuntime for two browser calls, writing a string to console.log and invoking a global
 * FocusConsoleInput function, each returning the pending ValueTask.
 */
using System.Threading.Tasks;
using Microsoft.JSInterop;

namespace ConsoleShared
{
	public class JsInterop
	{
		private readonly IJSRuntime jsRuntime;

		public JsInterop( IJSRuntime jsRuntime )
		{
			this.jsRuntime = jsRuntime;
		}

		public ValueTask ConsoleLog( string data )
		{
			return jsRuntime.InvokeVoidAsync( "console.log", data );
		}

		public ValueTask TryFocusConsoleInput()
		{
			return jsRuntime.InvokeVoidAsync( "FocusConsoleInput" );
		}
	}
}
