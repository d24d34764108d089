/*
 * Renders a hotload result as three labelled sections (creation time, instances processed,
 * processing time) inside one hotload-details div, using ConsoleDetails' section and value
 * helpers. Each section sits in its own render-tree region, so the helper's sequence numbers stay
 * apart across the three calls.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ConsoleShared.Components.PropertySheets
{
	/// <summary>
	/// Shows a hotload's fields as sections, the way ConsoleDetails shows a console line.
	/// </summary>
	public class HotloadDetails : ComponentBase
	{
		[Parameter]
		public Sandbox.HotloadResult Hotload { get; set; }

		protected override void BuildRenderTree( RenderTreeBuilder builder )
		{
			builder.OpenElement( 0, "div" );
			builder.AddAttribute( 1, "class", "hotload-details" );

			builder.OpenRegion( 2 );
			ConsoleDetails.RenderSection( builder, "Created", ConsoleDetails.ValueBody( Hotload.Created ) );
			builder.CloseRegion();

			builder.OpenRegion( 3 );
			ConsoleDetails.RenderSection( builder, "Instances Processed", ConsoleDetails.ValueBody( Hotload.InstancesProcessed ) );
			builder.CloseRegion();

			builder.OpenRegion( 4 );
			// ProcessingTime is in milliseconds, so it is divided by 1000 and shown to two places:
			// 1530 becomes "1.53 seconds".
			ConsoleDetails.RenderSection( builder, "Processing Time", ConsoleDetails.ValueBody( $"{Hotload.ProcessingTime / 1000d:0.00} seconds" ) );
			builder.CloseRegion();

			builder.CloseElement();
		}
	}
}
