/*
 * Builds one row per panel entry, with state classes, a type icon, the tag and, when present, the
 * name and classes, and it recurses into the children of expanded rows. Pressing a row stores its
 * id in SelectedPanel and asks the shared Session.PropertySheet to load that panel's properties.
 * Pressing the opener flips the row's entry in OpenState. OnParametersSet starts DoThink, which
 * polls Session.RefreshPanels every 100 ms while Active and re-renders only when the refresh
 * reports a change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sandbox;
using Sandbox.Rcon;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ConsoleShared.Components
{
	public partial class PanelList : IDisposable
	{
		private void RenderEntry( RenderTreeBuilder __builder, PanelEntry panel )
		{
			// A panel id missing from OpenState counts as closed, so new panels start collapsed.
			var isOpen = OpenState.ContainsKey( panel.PanelId ) && OpenState[panel.PanelId];
			// Classes stack: a selected panel that is hidden and hidden in the tree gets "active
			// notvisible notvisibleintree".
			var select = SelectedPanel == panel.PanelId ? "active" : "";
			if ( !panel.Visible ) select += " notvisible";
			if ( !panel.VisibleInTree ) select += " notvisibleintree";

			// Any type not listed below keeps this fallback icon.
			Icon icon = Icon.VectorSquare;
			switch ( panel.Type )
			{
				case "Sandbox.UI.Panel":
					icon = Icon.BorderNone; break;
				case "Sandbox.UI.Label":
					icon = Icon.Font; break;
				case "Sandbox.UI.Button":
					icon = Icon.Bullseye; break;
				case "Sandbox.UI.TextEntry":
					icon = Icon.ICursor; break;
				case "Sandbox.UI.Image":
					icon = Icon.Image; break;
			}

			__builder.AddMarkupContent( 3, "\t" );
			__builder.OpenElement( 4, "div" );
			__builder.AddAttribute( 5, "class", "panel-row" );
			// Keying by PanelId lets the diff match rows to panels when the list changes between
			// refreshes.
			__builder.SetKey( panel.PanelId );
			__builder.AddMarkupContent( 6, "\r\n\t\t" );

			__builder.OpenElement( 7, "div" );
			__builder.AddAttribute( 8, "class", "content " + select );
			__builder.AddAttribute( 9, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>( this, e => SelectPanel( panel ) ) );
			__builder.AddMarkupContent( 10, "\r\n\r\n" );

			if ( panel.Children != null && panel.Children.Count() > 0 )
			{
				__builder.AddMarkupContent( 11, "\t\t\t\t" );
				__builder.OpenElement( 12, "div" );
				__builder.AddAttribute( 13, "class", "opener icon" );
				// Stops the press from reaching the row's own onmousedown, so toggling does not
				// also select the panel.
				__builder.AddEventStopPropagationAttribute( 14, "onmousedown", true );
				// Writes the negation of isOpen as captured at render time, and the event
				// re-renders the component with the new state.
				__builder.AddAttribute( 15, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>( this, e => OpenState[panel.PanelId] = !isOpen ) );
				__builder.AddContent( 16, isOpen ? '\uf078' : '\uf054' );
				__builder.CloseElement();
				__builder.AddMarkupContent( 17, "\r\n" );
			}

			__builder.AddMarkupContent( 18, "\r\n\t\t\t" );
			__builder.OpenElement( 19, "span" );
			__builder.AddAttribute( 20, "class", "icon icon-panel-type" );
			// The enum value is cast to a char and rendered as that single character in the icon
			// font.
			__builder.AddContent( 21, (char)icon );
			__builder.CloseElement();

			__builder.AddMarkupContent( 22, "\r\n\r\n\t\t\t" );
			__builder.OpenElement( 23, "span" );
			__builder.AddAttribute( 24, "class", "tag" );
			__builder.AddContent( 25, panel.Tag );
			__builder.CloseElement();
			__builder.AddMarkupContent( 26, "\r\n" );

			if ( !string.IsNullOrEmpty( panel.Name ) )
			{
				__builder.AddMarkupContent( 27, "\t\t\t\t" );
				__builder.OpenElement( 28, "span" );
				__builder.AddAttribute( 29, "class", "name" );
				__builder.AddContent( 30, panel.Name );
				__builder.CloseElement();
				__builder.AddMarkupContent( 31, "\r\n" );
			}

			if ( !string.IsNullOrEmpty( panel.Classes ) )
			{
				__builder.AddMarkupContent( 32, "\t\t\t\t" );
				__builder.OpenElement( 33, "span" );
				__builder.AddAttribute( 34, "class", "classes" );
				__builder.AddContent( 35, panel.Classes );
				__builder.CloseElement();
				__builder.AddMarkupContent( 36, "\r\n" );
			}

			__builder.AddMarkupContent( 37, "\t\t" );
			__builder.CloseElement();
			__builder.AddMarkupContent( 38, "\r\n\t\t\t\r\n" );

			// Children are drawn only when expanded, so recursion depth follows the number of open
			// levels.
			if ( panel.Children != null & isOpen )
			{
				__builder.AddMarkupContent( 39, "\t\t\t" );
				__builder.OpenElement( 40, "div" );
				__builder.AddAttribute( 41, "class", "childs" );
				__builder.AddMarkupContent( 42, "\r\n" );
				foreach ( var p in panel.Children )
				{
					RenderEntry( __builder, p );
				}
				__builder.AddMarkupContent( 43, "\t\t\t" );
				__builder.CloseElement();
				__builder.AddMarkupContent( 44, "\r\n" );
			}

			__builder.AddMarkupContent( 45, "\t\t\t\r\n\t" );
			__builder.CloseElement();
			__builder.AddMarkupContent( 46, "\r\n" );
		}

		private void SelectPanel( PanelEntry p )
		{
			// The selection is recorded first, then the property sheet stores the command and
			// keeps re-polling it; the returned task is not awaited.
			SelectedPanel = p.PanelId;
			Session.PropertySheet.Access( $"panel_props {p.PanelId}" );
		}

		protected override void OnParametersSet()
		{
			base.OnParametersSet();
			// DoThink is started without awaiting and keeps running in the background.
			DoThink();
		}

		private async Task DoThink()
		{
			// The loop ends once the component is disposed or the session disconnects.
			while ( !disposed && Session.IsConnected )
			{
				if ( !Active )
				{
					// While inactive it checks every 10 ms, so refreshing resumes soon after
					// Active turns true.
					await Task.Delay( 10 );
					continue;
				}

				await Task.Delay( 100 );
				try
				{
					if ( await Session.RefreshPanels() )
					{
						StateHasChanged();
					}
				}
				catch ( Exception e )
				{
					// Errors go to the session console as lines and do not stop the loop.
					Session.AddLine( e.Message, DateTime.Now, "error", "console", e.StackTrace );
				}
			}
		}
	}
}
