/*
 * Renders the panel tree as a "tree" div, calling RenderEntry for each top-level entry in
 * Session.PanelEntries and drawing nothing inside it while that list is null; RenderEntry recurses
 * into children, and Session must be set before rendering.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sandbox;
using Sandbox.Rcon;
using System;
using System.Collections.Generic;

namespace ConsoleShared.Components
{
	public partial class PanelList : ComponentBase, IDisposable
	{
		private bool disposed = false;

		#nullable enable

		/// <summary>
		/// Disposing only raises the flag that ends the DoThink polling loop.
		/// </summary>
		public void Dispose() => disposed = true;

		[Parameter]
		public Session? Session { get; set; }
		[Parameter]
		public bool Active { get; set; }
		[Inject]
		private JsInterop? JsInterop { get; set; }

		/// <summary>
		/// Holds the PanelId of the highlighted row; -1 starts with no row highlighted unless a
		/// panel uses that id.
		/// </summary>
		public int SelectedPanel = -1;

		/// <summary>
		/// Maps a PanelId to whether that row is expanded; an id with no entry counts as collapsed.
		/// </summary>
		private Dictionary<int, bool> OpenState = new Dictionary<int, bool>();

		protected override void BuildRenderTree( RenderTreeBuilder __builder )
		{
			__builder.OpenElement( 0, "div" );
			__builder.AddAttribute( 1, "class", "tree" );
			__builder.AddMarkupContent( 2, "\r\n" );

			if ( Session!.PanelEntries != null )
			{
				foreach ( var entry in Session.PanelEntries )
				{
					RenderEntry( __builder, entry );
				}
			}

			__builder.CloseElement();
		}
	}
}
