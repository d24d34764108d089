// Stand-in for the game engine's shared library, which can't be had here: only the members that
// the console and the stand-in game call, as public properties so System.Text.Json reads them.
using System;
using System.Collections.Generic;

public static class SandboxStringExtension
{
	/// <summary>
	/// Wraps the text in double quotes, escaping quotes and backslashes, so it stays one argument.
	/// </summary>
	public static string QuoteSafe( this string text )
	{
		return "\"" + text.Replace( "\\", "\\\\" ).Replace( "\"", "\\\"" ) + "\"";
	}

	/// <summary>
	/// Pads the text to the column width, so values written after it line up.
	/// </summary>
	public static string Columnize( this string text, int width )
	{
		return text.PadRight( width );
	}
}

namespace Sandbox
{
	public class HotloadResult
	{
		public DateTime Created { get; set; }
		public int InstancesProcessed { get; set; }
		/// <summary>
		/// In milliseconds.
		/// </summary>
		public double ProcessingTime { get; set; }
	}

	/// <summary>
	/// Code points of the icon font.
	/// </summary>
	public enum Icon
	{
		Book = 0xf02d,
		Font = 0xf031,
		Image = 0xf03e,
		Retweet = 0xf079,
		Bullseye = 0xf140,
		ICursor = 0xf246,
		VectorSquare = 0xf5cb,
		Ghost = 0xf6e2,
		BorderNone = 0xf850,
	}
}

namespace Sandbox.Rcon
{
	/// <summary>
	/// One message from the game: Data is the JSON of the type that Type names.
	/// </summary>
	public class Output
	{
		public string Type { get; set; }
		public string Data { get; set; }
		public byte BinaryType { get; set; }
		public byte[] Binary { get; set; }
	}

	public class Command
	{
		public string Guid { get; set; }
		public string Cmd { get; set; }
	}

	public struct CommandResult
	{
		public string Guid { get; set; }
		public string Json { get; set; }
		public string Exception { get; set; }
		public string ExceptionStack { get; set; }
	}

	public class ConsoleOutput
	{
		public string Msg { get; set; }
		public string Level { get; set; }
		public string Logger { get; set; }
		public string Stack { get; set; }
	}

	public struct Entity
	{
		public int Hash { get; set; }
		public int Id { get; set; }
		public string Name { get; set; }
		public bool Server { get; set; }
	}

	public class EntityDeleted
	{
		public int Hash { get; set; }
		public bool Server { get; set; }
	}

	public class AutoComplete
	{
		public string Name { get; set; }
		public string Value { get; set; }
		public string Help { get; set; }
	}

	public class LibraryEntry
	{
		public string Name { get; set; }
	}

	public class PanelEntry
	{
		public int PanelId { get; set; }
		public bool Visible { get; set; }
		public bool VisibleInTree { get; set; }
		public string Type { get; set; }
		public string Tag { get; set; }
		public string Name { get; set; }
		public string Classes { get; set; }
		public PanelEntry[] Children { get; set; }
	}

	public class PropertySheet
	{
		public string Name { get; set; }
		public string Type { get; set; }
		public object Target { get; set; }
		public List<Property> Values { get; set; }

		public class Property
		{
			public string Name { get; set; }
			public string Type { get; set; }
			public string Value { get; set; }
		}
	}
}
