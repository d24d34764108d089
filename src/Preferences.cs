/*
 * Stores values as JSON files in the user's isolated storage for this assembly.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text.Json;

namespace ConsoleShared
{
	public static class Preferences
	{
		static IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForAssembly();

		/// <summary>
		/// Returns the given default when the file is missing or when reading or deserializing it
		/// throws, so a damaged file falls back instead of failing.
		/// </summary>
		public static T Load<T>( string filename, T @default )
		{
			if ( !isoStore.FileExists( filename ) )
				return @default;

			try
			{
				using ( var stream = isoStore.OpenFile( filename, FileMode.Open ) )
				{
					using ( var reader = new StreamReader( stream ) )
					{
						var json = reader.ReadToEnd();
						return JsonSerializer.Deserialize<T>( json );
					}
				}
			}
			catch ( Exception )
			{
				return @default;
			}
		}

		/// <summary>
		/// FileMode.Create truncates any existing file, so each save replaces the whole value;
		/// exceptions here are not caught.
		/// </summary>
		public static void Save<T>( string filename, T value )
		{
			using ( var stream = isoStore.OpenFile( filename, FileMode.Create ) )
			{
				using ( var writer = new StreamWriter( stream ) )
				{
					var json = JsonSerializer.Serialize<T>( value );
					writer.Write( json );
				}
			}
		}
	}
}
