/*
 * Imports the component, routing, forms, authorization and JS interop namespaces, and declares
 * _Imports, whose Execute does nothing and which receives a JsInterop by injection.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ConsoleShared
{
	public class _Imports
	{
		protected void Execute()
		{
		}

		[Inject] private JsInterop JsInterop { get; set; }

	}
}
