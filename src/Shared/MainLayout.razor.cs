using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ConsoleShared.Shared
{
	/// <summary>
	/// The layout around every page: it renders the page as its Body.
	/// </summary>
	public class MainLayout : LayoutComponentBase
	{
		protected override void BuildRenderTree( RenderTreeBuilder builder )
		{
			builder.OpenElement( 0, "div" );
			builder.AddAttribute( 1, "class", "main" );
			builder.AddContent( 2, Body );
			builder.CloseElement();
		}
	}
}
