/*
 * Holds a window's position, size and maximized flag as floats, kept in Preferences under the name
 * windowposition; Load returns an all-zero, non-maximized value when nothing readable is stored.
 */
using System.Text.Json;

namespace ConsoleShared
{
	public struct WindowPosition
	{
		public float Left { get; set; }
		public float Top { get; set; }
		public float Width { get; set; }
		public float Height { get; set; }
		public bool Maximized { get; set; }

		public WindowPosition( double l, double t, double w, double h, bool max )
		{
			Left = (float)l;
			Top = (float)t;
			Width = (float)w;
			Height = (float)h;
			Maximized = max;
		}

		public void Save()
		{
			Preferences.Save( "windowposition", this );
		}

		public static WindowPosition Load()
		{
			return Preferences.Load( "windowposition", new WindowPosition() );
		}
	}
}
