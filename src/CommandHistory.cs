/*
 * Keeps submitted commands newest first and without duplicates, saved after each command, with a
 * Pointer where 0 selects nothing and n selects Commands[n-1].
 */
using System.Collections.Generic;
using System.Threading.Channels;

namespace ConsoleShared
{
	public class CommandHistory
	{
		public int Pointer = 0;

		public List<string> Commands = new List<string>();

		public CommandHistory()
		{
			Commands = Preferences.Load( "commandhistory.json", Commands );
		}

		public string Current
		{
			get
			{
				if ( Pointer == 0 ) return null;

				return Commands[Pointer - 1];
			}
		}

		public void OnCommand( string name )
		{
			name = name.TrimEnd();

			Commands.RemoveAll( x => x == name );
			Commands.Insert( 0, name );
			ResetPointer();
			Preferences.Save( "commandhistory.json", Commands );
		}

		public void ResetPointer()
		{
			Pointer = 0;
		}

		/// <summary>
		/// Example with three commands: Move(-1) from 0 gives Pointer 1 and Current Commands[0],
		/// the newest; values outside 0 to Count are clamped.
		/// </summary>
		public void Move( int direction )
		{
			Pointer -= direction;

			if ( Pointer < 0 ) Pointer = 0;
			if ( Pointer >= Commands.Count ) Pointer = Commands.Count;

		}
	}
}
