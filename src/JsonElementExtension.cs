/*
 * Turns a JSON value into console text recursively: arrays give one line per element, objects give
 * one "name : value" line per property with the name passed through Columnize(10), and other
 * values give their ToString text.
 */
using System.Text.Json;

namespace ConsoleShared
{
	public static class JsonElementExtension
	{
		public static string ToConsoleText( this JsonElement e )
		{
			string output = "";

			switch ( e.ValueKind )
			{
				case JsonValueKind.Array:
					foreach ( var value in e.EnumerateArray() )
					{
						output += value.ToConsoleText() + "\n";
					}
					break;
				case JsonValueKind.Object:
					foreach ( var value in e.EnumerateObject() )
					{
						output += value.Name.Columnize( 10 ) + " : " + value.Value.ToConsoleText() + "\n";
					}
					break;

				default:
					output += e.ToString();
					break;
			}

			return output;
		}
	}
}
