/*
 * Renders a session tab whose classes show whether it is active and connected, with the session's
 * text as its name.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;

namespace ConsoleShared.Components
{
	public partial class SessionTab : ComponentBase, IDisposable
	{
		/// <summary>
		/// Dispose clears this flag, which ends RegularUpdate's loop.
		/// </summary>
		private bool componentAlive = true;

		#nullable enable

		[Parameter]
		public Session? Session { get; set; }
		[Parameter]
		public bool IsActive { get; set; }
		[Inject]
		private JsInterop? JsInterop { get; set; }

		protected override void BuildRenderTree( RenderTreeBuilder __builder )
		{
			__builder.OpenElement( 0, "div" );
			// For example, an active, connected tab gets "session-tab active connected".
			__builder.AddAttribute( 1, "class", "session-tab " + (IsActive ? "active" : "") + " " + (Session!.IsConnected ? "connected" : "") );
			__builder.AddMarkupContent( 2, "\r\n" );

			__builder.AddMarkupContent( 3, "\t" );
			__builder.OpenElement( 4, "div" );
			__builder.AddMarkupContent( 5, "\r\n\t\t" );

			__builder.OpenElement( 6, "div" );
			__builder.AddAttribute( 7, "class", "name" );
			__builder.AddContent( 8, Session );
			__builder.CloseElement();

			__builder.AddMarkupContent( 9, "\r\n\t\t\r\n\t" );
			__builder.CloseElement();
			__builder.AddMarkupContent( 10, "\r\n" );

			__builder.CloseElement();
		}
	}
}
