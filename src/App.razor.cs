/*
 * Sets up the root Blazor component: a Router that finds page routes in the program's assembly and
 * wraps both found pages and the not-found message in MainLayout. After each render the component
 * stores itself in the static Current, so OnAppActivated can reach its injected JsInterop. The
 * first render also fires OnFirstRender and moves focus to the console input.
 */
using ConsoleShared.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using System;
using System.Threading.Tasks;

namespace ConsoleShared
{
	public class App : ComponentBase
	{
		/// <summary>
		/// Null until the first render finishes; the null checks in OnAppActivated cover that case.
		/// </summary>
		public static App Current;

		public static event Action OnFirstRender;

		protected override void BuildRenderTree( RenderTreeBuilder builder )
		{
			builder.OpenComponent<Router>( 0 );
			builder.AddAttribute( 1, "AppAssembly", typeof( Program ).Assembly );
			builder.AddAttribute( 2, "Found", (RenderFragment<RouteData>)( routeData => found =>
			{
				found.OpenComponent<RouteView>( 3 );
				found.AddAttribute( 4, "RouteData", routeData );
				found.AddAttribute( 5, "DefaultLayout", typeof( MainLayout ) );
				found.CloseComponent();
			} ) );
			builder.AddAttribute( 6, "NotFound", (RenderFragment)( notFound =>
			{
				notFound.OpenComponent<LayoutView>( 7 );
				notFound.AddAttribute( 8, "Layout", typeof( MainLayout ) );
				notFound.AddAttribute( 9, "ChildContent", (RenderFragment)( content =>
				{
					content.AddMarkupContent( 10, "<p>Sorry, there's nothing at this address.</p>" );
				} ) );
				notFound.CloseComponent();
			} ) );
			builder.CloseComponent();
		}

		protected override Task OnAfterRenderAsync( bool firstRender )
		{
			Current = this;

			if ( firstRender )
			{
				OnFirstRender?.Invoke();
				JsInterop.TryFocusConsoleInput();
			}

			return base.OnAfterRenderAsync( firstRender );
		}

		[Inject] private JsInterop JsInterop { get; set; }


		public static void OnAppActivated()
		{
			Current?.JsInterop?.TryFocusConsoleInput();
		}
	}
}
