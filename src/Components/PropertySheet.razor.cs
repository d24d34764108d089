/*
 * Registers itself as Session.PropertySheet so other components can route content to it.
 * Access(string) sets a command that DoThink keeps polling, while Access(sheet) shows a fixed
 * sheet and stops polling.
 */
using Microsoft.AspNetCore.Components;
using Sandbox.Rcon;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace ConsoleShared.Components
{
	public partial class PropertySheet : IDisposable
	{
		protected override void OnParametersSet()
		{
			base.OnParametersSet();
			Session.PropertySheet = this;
			DoThink();
		}

		public async Task Access( string command )
		{
			UpdateCommand = command;
			await Refresh( command );
		}

		public void Access( Sandbox.Rcon.PropertySheet sheet )
		{
			// Clearing UpdateCommand halts polling, and clearing _json makes the next command
			// reply render even if the text matches the old reply.
			UpdateCommand = null;
			_json = null;
			Sheet = sheet;
			StateHasChanged();
		}

		public async Task<bool> Refresh( string command )
		{
			var json = await Session.SendGetStringAsync( command );
			// Identical JSON, or no reply, skips deserialising and re-rendering; the return value
			// tells the caller whether anything changed.
			if ( json == null || json == _json ) return false;
			_json = json;

			Sheet = JsonSerializer.Deserialize<Sandbox.Rcon.PropertySheet>( json );

			StateHasChanged();
			return true;
		}

		private async Task DoThink()
		{
			int nochanges = 0;

			while ( !disposed && Session.IsConnected )
			{
				nochanges++;
				if ( nochanges > 10 ) nochanges = 10;
				// Backoff: the first idle pass waits 32 ms, each further idle pass adds 32 ms up
				// to 320 ms, and a change resets the counter.
				await Task.Delay( nochanges * 32 );

				if ( !string.IsNullOrEmpty( UpdateCommand ) )
				{
					try
					{
						if ( await Refresh( UpdateCommand ) ) nochanges = 0;
					}
					catch ( Exception e )
					{
						Session.AddLine( e.Message, DateTime.Now, "error", "console", e.StackTrace );
					}
				}
			}
		}
	}
}
