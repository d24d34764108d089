// Stand-in for the game, which can't be had here: not the game itself, only a small world of its
// own that answers the console's commands and pushes its messages on ws://127.0.0.1:29016/.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace Game
{
	public class Program
	{
		public static void Main( string[] args ) => Start().WaitForShutdown();

		/// <summary>
		/// Starts the game and returns without waiting, so a test can stop it again.
		/// </summary>
		public static WebApplication Start()
		{
			var builder = WebApplication.CreateSlimBuilder();
			builder.WebHost.UseUrls( "http://127.0.0.1:29016" );

			var app = builder.Build();
			var world = new World( app.Lifetime.ApplicationStopping );
			app.UseWebSockets();
			app.Run( world.Accept );
			app.Start();
			return app;
		}
	}
}
