using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Linq;

namespace ConsoleShared.Components
{
	/// <summary>
	/// Lists the session's libraries by name, in rows as the entity list does.
	/// </summary>
	public class LibraryTab : ComponentBase
	{
		[Parameter] public Session Session { get; set; }
		[Parameter] public bool Active { get; set; }

		protected override void BuildRenderTree( RenderTreeBuilder builder )
		{
			// LibraryEntries stays null until the session's library_list is answered.
			if ( Session.LibraryEntries?.Length > 0 )
			{
				builder.OpenElement( 0, "div" );
				builder.AddAttribute( 1, "class", "list" );

				foreach ( var entry in Session.LibraryEntries.OrderBy( x => x.Name ) )
				{
					builder.OpenElement( 2, "div" );
					builder.AddAttribute( 3, "class", "row extra-padding library-row" );
					builder.AddContent( 4, entry.Name );
					builder.CloseElement();
				}

				builder.CloseElement();
			}
			else
			{
				builder.AddMarkupContent( 5, "<div class=\"nothing\">there are no libraries</div>" );
			}
		}
	}
}
