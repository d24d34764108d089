/*
 * Builds the generic host with web defaults and Startup; Main runs it until shutdown, while
 * BuildHost only returns the built host so its caller decides when to start it.
 */
using System.Text.Json;
using ConsoleShared.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace ConsoleShared
{
	public class Program
	{
		public static void Main( string[] args )
		{
			CreateHostBuilder( args ).Build().Run();
		}

		public static IHost BuildHost()
		{
			return CreateHostBuilder( null ).Build();
		}

		public static IHostBuilder CreateHostBuilder( string[] args ) =>
			Host.CreateDefaultBuilder( args )
				.ConfigureWebHostDefaults( webBuilder =>
				{
					webBuilder.UseStartup<Startup>();
				} );
	}
}
