/*
 * Registers Razor Pages, server-side Blazor and a transient JsInterop, then builds the request
 * pipeline: error pages chosen by environment, static files, routing, the Blazor hub and a
 * fallback page.
 */
using ConsoleShared.Components;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ConsoleShared
{
	public class Startup
	{
		public void ConfigureServices( IServiceCollection services )
		{
			services.AddRazorPages();
			services.AddServerSideBlazor();
			services.AddTransient<JsInterop>();
		}

		public void Configure( IApplicationBuilder app, IWebHostEnvironment env )
		{
			if ( env.IsDevelopment() )
			{
				app.UseDeveloperExceptionPage();
				app.UseBrowserLink();
			}
			else
			{
				app.UseExceptionHandler( "/Error" );
			}

			app.UseStaticFiles();

			app.UseRouting();

			app.UseEndpoints( endpoints =>
			{
				endpoints.MapBlazorHub();
				// Any path that no other endpoint matches serves _Host.
				endpoints.MapFallbackToPage( "/_Host" );
			} );
		}
	}
}
