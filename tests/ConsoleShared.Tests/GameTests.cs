/*
 * These tests drive the main console page against a running game process and check what it shows:
 * sessions, console output, suggestions, entities, panels, libraries and hotloads. Each test gets
 * a fresh page from the constructor, which waits until exactly one session tab is connected, so
 * every test starts with a live session. Key and Run push keyboard and input events into the
 * console box, and Lines reads back rendered text. One test stops the game and starts a new one,
 * storing it on the shared fixture so later tests in the collection still find a game running.
 */
using Bunit;
using ConsoleShared.Components;
using ConsoleShared.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ConsoleShared.Tests
{
	/// <summary>
	/// Each job through the main page, connected to the stand-in game.
	/// </summary>
	[Collection( "game" )]
	public class GameTests : ConsoleContext
	{
		/// <summary>
		/// Shared by every test in the "game" collection, and xUnit runs those tests one at a time;
		/// its Game is replaced when a test restarts the game.
		/// </summary>
		readonly GameFixture fixture;
		readonly IRenderedComponent<Index> page;

		public GameTests( GameFixture fixture )
		{
			this.fixture = fixture;
			page = Render<Index>();
			// Without this wait, a test could type into an input that is still disabled while the
			// session connects.
			page.WaitForAssertion( () => Assert.Single( page.FindAll( ".session-tab.connected" ) ), Wait );
		}

		/// <summary>
		/// Sends one keydown to the console input: Enter submits it, and ArrowDown moves through
		/// the suggestion list.
		/// </summary>
		Task Key( string key ) => page.Find( "input[name=ConsoleInput]" ).KeyDownAsync( new KeyboardEventArgs { Key = key } );

		async Task Run( string command )
		{
			// The value must be set before Enter, because Enter submits whatever the input holds
			// at that moment.
			await page.Find( "input[name=ConsoleInput]" ).InputAsync( new ChangeEventArgs { Value = command } );
			await Key( "Enter" );
		}

		/// <summary>
		/// Uses the first ConsoleTab on the page, so after a reconnect this may not be the session
		/// a test captured earlier.
		/// </summary>
		Session Session => page.FindComponent<ConsoleTab>().Instance.Session;

		/// <summary>
		/// Returns the text of every matching element in document order; by default these are the
		/// console message lines.
		/// </summary>
		string[] Lines( string selector = ".consoleoutput .message" ) => page.FindAll( selector ).Select( x => x.TextContent ).ToArray();

		[Fact]
		public async Task A_session_tab_follows_the_game_going_and_coming_back()
		{
			Assert.Contains( "active", page.Find( ".session-tab" ).ClassName );
			// Captured before the stop so that the checks below address the dropped session, not
			// whichever tab is current later.
			var session = Session;
			Assert.True( await session.RefreshPanels() );

			// The finally block restarts the game even if an assertion fails, so later tests are
			// not left without a game.
			await fixture.Game.StopAsync();
			try
			{
				page.WaitForAssertion( () => Assert.True( page.Find( "input[name=ConsoleInput]" ).HasAttribute( "disabled" ) ), Wait );
				Assert.Empty( page.FindAll( ".session-tab.connected" ) );
				// The dropped session keeps its panels and can still be told to disconnect.
				Assert.False( await session.RefreshPanels() );
				Assert.NotEmpty( session.PanelEntries );
				session.Disconnect();
			}
			finally
			{
				fixture.Game = global::Game.Program.Start();
			}
			// The dropped tab stays on the page, and the new connection adds a second tab, at
			// index 1, which becomes the active one.
			page.WaitForAssertion( () => Assert.Equal( 2, page.FindAll( ".session-tab" ).Count ), Wait );
			Assert.Equal( "session-tab active connected", page.FindAll( ".session-tab" )[1].ClassName );
			Assert.False( page.Find( "input[name=ConsoleInput]" ).HasAttribute( "disabled" ) );
		}

		[Fact]
		public async Task Game_output_shows_time_logger_and_message_by_level()
		{
			await Run( "warn careful" );

			page.WaitForAssertion( () => Assert.Single( page.FindAll( ".level-warn" ) ), Wait );
			var line = page.Find( ".level-warn" );
			// The time shows as three two-digit fields, for example 14:05:09.
			Assert.Matches( @"^\d\d:\d\d:\d\d$", line.QuerySelector( ".time" ).TextContent );
			Assert.Equal( "game", line.QuerySelector( ".logger" ).TextContent );
			Assert.Equal( "careful", line.QuerySelector( ".message" ).TextContent );
		}

		[Fact]
		public async Task A_command_is_echoed_then_its_reply_or_its_failure()
		{
			await Key( "Enter" );
			// Even an empty input is sent: the echo is "> " and the game rejects the empty
			// command.
			page.WaitForAssertion( () => Assert.Equal( new[] { "> ", "Unknown command ''" }, Lines() ), Wait );

			await Run( "sv_gravity" );
			// Skip(2) passes over the echo and error from the empty command above.
			page.WaitForAssertion( () => Assert.Equal( new[] { "> sv_gravity", "800" }, Lines().Skip( 2 ) ), Wait );

			await Run( "status" );
			page.WaitForAssertion( () => Assert.StartsWith( "Entities   : ", Lines().Last() ), Wait );

			await Run( "bogus" );
			page.WaitForAssertion( () => Assert.Equal( "Unknown command 'bogus'", Lines( ".level-error .message" ).Last() ), Wait );

			// A command with no value sends no JSON back.
			await page.InvokeAsync( () => Session.SubmitCommand( "echo quiet" ) );
			// AsTask turns the ValueTask into a Task, so it can be awaited through the renderer's
			// dispatcher.
			Assert.Null( await page.InvokeAsync( () => Session.QueryCommand<string>( "echo quiet" ).AsTask() ) );
		}

		[Fact]
		public async Task Suggestions_come_from_the_game_and_enter_submits_the_selected_one()
		{
			await page.Find( "input[name=ConsoleInput]" ).InputAsync( new ChangeEventArgs { Value = "s" } );
			// Typing "s" alone brings six suggestion rows.
			page.WaitForAssertion( () => Assert.Equal( 6, page.FindAll( ".autocomplete > div" ).Count ), Wait );
			Assert.Equal( "sv_cheats 0", page.FindAll( ".autocomplete .title" )[1].TextContent );
			Assert.Equal( "Allows cheat commands", page.FindAll( ".autocomplete .subtitle" )[1].TextContent );

			await Key( "ArrowDown" );
			// One ArrowDown followed by Enter submits the suggestion it moves to; the echo below
			// shows that this is "status".
			await Key( "Enter" );

			page.WaitForAssertion( () => Assert.StartsWith( "Entities   : ", Lines().Last() ), Wait );
			Assert.Equal( "> status", Lines().First() );
		}

		[Fact]
		public async Task A_console_line_shows_its_details_and_stack_frames()
		{
			await Run( "bogus" );
			page.WaitForAssertion( () => page.Find( ".level-error" ), Wait );
			// Clicking an error line opens its details, including the game-side stack frames.
			await page.Find( ".level-error" ).ClickAsync( new MouseEventArgs() );

			var details = page.Find( ".console-details" ).TextContent;
			Assert.Contains( "Unknown command 'bogus'", details );
			Assert.Contains( "Game.World.Execute", details );
			Assert.EndsWith( "World.cs", page.Find( ".clickable" ).GetAttribute( "title" ) );
		}

		[Fact]
		public async Task Entities_merge_by_network_id_follow_the_game_and_select_each_side()
		{
			page.WaitForAssertion( () => Assert.Equal( new[] { "viewmodel", "player", "weapon_pistol", "prop_physics", "game_rules" }, Lines( ".entity-row" ).Take( 5 ) ), Wait );
			// The player row has two active markers, one for each side that the merged row covers.
			Assert.Equal( 2, page.FindAll( ".entity-row" )[1].QuerySelectorAll( ".active" ).Length );

			await page.FindAll( ".entity-row" )[1].MouseDownAsync( new MouseEventArgs() );
			page.WaitForAssertion( () => Assert.Contains( "checkbox checked", page.Find( ".propertysheet" ).InnerHtml ), Wait );
			Assert.Contains( "active-server", page.FindAll( ".entity-row" )[1].ClassName );
			// A second mousedown on the same row switches from the server side to the client side;
			// the checkbox state in the sheet shows which side is shown.
			await page.FindAll( ".entity-row" )[1].MouseDownAsync( new MouseEventArgs() );
			page.WaitForAssertion( () => Assert.Contains( "checkbox unchecked", page.Find( ".propertysheet" ).InnerHtml ), Wait );
			Assert.Contains( "active-client", page.FindAll( ".entity-row" )[1].ClassName );

			await Run( "ent_create crate" );
			page.WaitForAssertion( () => Assert.Matches( @"^\d+$", Lines().Last() ), Wait );
			Assert.Equal( "crate", Lines( ".entity-row" ).Last() );
			// ent_create replies with the new entity's numeric id, and that id is passed back to
			// ent_remove.
			await Run( $"ent_remove {Lines().Last()}" );
			page.WaitForAssertion( () => Assert.DoesNotContain( "crate", Lines( ".entity-row" ) ), Wait );

			// Picked again after a console line, the entity's sheet comes back.
			await page.FindAll( ".entity-row" )[4].MouseDownAsync( new MouseEventArgs() );
			page.WaitForAssertion( () => Assert.Contains( "game_rules", page.FindAll( ".propertysheet input" ).Select( x => x.GetAttribute( "value" ) ) ), Wait );
			await page.Find( ".level-input" ).ClickAsync( new MouseEventArgs() );
			// Selecting a console line clears the entity sheet right away, with no wait needed.
			Assert.Empty( page.FindAll( ".propertysheet input" ) );
			await page.FindAll( ".entity-row" )[4].MouseDownAsync( new MouseEventArgs() );
			page.WaitForAssertion( () => Assert.Contains( "game_rules", page.FindAll( ".propertysheet input" ).Select( x => x.GetAttribute( "value" ) ) ), Wait );

			// A refresh the game fails, as for an entity that is gone, keeps the sheet.
			var sheet = page.FindComponent<PropertySheet>().Instance;
			Assert.False( await page.InvokeAsync( () => sheet.Refresh( "sv_entity_props 1" ) ) );
			Assert.Contains( "game_rules", page.FindAll( ".propertysheet input" ).Select( x => x.GetAttribute( "value" ) ) );
		}

		[Fact]
		public async Task Panel_tree_opens_and_selects_a_panel()
		{
			await page.Find( "button[title='Panel List']" ).MouseDownAsync( new MouseEventArgs() );
			page.WaitForAssertion( () => Assert.Equal( "root", page.Find( ".tree .tag" ).TextContent ), Wait );
			// The tree starts collapsed, with only the root showing.
			Assert.Empty( page.FindAll( ".childs" ) );

			await page.Find( ".opener" ).MouseDownAsync( new MouseEventArgs() );
			// After the root is opened, six rows show: the root and its children, including a
			// panel marked not visible.
			Assert.Equal( 6, page.FindAll( ".tree .content" ).Count );
			Assert.Contains( "notvisible", page.FindAll( ".tree .content" )[4].ClassName );

			await page.FindAll( ".tree .content" )[3].MouseDownAsync( new MouseEventArgs() );
			page.WaitForAssertion( () => Assert.Contains( "Tag", Lines( ".propertysheet .name" ) ), Wait );
			Assert.Contains( "active", page.FindAll( ".tree .content" )[3].ClassName );
			Assert.Contains( "textentry", page.FindAll( ".propertysheet input" ).Select( x => x.GetAttribute( "value" ) ) );
		}

		[Fact]
		public async Task Libraries_of_the_session_list_in_their_tab()
		{
			// The list is asked for at the session's start, before the entity lists.
			page.WaitForAssertion( () => Assert.NotEmpty( page.FindAll( ".entity-row" ) ), Wait );
			// The entity rows appearing first show that the library list was already requested
			// when the session started.
			await page.Find( "button[title='Library List']" ).MouseDownAsync( new MouseEventArgs() );

			Assert.Equal( new[] { "base", "ui", "weapons" }, Lines( ".library-row" ) );
		}

		[Fact]
		public async Task A_hotload_is_listed_and_shows_its_details()
		{
			await Run( "hotload" );
			page.WaitForAssertion( () => Assert.Contains( "instances took", page.Find( ".hotload-row" ).TextContent ), Wait );

			// Selecting the hotload row fills the details view with the hotload's figures.
			await page.Find( ".hotload-row" ).MouseDownAsync( new MouseEventArgs() );

			Assert.Contains( "Instances Processed", page.Find( ".hotload-details" ).TextContent );
		}
	}
}
