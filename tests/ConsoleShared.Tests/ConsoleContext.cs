using Bunit;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using System;
using Xunit;

// One console history and one game port are shared by all tests, so they run one at a time.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace ConsoleShared.Tests
{
	/// <summary>
	/// A renderer with the services the console's components inject; JavaScript calls only get
	/// recorded.
	/// </summary>
	public class ConsoleContext : BunitContext
	{
		public static readonly TimeSpan Wait = TimeSpan.FromSeconds( 5 );

		public ConsoleContext()
		{
			JSInterop.Mode = JSRuntimeMode.Loose;
			Services.AddTransient<JsInterop>();
		}
	}

	/// <summary>
	/// The stand-in game, running in the test process as the console's peer.
	/// </summary>
	public class GameFixture : IDisposable
	{
		public WebApplication Game = global::Game.Program.Start();

		public void Dispose() => Game.StopAsync().Wait();
	}

	[CollectionDefinition( "game" )]
	public class GameCollection : ICollectionFixture<GameFixture> { }
}
