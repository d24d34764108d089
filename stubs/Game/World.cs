// Stand-in for the game, which can't be had here: its small world and the commands it answers,
// worked out from what the console sends and reads. Not the game itself.
using Microsoft.AspNetCore.Http;
using Sandbox;
using Sandbox.Rcon;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Game
{
	/// <summary>
	/// Entities with a server and a client copy, a UI panel tree, libraries and console variables,
	/// and the consoles connected to them. The gate lets one command at a time change the world and
	/// send, since a socket takes one send at a time.
	/// </summary>
	public class World
	{
		class Thing
		{
			public int Id;
			public string Name;
			public int ServerHash;
			public int ClientHash;
		}

		class ConVar
		{
			public string Value;
			public string Help;
		}

		readonly CancellationToken stopping;
		readonly SemaphoreSlim gate = new SemaphoreSlim( 1 );
		readonly List<WebSocket> consoles = new List<WebSocket>();
		readonly List<Output> pushes = new List<Output>();
		readonly Dictionary<string, (string Help, Func<string[], object> Run)> commands;
		readonly Dictionary<string, ConVar> convars = new Dictionary<string, ConVar>
		{
			["sv_cheats"] = new ConVar { Value = "0", Help = "Allows cheat commands" },
			["sv_gravity"] = new ConVar { Value = "800", Help = "World gravity" },
			["sv_maxplayers"] = new ConVar { Value = "16", Help = "Most players at once" },
			["sv_hostname"] = new ConVar { Value = "My Game", Help = "Name of the server" },
			["cl_showfps"] = new ConVar { Value = "0", Help = "Shows the frame rate" },
			["cl_fov"] = new ConVar { Value = "90", Help = "Field of view in degrees" },
			["host_timescale"] = new ConVar { Value = "1", Help = "Speed of the game" },
		};
		readonly List<Thing> things = new List<Thing>();
		readonly LibraryEntry[] libraries = { new LibraryEntry { Name = "base" }, new LibraryEntry { Name = "weapons" }, new LibraryEntry { Name = "ui" } };
		readonly PanelEntry[] panels;
		readonly DateTime started = DateTime.Now;
		int lastId;
		int lastHash = 1000;

		public World( CancellationToken stopping )
		{
			this.stopping = stopping;

			commands = new Dictionary<string, (string, Func<string[], object>)>
			{
				["autocomplete"] = ( "Lists the commands and variables that start with the text", a => AutoComplete( a[1] ) ),
				["sv_entity_list"] = ( "Lists the server's entities", a => Entities( true ) ),
				["cl_entity_list"] = ( "Lists the client's entities", a => Entities( false ) ),
				["sv_entity_props"] = ( "Shows the properties of a server entity", a => EntityProps( int.Parse( a[1] ), true ) ),
				["cl_entity_props"] = ( "Shows the properties of a client entity", a => EntityProps( int.Parse( a[1] ), false ) ),
				["panel_list"] = ( "Lists the UI panels", a => panels ),
				["panel_props"] = ( "Shows the properties of a UI panel", a => PanelProps( int.Parse( a[1] ) ) ),
				["library_list"] = ( "Lists the loaded libraries", a => libraries ),
				["echo"] = ( "Prints the text", a => Print( "info", Rest( a ), null ) ),
				["warn"] = ( "Prints the text as a warning", a => Print( "warn", Rest( a ), null ) ),
				["error"] = ( "Prints the text as an error", a => Print( "error", Rest( a ), new StackTrace( true ).ToString() ) ),
				["ent_create"] = ( "Creates an entity on both sides", a => Create( a[1] ).Id ),
				["ent_remove"] = ( "Removes the entity with the network id", a => Remove( int.Parse( a[1] ) ) ),
				["hotload"] = ( "Reloads the game's code", a => Hotload() ),
				["status"] = ( "Shows the state of the game", a => new { Entities = things.Count, Panels = CountPanels( panels ), Libraries = libraries.Length, Consoles = consoles.Count, Uptime = ( DateTime.Now - started ).ToString( @"hh\:mm\:ss" ) } ),
				["help"] = ( "Lists the commands", a => commands.Keys.OrderBy( x => x ).ToArray() ),
			};

			Create( "player" );
			Create( "weapon_pistol" );
			Create( "prop_physics" );
			things.Add( new Thing { Id = 0, Name = "viewmodel", ClientHash = ++lastHash } );
			things.Add( new Thing { Id = ++lastId, Name = "game_rules", ServerHash = ++lastHash } );
			// Nobody is connected yet to be told of these.
			pushes.Clear();

			panels = new[]
			{
				Panel( 1, "Panel", "root", null, "hud",
					Panel( 2, "Label", "label", "title", "title big" ),
					Panel( 3, "Button", "button", null, "primary" ),
					Panel( 4, "TextEntry", "textentry", "chat", null ),
					Panel( 5, "Image", "image", "avatar", null ),
					Panel( 6, "Panel", "div", "menu", "menu",
						Panel( 7, "Label", "label", null, "item" ),
						Panel( 8, "Button", "button", "quit", "item" ) ) )
			};
			panels[0].Children[3].Visible = false;
			panels[0].Children[3].VisibleInTree = false;
		}

		public async Task Accept( HttpContext context )
		{
			if ( !context.WebSockets.IsWebSocketRequest )
			{
				context.Response.StatusCode = 400;
				return;
			}

			using var socket = await context.WebSockets.AcceptWebSocketAsync();
			await gate.WaitAsync();
			consoles.Add( socket );
			gate.Release();

			try
			{
				var buffer = new byte[64 * 1024];
				string text;
				while ( ( text = await Receive( socket, buffer ) ) != null )
				{
					var message = JsonSerializer.Deserialize<Output>( text );
					// Pings need no answer.
					if ( message.Type != "Command" ) continue;

					var command = JsonSerializer.Deserialize<Command>( message.Data );
					await gate.WaitAsync();
					try
					{
						var result = Run( command );
						foreach ( var push in pushes )
							foreach ( var target in consoles )
								await Send( target, push );
						pushes.Clear();
						await Send( socket, new Output { Type = "CommandResult", Data = JsonSerializer.Serialize( result ) } );
					}
					finally
					{
						gate.Release();
					}
				}
			}
			catch ( Exception e ) when ( e is WebSocketException || e is OperationCanceledException )
			{
				// The console went away, or the game stops.
			}
			finally
			{
				await gate.WaitAsync();
				consoles.Remove( socket );
				gate.Release();
			}
		}

		/// <summary>
		/// One whole text message, or null once the console closes.
		/// </summary>
		async Task<string> Receive( WebSocket socket, byte[] buffer )
		{
			var message = new MemoryStream();
			while ( true )
			{
				var result = await socket.ReceiveAsync( buffer.AsMemory(), stopping );
				if ( result.MessageType == WebSocketMessageType.Close ) return null;

				message.Write( buffer, 0, result.Count );
				if ( result.EndOfMessage ) return Encoding.UTF8.GetString( message.ToArray() );
			}
		}

		static async Task Send( WebSocket socket, Output message )
		{
			try
			{
				var bytes = Encoding.UTF8.GetBytes( JsonSerializer.Serialize( message ) );
				await socket.SendAsync( bytes, WebSocketMessageType.Text, true, CancellationToken.None );
			}
			catch ( WebSocketException )
			{
				// That console is gone; its own loop removes it.
			}
		}

		/// <summary>
		/// The value goes back as JSON, and a command with no value sends none; a failure goes back
		/// as its message and its stack trace.
		/// </summary>
		CommandResult Run( Command command )
		{
			var result = new CommandResult { Guid = command.Guid };
			try
			{
				var value = Execute( Split( command.Cmd ) );
				result.Json = value == null ? null : JsonSerializer.Serialize( value );
			}
			catch ( Exception e )
			{
				result.Exception = e.Message;
				result.ExceptionStack = e.StackTrace;
			}
			return result;
		}

		object Execute( string[] args )
		{
			var name = args.FirstOrDefault() ?? "";

			if ( commands.TryGetValue( name, out var command ) )
				return command.Run( args );

			if ( convars.TryGetValue( name, out var convar ) )
			{
				if ( args.Length > 1 ) convar.Value = args[1];
				return convar.Value;
			}

			throw new KeyNotFoundException( $"Unknown command '{name}'" );
		}

		/// <summary>
		/// Splits on spaces; a part in double quotes is one argument, inside which a backslash
		/// escapes the next character, as QuoteSafe writes it.
		/// </summary>
		static string[] Split( string line )
		{
			var args = new List<string>();
			var current = new StringBuilder();
			bool quoted = false, started = false;

			for ( int i = 0; i < line.Length; i++ )
			{
				char c = line[i];
				if ( quoted && c == '\\' && i + 1 < line.Length )
				{
					current.Append( line[++i] );
				}
				else if ( c == '"' )
				{
					quoted = !quoted;
					started = true;
				}
				else if ( c == ' ' && !quoted )
				{
					if ( started ) args.Add( current.ToString() );
					current.Clear();
					started = false;
				}
				else
				{
					current.Append( c );
					started = true;
				}
			}

			if ( started ) args.Add( current.ToString() );
			return args.ToArray();
		}

		static string Rest( string[] args ) => string.Join( " ", args.Skip( 1 ) );

		void Push( string type, object data )
		{
			pushes.Add( new Output { Type = type, Data = JsonSerializer.Serialize( data ) } );
		}

		object Print( string level, string text, string stack )
		{
			Push( "ConsoleOutput", new ConsoleOutput { Msg = text, Level = level, Logger = "game", Stack = stack } );
			return null;
		}

		AutoComplete[] AutoComplete( string text )
		{
			return commands.Select( x => new AutoComplete { Name = x.Key, Help = x.Value.Help } )
				.Concat( convars.Select( x => new AutoComplete { Name = x.Key, Value = x.Value.Value, Help = x.Value.Help } ) )
				.Where( x => x.Name.StartsWith( text, StringComparison.OrdinalIgnoreCase ) )
				.OrderBy( x => x.Name )
				.ToArray();
		}

		static int HashOf( Thing thing, bool server ) => server ? thing.ServerHash : thing.ClientHash;

		static Entity View( Thing thing, bool server )
		{
			return new Entity { Hash = HashOf( thing, server ), Id = thing.Id, Name = thing.Name, Server = server };
		}

		Entity[] Entities( bool server )
		{
			return things.Where( x => HashOf( x, server ) != 0 ).Select( x => View( x, server ) ).ToArray();
		}

		PropertySheet EntityProps( int hash, bool server )
		{
			var thing = things.FirstOrDefault( x => HashOf( x, server ) == hash ) ?? throw new ArgumentException( $"No entity with hash {hash}" );
			return Sheet( thing.Name, "Entity", ( "Name", thing.Name ), ( "NetworkId", thing.Id ), ( "Hash", hash ), ( "IsServer", server ), ( "Networked", thing.Id != 0 ) );
		}

		Thing Create( string name )
		{
			var thing = new Thing { Id = ++lastId, Name = name, ServerHash = ++lastHash, ClientHash = ++lastHash };
			things.Add( thing );
			Push( "Entity", View( thing, true ) );
			Push( "Entity", View( thing, false ) );
			return thing;
		}

		object Remove( int id )
		{
			var thing = things.FirstOrDefault( x => x.Id == id ) ?? throw new ArgumentException( $"No entity with id {id}" );
			things.Remove( thing );
			Push( "EntityDeleted", new EntityDeleted { Hash = thing.ServerHash, Server = true } );
			Push( "EntityDeleted", new EntityDeleted { Hash = thing.ClientHash, Server = false } );
			return null;
		}

		/// <summary>
		/// Goes through every object of the world once, as a hotload goes through every instance.
		/// </summary>
		object Hotload()
		{
			var timer = Stopwatch.StartNew();
			var count = things.Count + convars.Count + libraries.Length + CountPanels( panels );
			Push( "HotloadResult", new HotloadResult { Created = DateTime.Now, InstancesProcessed = count, ProcessingTime = timer.Elapsed.TotalMilliseconds } );
			return null;
		}

		static int CountPanels( PanelEntry[] panels ) => panels.Sum( x => 1 + CountPanels( x.Children ) );

		static PanelEntry Panel( int id, string type, string tag, string name, string classes, params PanelEntry[] children )
		{
			return new PanelEntry { PanelId = id, Type = "Sandbox.UI." + type, Tag = tag, Name = name, Classes = classes, Visible = true, VisibleInTree = true, Children = children };
		}

		static PanelEntry FindPanel( PanelEntry[] panels, int id )
		{
			return panels.Select( x => x.PanelId == id ? x : FindPanel( x.Children, id ) ).FirstOrDefault( x => x != null );
		}

		PropertySheet PanelProps( int id )
		{
			var panel = FindPanel( panels, id ) ?? throw new ArgumentException( $"No panel with id {id}" );
			return Sheet( panel.Name ?? panel.Tag, panel.Type, ( "Tag", panel.Tag ), ( "Name", panel.Name ), ( "Classes", panel.Classes ), ( "Visible", panel.Visible ), ( "Children", panel.Children.Length ) );
		}

		static PropertySheet Sheet( string name, string type, params (string Name, object Value)[] values )
		{
			return new PropertySheet
			{
				Name = name,
				Type = type,
				Values = values.Select( x => new PropertySheet.Property { Name = x.Name, Type = x.Value?.GetType().FullName ?? "System.String", Value = x.Value?.ToString() } ).ToList()
			};
		}
	}
}
