using ConsoleShared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ConsoleShared.Pages
{
	/// <summary>
	/// The main page: keeps the sessions, connects a new one while none is connected, and shows the
	/// selected one.
	/// </summary>
	[Route( "/" )]
	public class Index : ComponentBase, IDisposable
	{
		private List<Session> Sessions = new List<Session>();
		private Session Selected;
		private bool disposed = false;

		public void Dispose() => disposed = true;

		protected override void OnInitialized()
		{
			ConnectLoop();
		}

		/// <summary>
		/// Tries the local game about once a second while no session is connected. It re-renders
		/// only when a session connects or drops, since every render hands the children their
		/// parameters again and each parameter set starts another polling loop in them.
		/// </summary>
		private async Task ConnectLoop()
		{
			bool shown = false;

			while ( !disposed )
			{
				var connected = Sessions.Any( x => x.IsConnected );

				if ( !connected )
				{
					var connection = await Connection.TryLocal();
					if ( connection != null )
					{
						Selected = new Session( connection, DateTime.Now.ToString( "HH:mm:ss" ) );
						Sessions.Add( Selected );
						connected = true;
					}
				}

				if ( connected != shown )
				{
					shown = connected;
					StateHasChanged();
				}

				await Task.Delay( 1000 );
			}
		}

		protected override void BuildRenderTree( RenderTreeBuilder builder )
		{
			builder.OpenElement( 0, "div" );
			builder.AddAttribute( 1, "class", "sessions" );

			foreach ( var session in Sessions )
			{
				builder.OpenElement( 2, "div" );
				builder.AddAttribute( 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>( this, e => Selected = session ) );
				builder.SetKey( session );
				builder.OpenComponent<SessionTab>( 4 );
				builder.AddAttribute( 5, "Session", session );
				builder.AddAttribute( 6, "IsActive", session == Selected );
				builder.CloseComponent();
				builder.CloseElement();
			}

			builder.CloseElement();

			if ( Selected == null )
			{
				builder.AddMarkupContent( 7, "<div class=\"nothing\">waiting for the game...</div>" );
				return;
			}

			// Keyed by session, so another session gets components of its own.
			builder.OpenElement( 8, "div" );
			builder.AddAttribute( 9, "class", "session" );
			builder.SetKey( Selected );

			builder.OpenComponent<ConsoleTab>( 10 );
			builder.AddAttribute( 11, "Session", Selected );
			builder.CloseComponent();

			builder.OpenElement( 12, "div" );
			builder.AddAttribute( 13, "class", "libraries" );
			builder.OpenComponent<Libraries>( 14 );
			builder.AddAttribute( 15, "Session", Selected );
			builder.CloseComponent();
			builder.CloseElement();

			builder.OpenComponent<PropertySheet>( 16 );
			builder.AddAttribute( 17, "Session", Selected );
			builder.CloseComponent();

			builder.CloseElement();
		}
	}
}
