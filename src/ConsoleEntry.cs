/*
 * Holds one console line for display; HasStack and IsMessage are derived from Stack and the two
 * level flags.
 */
namespace ConsoleShared
{
	public class ConsoleEntry
	{
		public string Time;
		public string Logger;
		public string Level;
		public string Stack;
		public string Message;
		public int Repeats;
		public bool IsError;
		public bool IsWarning;

		public bool HasStack => Stack != null;

		public bool IsMessage => !IsError && !IsWarning;
	}
}
