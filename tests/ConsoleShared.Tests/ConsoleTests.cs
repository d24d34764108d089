/*
 * Drives the console's components through bUnit with a session that has no connection, so each
 * test puts lines, suggestions, entities or libraries into the session by hand. It then checks the
 * rendered markup or the session's own state. xUnit makes a new instance of the class for every
 * test, so the session field starts empty each time. JavaScript calls are only recorded by the
 * context, and tests check them with VerifyInvoke.
 */
using Bunit;
using ConsoleShared.Components;
using ConsoleShared.Components.PropertySheets;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Sandbox.Rcon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Xunit;

namespace ConsoleShared.Tests
{
	/// <summary>
	/// The console's own rules, without a game: a session with no connection.
	/// </summary>
	public class ConsoleTests : ConsoleContext
	{
		readonly Session session = new Session( null, "test" );

		static KeyboardEventArgs Key( string key ) => new KeyboardEventArgs { Key = key };

		[Fact]
		public void Host_serves_the_page_and_unknown_addresses_say_so_inside_the_layout()
		{
			// The address is set only around BuildHost and cleared before the host starts, so the
			// variable doesn't carry over to anything else built in this process.
			Environment.SetEnvironmentVariable( "ASPNETCORE_URLS", "http://127.0.0.1:5123" );
			using var host = Program.BuildHost();
			Environment.SetEnvironmentVariable( "ASPNETCORE_URLS", null );
			host.Start();
			var html = new HttpClient().GetStringAsync( "http://127.0.0.1:5123/" ).Result;
			host.StopAsync().Wait();
			Assert.Contains( "_framework/blazor.server.js", html );
			Assert.Contains( "Blazor:{\"type\":\"server\"", html );

			// An address that no route matches must still render inside MainLayout's .main div,
			// with App's not-found text.
			Services.GetRequiredService<NavigationManager>().NavigateTo( "nowhere" );
			var app = Render<App>();
			Assert.Equal( "Sorry, there's nothing at this address.", app.Find( ".main p" ).TextContent );
		}

		[Fact]
		public void Console_text_puts_array_items_on_lines_and_object_members_in_columns()
		{
			Assert.Equal( "1\n2\n", JsonSerializer.Deserialize<JsonElement>( "[1,2]" ).ToConsoleText() );
			// The expected text pads each name to ten characters before " : ". A longer name, such
			// as the 13-character LongerThanTen, is not cut and only pushes its value along.
			Assert.Equal( "Name       : x\nLongerThanTen : 1\n", JsonSerializer.Deserialize<JsonElement>( "{\"Name\":\"x\",\"LongerThanTen\":1}" ).ToConsoleText() );
		}

		[Fact]
		public void History_walks_earlier_commands_newest_first_each_once_and_is_kept()
		{
			var tab = Render<ConsoleTab>( p => p.Add( x => x.Session, session ) );
			foreach ( var command in new[] { "first", "second", "first " } )
			{
				tab.Find( "input[name=ConsoleInput]" ).Input( command );
				tab.Find( "input[name=ConsoleInput]" ).KeyDown( Key( "Enter" ) );
			}

			// Select is lazy: each key is pressed only when ToArray enumerates, once and in order,
			// and the field is read right after that key.
			var walked = new[] { "ArrowUp", "ArrowUp", "ArrowDown" }.Select( key =>
			{
				tab.Find( "input[name=ConsoleInput]" ).KeyDown( Key( key ) );
				return tab.Find( "input[name=ConsoleInput]" ).GetAttribute( "value" );
			} );
			// "first " with its trailing space counts as a repeat of "first". The newest entry is
			// therefore "first", then "second", and ArrowDown comes back to "first".
			Assert.Equal( new[] { "first", "second", "first" }, walked.ToArray() );

			// A fresh CommandHistory already holds the tab's commands, newest first, with the
			// repeat stored once.
			var kept = new CommandHistory();
			Assert.Equal( new[] { "first", "second" }, kept.Commands.Take( 2 ) );
			Assert.Single( kept.Commands, "first" );
			// Moving toward newer from the start gives no command. Moving toward older more times
			// than there are commands stops at the oldest instead of wrapping.
			kept.Move( 1 );
			Assert.Null( kept.Current );
			for ( int i = 0; i <= kept.Commands.Count; i++ ) kept.Move( -1 );
			Assert.Equal( kept.Commands.Last(), kept.Current );
		}

		[Fact]
		public void Filter_toggles_cap_and_clear()
		{
			session.AddLine( "Careful now", DateTime.Now, "warn" );
			session.AddLine( "broken", DateTime.Now, "error" );
			// 1102 lines in all: one warning, one error and 1100 lines with no level, which the
			// info count below shows are counted as info.
			for ( int i = 0; i < 1100; i++ ) session.AddLine( $"line {i}" );
			var tab = Render<ConsoleTab>( p => p.Add( x => x.Session, session ) );

			// Only 1000 rows are rendered, and the last one is the newest line, so the oldest rows
			// are the ones dropped.
			Assert.Equal( 1000, tab.FindAll( ".consoleoutput .content > div" ).Count );
			Assert.Equal( "line 1099", tab.FindAll( ".message" ).Last().TextContent );

			// The search matches without regard to case, and only the warning contains that text.
			tab.Find( "input[type=search]" ).Input( "CAREF" );
			Assert.Equal( "Careful now", tab.Find( ".message" ).TextContent );
			tab.Find( "input[type=search]" ).Input( "" );

			tab.Find( ".errors" ).Click();
			tab.Find( ".info" ).Click();
			// With errors and info toggled off, only the warning row is left. The buttons still
			// count every line of their level, not only the visible ones.
			Assert.Equal( new[] { "level-warn" }, tab.FindAll( ".consoleoutput .content > div" ).Select( x => x.ClassName ) );
			Assert.Contains( "off", tab.Find( ".errors" ).ClassName );
			Assert.Equal( "1", tab.Find( ".errors" ).TextContent );
			Assert.Equal( "1100", tab.Find( ".info" ).TextContent );

			// Clearing empties the session's messages, so the counts fall to zero.
			tab.Find( ".toolbar button" ).Click();
			Assert.Empty( session.ConsoleMessages );
			Assert.Equal( "0", tab.Find( ".warning" ).TextContent );
		}

		[Fact]
		public void Selection_wraps_a_click_fills_the_field_and_a_key_replaces_the_text()
		{
			session.ConsoleComplete.AddRange( new[] { "alpha", "beta", "gamma" }.Select( x => new AutoComplete { Name = x, Value = "1", Help = "help " + x } ) );
			var tab = Render<ConsoleTab>( p => p.Add( x => x.Session, session ) );
			var input = tab.Find( "input[name=ConsoleInput]" );

			// With nothing selected, ArrowUp goes to the last suggestion, and ArrowDown from the
			// last wraps to the first. The title shows the name and value, and the subtitle shows
			// the help.
			input.KeyDown( Key( "ArrowUp" ) );
			Assert.Equal( "gamma 1", tab.Find( ".selected .title" ).TextContent );
			input.KeyDown( Key( "ArrowDown" ) );
			Assert.Equal( "alpha 1", tab.Find( ".selected .title" ).TextContent );
			input.KeyDown( Key( "ArrowUp" ) );
			Assert.Equal( "help gamma", tab.Find( ".selected .subtitle" ).TextContent );

			// A typed key with a suggestion selected writes the suggestion's name into the field,
			// adds the key after it, and hides the list.
			input.KeyDown( Key( "x" ) );
			Assert.Equal( "gammax", input.GetAttribute( "value" ) );
			Assert.Empty( tab.FindAll( ".autocomplete" ) );

			// Adding to the list directly raises no session callback, so the test renders again
			// itself.
			session.ConsoleComplete.Add( new AutoComplete { Name = "delta" } );
			tab.Render();
			tab.Find( ".autocomplete > div" ).Click();
			Assert.Equal( "delta", tab.Find( "input[name=ConsoleInput]" ).GetAttribute( "value" ) );
			JSInterop.VerifyInvoke( "FocusConsoleInput" );
		}

		[Fact]
		public void Backtick_switches_to_the_game_instead_of_typing()
		{
			var tab = Render<ConsoleTab>( p => p.Add( x => x.Session, session ) );
			session.ConsoleComplete.Add( new AutoComplete { Name = "alpha" } );
			tab.Find( "input[name=ConsoleInput]" ).KeyDown( Key( "ArrowDown" ) );

			// The backtick is not typed into the field and leaves the selection as it was.
			tab.Find( "input[name=ConsoleInput]" ).KeyDown( Key( "`" ) );

			Assert.NotNull( tab.Instance.SelectedItem );
			Assert.Equal( "", tab.Find( "input[name=ConsoleInput]" ).GetAttribute( "value" ) );
		}

		[Fact]
		public void Stack_frames_show_files_only_where_a_frame_has_one()
		{
			var method = "Some.Very.Long.Namespace.Of.Many.Parts.Type.Method";
			var entry = new ConsoleEntry { Logger = "game", Level = "error", Message = "broken", Stack = $"   at {method}() in /src/World.cs:line 42\r\n   at Plain.Frame()\r\n   at Gen.Frame() in Sandbox.Generator.Code.cs:line 1\r\nnot a frame" };
			var details = Render<ConsoleDetails>( p => p.Add( x => x.Session, session ).Add( x => x.Entry, entry ) );

			var frames = details.FindAll( ".nowrap" );
			// The method name is 50 characters long, so the frame shows ".." followed by its last
			// 39 characters. The file and line go into the one clickable part,
			// "(/src/World.cs:42)".
			Assert.Equal( ".." + method.Substring( method.Length - 39 ), frames[0].QuerySelector( "span" ).TextContent );
			Assert.Equal( "(/src/World.cs:42)", frames[0].QuerySelector( ".clickable" ).TextContent );
			// A frame with no file shows only its method, without "()". A frame in the generated
			// file gets a marker instead of a link, so only one clickable part exists. A line that
			// is not a frame is printed with "NO SUCCESS" in front.
			Assert.Equal( "Plain.Frame", frames[1].TextContent.Trim() );
			Assert.Contains( "[Generated Code]", frames[2].TextContent );
			Assert.Single( details.FindAll( ".clickable" ) );
			Assert.Contains( "NO SUCCESS not a frame", details.Markup );
		}

		[Fact]
		public void Opening_a_frame_with_no_vsopen_says_why()
		{
			var entry = new ConsoleEntry { Stack = "   at A.B() in /src/World.cs:line 42" };
			var details = Render<ConsoleDetails>( p => p.Add( x => x.Session, session ).Add( x => x.Entry, entry ) );

			details.Find( ".clickable" ).Click();

			// The failed open adds two console lines: the file it tried first, then the reason.
			Assert.Equal( new[] { "Couldn't Open File: /src/World.cs", "Couldn't find vsopen.exe" }, session.ConsoleMessages.Select( x => x.Message ) );
		}

		[Fact]
		public void Server_and_client_copies_merge_by_network_id_until_both_are_gone()
		{
			// Hashes 11 and 12 share network id 5, so they make one row with a server and a client
			// copy. The two id-0 entities are not merged, which gives three rows.
			session.AddOrUpdateEntity( new Entity { Hash = 11, Id = 5, Name = "crate", Server = true } );
			session.AddOrUpdateEntity( new Entity { Hash = 12, Id = 5, Name = "crate" } );
			session.AddOrUpdateEntity( new Entity { Hash = 13, Id = 0, Name = "viewmodel" } );
			session.AddOrUpdateEntity( new Entity { Hash = 14, Id = 0, Name = "hands" } );
			Assert.Equal( 3, session.Entities.Count );
			Assert.Equal( 12, session.Entities[0].Client.Hash );

			// A copy that comes back under another id leaves its old row.
			session.AddOrUpdateEntity( new Entity { Hash = 14, Id = 5, Name = "hands" } );
			Assert.Equal( new[] { "crate", "viewmodel" }, session.Entities.Select( x => x.GetName() ) );

			// Once the server copy is gone, the row takes the client's name. The row is removed
			// only when its client copy goes too, which leaves only "viewmodel".
			session.RemoveEntity( 11, true );
			Assert.Equal( "hands", session.Entities[0].GetName() );
			session.RemoveEntity( 14, false );
			Assert.Single( session.Entities );
		}

		[Fact]
		public void Library_tab_lists_names_or_says_there_are_none()
		{
			var tab = Render<LibraryTab>( p => p.Add( x => x.Session, session ) );
			Assert.Equal( "there are no libraries", tab.Find( ".nothing" ).TextContent );

			// Setting LibraryEntries raises no callback, hence the explicit Render. The rows come
			// out sorted by name: "base" before "ui".
			session.LibraryEntries = new[] { new LibraryEntry { Name = "ui" }, new LibraryEntry { Name = "base" } };
			tab.Render();
			Assert.Equal( new[] { "base", "ui" }, tab.FindAll( ".library-row" ).Select( x => x.TextContent ) );
		}

		[Fact]
		public void Sheet_sorts_values_and_shows_booleans_as_checkboxes()
		{
			var sheet = Render<Components.PropertySheet>( p => p.Add( x => x.Session, session ) );
			var values = new List<Sandbox.Rcon.PropertySheet.Property>
			{
				new() { Name = "Visible", Type = "System.Boolean", Value = "False" },
				new() { Name = "Enabled", Type = "System.Boolean", Value = "True" },
				new() { Name = "Name", Type = "System.String", Value = "crate" },
			};

			// The sheet is set through the renderer's dispatcher, so any render it sets off
			// happens there.
			sheet.InvokeAsync( () => session.PropertySheet.Access( new Sandbox.Rcon.PropertySheet { Values = values } ) );

			// The names are sorted: Enabled, Name, Visible. The two booleans become checkbox
			// buttons in that same order, True checked and False unchecked, and the string becomes
			// an input.
			Assert.Equal( new[] { "Enabled", "Name", "Visible" }, sheet.FindAll( ".property .name" ).Select( x => x.TextContent ) );
			Assert.Equal( new[] { "checkbox checked", "checkbox unchecked" }, sheet.FindAll( "button" ).Select( x => x.ClassName ) );
			Assert.Equal( "crate", sheet.Find( "input" ).GetAttribute( "value" ) );
		}

		[Fact]
		public void Tab_buttons_switch_the_visible_panel()
		{
			var libraries = Render<Libraries>( p => p.Add( x => x.Session, session ) );

			// The tabs switch on mouse down. The Panel List button makes the second of the four
			// panels active and hides the others.
			libraries.Find( "button[title='Panel List']" ).MouseDown();

			Assert.Equal( new[] { "panel hidden", "panel active", "panel hidden", "panel hidden" }, libraries.FindAll( ".panel" ).Select( x => x.ClassName ) );
			Assert.Contains( "active", libraries.Find( "button[title='Panel List']" ).ClassName );
		}

		[Fact]
		public void First_render_activation_and_window_position()
		{
			int fired = 0;
			Action count = () => fired++;
			App.OnFirstRender += count;
			Services.GetRequiredService<NavigationManager>().NavigateTo( "nowhere" );
			Render<App>();
			// OnFirstRender is static, so the handler is removed before the test ends; otherwise
			// it would outlive the test.
			App.OnFirstRender -= count;

			App.OnAppActivated();

			// The first render fires the event once. Two focus calls are expected across the
			// render and the activation.
			Assert.Equal( 1, fired );
			JSInterop.VerifyInvoke( "FocusConsoleInput", 2 );

			// Saving and loading keeps the position, size and maximized flag; the fractional width
			// 640.5 comes back as a float.
			new WindowPosition( 10, 20, 640.5, 480, true ).Save();
			var loaded = WindowPosition.Load();
			Assert.Equal( ( 10f, 20f, 640.5f, 480f, true ), ( loaded.Left, loaded.Top, loaded.Width, loaded.Height, loaded.Maximized ) );
		}
	}
}
