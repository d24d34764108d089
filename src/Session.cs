/*
 * Holds the state of one console connection: messages, autocomplete, entities, libraries, hotloads
 * and panels, each kept in a public member with an Action raised on change. ConnectionLoop drains
 * the Connection's channel about every millisecond and routes each message by its Type. Command
 * results go into commandResults, keyed by Guid. SendAsync sends with a new Guid and polls that
 * dictionary, and every query helper builds on it, so no query gets an answer unless
 * ConnectionLoop is running.
 */
using System;
using Microsoft.JSInterop;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.IsolatedStorage;
using System.Text.Json;
using System.Threading.Tasks;
using Sandbox;
using Sandbox.Rcon;
using System.Linq;
using ConsoleShared.Components;

namespace ConsoleShared
{
	public class Session
	{
		public Action OnAutocompleteUpdated;

		private string lastAutoComplete;

		public Action OnNewConsoleEntry;

		private Connection connection;

		public DateTime createdTime;
		/// <summary>
		/// Refreshed on every ConnectionLoop pass, so once the loop ends it holds the last time the
		/// connection was seen open.
		/// </summary>
		public DateTime disconnectTime;

		private string sessionName;

		public Action OnEntityListChanged;
		
		public Action OnHotloadChanged;

		/// <summary>
		/// All command entries
		/// </summary>
		public static List<AutoComplete> CommandHistory = new List<AutoComplete>();

		/// <summary>
		/// All commands we presently have autocomplete for
		/// </summary>
		public List<AutoComplete> ConsoleComplete = new List<AutoComplete>();

		/// <summary>
		/// All console messages
		/// </summary>
		public List<ConsoleEntry> ConsoleMessages { get; set; } = new List<ConsoleEntry>();

		public List<EntityEntry> Entities = new List<EntityEntry>();

		public LibraryEntry[] LibraryEntries;

		public int SelectedEntity = -1000;

		public List<HotloadResult> Hotloads = new List<HotloadResult>();
		
		//
		// This is too much data to query per-frame
		//
		string _panelEntriesJson;
		public PanelEntry[] PanelEntries;

		/// <summary>
		/// ConnectionLoop writes results here and SendAsync reads and removes them; both lock the
		/// dictionary.
		/// </summary>
		Dictionary<string, CommandResult> commandResults = new Dictionary<string, CommandResult>();

		/// <summary>
		/// Drop to history
		/// </summary>
		internal void ShowHistory()
		{
			// CommandHistory here is the static AutoComplete list shared by all sessions, not the
			// CommandHistory class.
			ConsoleComplete.Clear();

			foreach ( var command in CommandHistory )
			{
				ConsoleComplete.Add( command );
			}

			OnAutocompleteUpdated?.Invoke();
		}

		internal void UpdateAutocomplete( AutoComplete[] data )
		{
			ConsoleComplete.Clear();

			if ( data != null )
			{
				// At most six suggestions are kept; null data leaves the list empty, and the
				// change event fires either way.
				foreach ( var command in data.Take( 6 ) )
				{
					ConsoleComplete.Add( command );
				}
			}

			OnAutocompleteUpdated?.Invoke();
		}

		internal async ValueTask AutoComplete( string text )
		{
			lastAutoComplete = text;

			if ( string.IsNullOrWhiteSpace( text ) || connection == null || !connection.IsConnected )
			{
				//
				// Drop back to history
				//
				ConsoleComplete.Clear();
				OnAutocompleteUpdated?.Invoke();
				return;
			}


			// Example: if the user types sv and then sv_, the second call sets lastAutoComplete
			// before the first reply returns, so the check below drops the reply for sv.
			var entries = await SendAsync<AutoComplete[]>( $"autocomplete {text.QuoteSafe()}" );

			// user has moved on
			if ( lastAutoComplete != text )
				return;

			UpdateAutocomplete( entries );
		}

		public void AddLine( string message, DateTime time, string level = "info", string logger = null, string stack = null )
		{
			// Levels warn, error and exception set the flags; any other level, such as input or
			// result, counts as a plain message.
			var e = new ConsoleEntry()
			{
				Message = message,
				Time = time.ToString( "HH:mm:ss" ),
				Logger = logger,
				Level = level,
				Repeats = 1,
				Stack = stack,
				IsWarning = level == "warn",
				IsError = level == "error" || level == "exception"
			};

			ConsoleMessages.Add( e );
			OnNewConsoleEntry?.Invoke();
		}

		public void AddLine( string message ) => AddLine( message, DateTime.Now, "info", null, null );

		public Components.PropertySheet PropertySheet { get; set; }

		public TimeSpan ConnectionLength
		{
			get
			{
				// While connected the length grows with the clock; after the loop ends it is
				// frozen at the last time the connection was seen open.
				if ( IsConnected )
					return DateTime.UtcNow - createdTime;

				return disconnectTime - createdTime;
			}
		}

		/// <summary>
		/// Clears the console
		/// </summary>
		internal void ClearLines()
		{
			ConsoleMessages.Clear();
		}

		internal async Task SubmitCommand( string text )
		{
			if ( connection == null || !connection.IsConnected )
				return;

			text = text.TrimEnd();

			AddLine( $"> {text}", DateTime.Now, "input", null, null );

			var result = await SendAsync( text );

			// Null means there was no live connection or no reply within the SendAsync polling
			// window, so nothing more is printed.
			if ( result == null )
				return;

			var data = result.Value;

			if ( data.Exception != null )
			{
				AddLine( data.Exception, DateTime.Now, "error", null, data.ExceptionStack );
				return;
			}

			// A command with no return value has no Json to print.
			if ( data.Json == null )
				return;

			AddLine( JsonToTable( data.Json ), DateTime.Now, "result", null, null );
		}

		internal async ValueTask<T> QueryCommand<T>( string text )
		{
			if ( connection == null || !connection.IsConnected )
				return default;

			text = text.TrimEnd();

			var result = await SendAsync( text );

			if ( result == null )
			{
				AddLine( "No Value", DateTime.Now );
				return default;
			}

			var data = result.Value;

			if ( data.Exception != null )
			{
				AddLine( data.Exception, DateTime.Now, "error", null, data.ExceptionStack );
				return default;
			}

			return data.Json == null ? default : JsonSerializer.Deserialize<T>( data.Json );
		}

		string JsonToTable( string json )
		{
			var e = JsonSerializer.Deserialize<JsonElement>( json );
			return e.ToConsoleText();
		}

		public Session( Connection localConnection, string name )
		{
			sessionName = name;
			connection = localConnection;
			disconnectTime = DateTime.UtcNow;
			createdTime = disconnectTime;

			// ConnectionLoop must start before the refreshes, because their SendAsync calls wait
			// for results that only that loop stores; none of the three is awaited.
			if ( connection != null )
			{
				ConnectionLoop();

				RefreshLibrary();
				RefreshEntities();
			}
		}

		public bool IsConnected => connection != null && connection.IsConnected;

		public void Disconnect()
		{
			connection?.Close();
		}

		public override string ToString() => sessionName;

		public void AddOrUpdateEntity( Entity ent, bool fireUpdate = true )
		{
			// One lookup matches by Hash and the other by a nonzero Id, and they can find two
			// different entries for the same entity.
			var existingClient = Entities.FirstOrDefault( x => x.HasHash( ent.Hash ) );
			var existing = Entities.FirstOrDefault( x => ent.Id != 0 && x.HasId( ent.Id ) );

			// When the lookups hit different entries, RemoveEntity clears this side's hash on the
			// hash match and drops that entry if it is now empty. It raises OnEntityListChanged
			// even when fireUpdate is false, and the Id match is then updated.
			if ( existingClient != existing && existingClient != default && existing != default )
			{
				// get rid of the other entity
				this.RemoveEntity( ent.Hash, ent.Server );
			}

			if ( existing == null ) existing = existingClient;

			if ( existing == null )
			{
				existing = new EntityEntry();
				Entities.Add( existing );
			}

			if ( ent.Server ) existing.Server = ent;
			else existing.Client = ent;

			if ( fireUpdate )
			{
				OnEntityListChanged?.Invoke();
			}
		}

		public void RemoveEntity( int hash, bool fromServer )
		{
			var existing = Entities.FirstOrDefault( x => x.HasHash( hash ) );

			if ( existing == null ) return;

			// Only one side is cleared. Example: an entry with server hash 7 and client hash 9
			// stays after removing 7 from the server, and removing 9 from the client then deletes
			// it.
			if ( fromServer ) existing.Server.Hash = 0;
			else existing.Client.Hash = 0;

			Entities.RemoveAll( x => x.IsEmpty );
			OnEntityListChanged?.Invoke();
		}

		public async Task RefreshEntities()
		{
			// The server list is merged first and then the client list, so client records join
			// server entries by hash or Id; the change event fires once at the end.
			Entities.Clear();

			var svlist = await SendAsync<Entity[]>( "sv_entity_list" );
			if ( svlist != null )
			{
				foreach ( var e in svlist )
					AddOrUpdateEntity( e , false);
			}

			var cllist = await SendAsync<Entity[]>( "cl_entity_list" );
			if ( cllist != null )
			{
				foreach ( var e in cllist )
					AddOrUpdateEntity( e,false );
			}
			
			OnEntityListChanged?.Invoke();
		}
		
		public void AddHotload(HotloadResult ent)
		{
			Hotloads.Insert(0, ent);
			
			OnHotloadChanged?.Invoke();
		}

		public async Task RefreshLibrary()
		{
			// Null until the reply arrives, and null again if the query fails or times out.
			LibraryEntries = await SendAsync<LibraryEntry[]>( "library_list" );
		}

		private async Task ConnectionLoop()
		{
			while ( connection != null && connection.IsConnected )
			{
				try
				{
					disconnectTime = DateTime.UtcNow;

					// Drains every queued message, then waits about 1 ms and checks the connection
					// again.
					while ( connection.Channel.Reader.TryRead( out var msg ) )
					{
						if ( msg.BinaryType > 0 )
						{
							ReadBinaryMessage( msg );
							continue;
						}

						if ( msg.Type == "CommandResult" )
						{
							var data = JsonSerializer.Deserialize<Sandbox.Rcon.CommandResult>( msg.Data );
							lock ( commandResults )
							{
								// Stored under its Guid for SendAsync to pick up; a later result
								// with the same Guid overwrites it.
								commandResults[data.Guid] = data;
							}
						}
						else if ( msg.Type == "ConsoleOutput" )
						{
							var data = JsonSerializer.Deserialize<ConsoleOutput>( msg.Data );
							AddLine( data.Msg, DateTime.Now, data.Level, data.Logger, data.Stack );
						}
						else if ( msg.Type == "Entity" )
						{
							var data = JsonSerializer.Deserialize<Entity>( msg.Data );
							AddOrUpdateEntity( data );
						}
						else if ( msg.Type == "EntityDeleted" )
						{
							var data = JsonSerializer.Deserialize<EntityDeleted>( msg.Data );
							RemoveEntity( data.Hash, data.Server );
						}
						else if ( msg.Type == "HotloadResult" )
						{
							var data = JsonSerializer.Deserialize<HotloadResult>( msg.Data );
							AddHotload( data );
						}
						else
						{
							// Unknown message?
							AddLine( $"Unhandled Incoming Message: {msg.Type}", DateTime.Now, "error", "console", null );
						}
					}
				}
				catch ( Exception e )
				{
					// An exception ends this pass but not the loop; the message that threw is not
					// retried, and the rest stay queued.
					AddLine( e.Message, DateTime.Now, "error", "console", e.StackTrace );
				}


				await Task.Delay( 1 );
			}

			disconnectTime = DateTime.UtcNow;
			connection = null;
		}

		void ReadBinaryMessage( Output msg )
		{
			AddLine( $"Unhandled Binary Message: {msg.BinaryType}", DateTime.Now, "error", "console", null );
		}

		public async Task<CommandResult?> SendAsync( string command )
		{
			if ( connection == null || !connection.IsConnected )
				return null;

			// The Guid ties the reply to this call.
			var guid = Guid.NewGuid().ToString();

			connection.Send( new Sandbox.Rcon.Command { Guid = guid, Cmd = command } );

			await Task.Delay( 5 );

			// After an initial 5 ms wait, the dictionary is checked up to 100 times 10 ms apart,
			// about one second in all, before null is returned.
			for ( int i = 0; i < 100; i++ )
			{
				lock ( commandResults )
				{
					if ( commandResults.TryGetValue( guid, out var result ) )
					{
						commandResults.Remove( guid );
						return result;
					}
				}

				await Task.Delay( 10 );
			}

			return null;
		}

		async ValueTask<T> SendAsync<T>( string command, T resultOnError = default )
		{
			var result = await SendGetStringAsync( command );
			// Null covers no connection, a timeout, an exception reply or missing Json;
			// resultOnError is returned in all of these cases.
			if ( result == null ) return resultOnError;
			return JsonSerializer.Deserialize<T>( result );
		}

		public async ValueTask<string> SendGetStringAsync( string command )
		{
			var result = await SendAsync( command );

			if ( result == null )
				return null;

			if ( result.Value.Exception != null )
			{
				// A remote exception is printed as an error line with its stack, then treated as
				// no result.
				AddLine( result.Value.Exception, DateTime.Now, "error", null, result.Value.ExceptionStack );
				return null;
			}

			if ( result.Value.Json == null )
				return null;

			return result.Value.Json;
		}

		/// <summary>
		/// Compares the raw JSON with the previous reply, so panels are deserialized only when it
		/// changed; returns true only then. No reply keeps the panels of the last one.
		/// </summary>
		public async Task<bool> RefreshPanels()
		{
			var json = await SendGetStringAsync( "panel_list" );

			if ( json == null || json == _panelEntriesJson )
				return false;

			_panelEntriesJson = json;

			PanelEntries = JsonSerializer.Deserialize<PanelEntry[]>( json );
			return true;
		}
	}
}
