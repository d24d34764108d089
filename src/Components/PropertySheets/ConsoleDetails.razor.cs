/*
 * Renders a detail sheet for one console entry, with its logger, level and message shown as plain
 * values and its stack trace shown as one row per frame. Frames that carry a file and line become
 * clickable. A click finds a vsopen.exe helper, a Visual Studio executable and the nearest
 * enclosing solution, then starts the helper with those values. Any failure while opening is
 * written back into the Session as error lines.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace ConsoleShared.Components.PropertySheets
{
	public class ConsoleDetails : ComponentBase
	{
		[Parameter]
		public Session Session { get; set; }

		[Parameter]
		public ConsoleEntry Entry { get; set; }

		/// <summary>
		/// Checked only when no devenv process is running, in order, and the first that exists is
		/// used.
		/// </summary>
		private static string[] vslocations = new[]
		{
			@"C:\Program Files (x86)\Microsoft Visual Studio\2019\Enterprise\Common7\IDE\devenv.exe"
		};

		/// <summary>
		/// Relative paths, so they resolve against the process working directory. They are tried in
		/// order and the first existing one wins.
		/// </summary>
		private static string[] comLocations = new[]
		{
			"console/vsopen.exe",
			"wwwroot/vsopen.exe",
			"vsopen.exe",
		};

		/// <summary>
		/// Each section sits in its own region so the helpers can restart their sequence numbers at
		/// 0 without clashing with the outer numbers.
		/// </summary>
		protected override void BuildRenderTree( RenderTreeBuilder builder )
		{
			builder.OpenElement( 0, "div" );
			builder.AddAttribute( 1, "class", "console-details" );
			builder.AddMarkupContent( 2, "\r\n\r\n" );

			builder.OpenRegion( 3 );
			RenderSection( builder, "Logger", ValueBody( Entry.Logger ) );
			builder.CloseRegion();
			builder.AddMarkupContent( 4, "\r\n\r\n" );

			builder.OpenRegion( 5 );
			RenderSection( builder, "Level", ValueBody( Entry.Level ) );
			builder.CloseRegion();
			builder.AddMarkupContent( 6, "\r\n\r\n" );

			builder.OpenRegion( 7 );
			RenderSection( builder, "Message", ValueBody( Entry.Message ) );
			builder.CloseRegion();
			builder.AddMarkupContent( 8, "\r\n\r\n" );

			builder.OpenRegion( 9 );
			RenderSection( builder, "Stack Trace", StackBody( Entry.Stack ) );
			builder.CloseRegion();
			builder.AddMarkupContent( 10, "\r\n\r\n" );

			builder.CloseElement();
		}

		/// <summary>
		/// The title is interpolated straight into the header markup, while the body fragment
		/// renders inside the "body" div.
		/// </summary>
		internal static void RenderSection( RenderTreeBuilder builder, string title, RenderFragment body )
		{
			builder.OpenElement( 0, "div" );
			builder.AddAttribute( 1, "class", "section" );
			builder.AddMarkupContent( 2, "\r\n\t" );
			builder.AddMarkupContent( 3, $"<div class=\"header\">\r\n\t\t{title}\r\n\t</div>\r\n\t" );
			builder.OpenElement( 4, "div" );
			builder.AddAttribute( 5, "class", "body" );
			builder.AddContent( 6, body );
			builder.CloseElement();
			builder.AddMarkupContent( 7, "\r\n" );
			builder.CloseElement();
		}

		internal static RenderFragment ValueBody( object value ) => builder =>
		{
			builder.AddMarkupContent( 0, "\r\n\t\t" );
			builder.OpenElement( 1, "div" );
			builder.AddAttribute( 2, "class", "bright monospace" );
			builder.AddContent( 3, value );
			builder.CloseElement();
			builder.AddMarkupContent( 4, "\r\n\t" );
		};

		private RenderFragment StackBody( string stack ) => builder =>
		{
			builder.AddMarkupContent( 0, "\r\n" );
			builder.OpenRegion( 1 );
			RenderStackTrace( builder, stack );
			builder.CloseRegion();
			builder.AddMarkupContent( 2, "\t" );
		};

		private void RenderStackTrace( RenderTreeBuilder builder, string stack )
		{
			if ( stack == null ) return;

			// Splitting on both characters turns each CRLF into an empty piece between them, which
			// the blank-line check skips.
			foreach ( var line in stack.Split( new[] { '\n', '\r' } ) )
			{
				if ( string.IsNullOrWhiteSpace( line ) ) continue;

				var match = Regex.Match( line.Trim(), "^at (.+?)( in (.+):line (.+))?$" );

				// Lines that are not frames, such as exception headers, are shown verbatim after a
				// "NO SUCCESS " prefix.
				if ( !match.Success )
				{
					builder.AddMarkupContent( 0, "\t\t\t\t" );
					builder.OpenElement( 1, "div" );
					builder.AddContent( 2, "NO SUCCESS " );
					builder.AddContent( 3, line );
					builder.CloseElement();
					builder.AddMarkupContent( 4, "\r\n" );
					continue;
				}

				builder.OpenRegion( 5 );
				RenderFrame( builder, match );
				builder.CloseRegion();
			}
		}

		private void RenderFrame( RenderTreeBuilder builder, Match match )
		{
			// Character budget shared by method, file and line number. For example, a 20-character
			// method leaves 43, and a 3-digit line number leaves 40 for the file.
			int width = 63;
			bool hasFile = match.Groups[3].Success;
			bool generated = match.Groups[3].Value.StartsWith( "Sandbox.Generator." );

			string method = match.Groups[1].Value;
			// Drops the parameter list. The index must be above 0, so a name that starts with '('
			// is kept whole.
			if ( method.IndexOf( '(' ) > 0 ) method = method.Substring( 0, method.IndexOf( '(' ) );
			// A 50-character method with a file becomes ".." plus its last 39 characters, so it is
			// 41 long. The full name stays in the title tooltip.
			if ( hasFile && method.Length > 41 ) method = ".." + method.Substring( method.Length - 39 );
			width -= method.Length;

			builder.AddMarkupContent( 0, "\t\t\t\t" );
			builder.OpenElement( 1, "div" );
			builder.AddAttribute( 2, "class", "nowrap monospace small" );
			builder.AddMarkupContent( 3, "\r\n\t\t\t\t" );

			builder.OpenElement( 4, "span" );
			builder.AddAttribute( 5, "class", hasFile ? "bright" : "" );
			builder.AddAttribute( 6, "title", match.Groups[1].Value );
			builder.AddContent( 7, method );
			builder.CloseElement();
			builder.AddMarkupContent( 8, "\r\n" );

			// A generated frame gets the marker instead of a link, even though it has a file.
			if ( generated )
			{
				builder.AddMarkupContent( 9, "\t\t\t\t\t" );
				builder.AddMarkupContent( 10, "<span> [Generated Code]</span>\r\n" );
			}
			else if ( hasFile )
			{
				string file = match.Groups[3].Value;
				string lineNumber = match.Groups[4].Value;
				width -= lineNumber.Length;
				// With a budget of 40, a longer path becomes ".." plus its last 38 characters, so
				// it is exactly 40.
				if ( file.Length > width ) file = ".." + file.Substring( file.Length - width + 2 );

				builder.AddMarkupContent( 11, "&nbsp;\r\n\t\t\t\t\t" );
				builder.OpenElement( 12, "span" );
				builder.AddAttribute( 13, "class", "clickable" );
				// The click uses the untrimmed path from group 3 and parses the line text from
				// group 4.
				builder.AddAttribute( 14, "onclick", EventCallback.Factory.Create<MouseEventArgs>( this, e => OpenFile( match.Groups[3].Value, int.Parse( match.Groups[4].Value ) ) ) );
				builder.AddAttribute( 15, "title", match.Groups[3].Value );
				builder.AddContent( 16, "(" );
				builder.AddContent( 17, file );
				builder.OpenElement( 18, "span" );
				builder.AddAttribute( 19, "class", "line" );
				builder.AddContent( 20, ":" );
				builder.AddContent( 21, lineNumber );
				builder.CloseElement();
				builder.AddContent( 22, ")" );
				builder.CloseElement();
				builder.AddMarkupContent( 23, "\r\n" );
			}

			builder.AddMarkupContent( 24, "\t\t\t\t" );
			builder.CloseElement();
			builder.AddMarkupContent( 25, "\r\n" );
		}

		/// <summary>
		/// Steps run in order: helper, then editor, then solution. Any exception stops the launch
		/// and is logged as two error lines.
		/// </summary>
		void OpenFile( string filename, int line )
		{
			try
			{
				var comLocation = GetComIntegration();

				string vslocation = FindVisualStudio();

				string solution = FindSolution( Path.GetDirectoryName( filename ) );

				// Only used in the logged line. The real arguments go through ArgumentList below.
				var args = $"\"{vslocation}\" \"{solution}\" \"{filename}\" \"{line}\"";

				var startInfo = new System.Diagnostics.ProcessStartInfo
				{
					CreateNoWindow = true,
					FileName = comLocation
				};
				// Each value is passed as a separate argument, so paths with spaces need no manual
				// quoting.
				startInfo.ArgumentList.Add( vslocation );
				startInfo.ArgumentList.Add( solution );
				startInfo.ArgumentList.Add( filename );
				startInfo.ArgumentList.Add( line.ToString() );

				Session.AddLine( $"{comLocation} {args}", DateTime.Now, "error" );

				// Start may return null. Disposing only releases the handle, and the helper keeps
				// running.
				System.Diagnostics.Process.Start( startInfo )?.Dispose();
			}
			catch ( System.Exception e )
			{
				Session.AddLine( $"Couldn't Open File: {filename}", DateTime.Now, "error" );
				Session.AddLine( e.Message, DateTime.Now, "error", "Console", e.StackTrace );
			}
		}

		/// <summary>
		/// Returns the executable path of the first running devenv. The finally block disposes
		/// every fetched process, including the one whose FileName has already been read.
		/// </summary>
		private string FindVisualStudio()
		{
			var running = System.Diagnostics.Process.GetProcessesByName( "devenv" );
			try
			{
				foreach ( var process in running )
				{
					return process.MainModule.FileName;
				}
			}
			finally
			{
				foreach ( var process in running ) process.Dispose();
			}

			foreach ( var location in vslocations )
			{
				if ( File.Exists( location ) ) return location;
			}

			throw new Exception( "Couldn't find visual studio" );
		}

		/// <summary>
		/// Walks up one parent per call and returns the first *.sln found. It throws once the path
		/// is null or under 5 characters, for example a drive root like "C:\".
		/// </summary>
		private string FindSolution( string path )
		{
			if ( path == null || path.Length < 5 ) throw new Exception( "Couldn't find solution file" );

			foreach ( var l in Directory.EnumerateFiles( path, "*.sln" ) )
			{
				return l;
			}

			return FindSolution( Directory.GetParent( path ).FullName );
		}

		/// <summary>
		/// Returns the first entry in comLocations that exists. It throws if none does, and
		/// OpenFile catches and logs that.
		/// </summary>
		private string GetComIntegration()
		{
			foreach ( var location in comLocations )
			{
				if ( File.Exists( location ) ) return location;
			}

			throw new Exception( "Couldn't find vsopen.exe" );
		}

		[Inject]
		JsInterop JsInterop { get; set; }
	}
}
