/*
 * Renders the current Sheet inside a "propertysheet" div, or leaves that div empty when there is
 * none. A HotloadResult sheet also gets a HotloadDetails block and a ConsoleOutput sheet gets a
 * ConsoleDetails block. Properties are then listed sorted by name: booleans appear as a checked or
 * unchecked button and other values as a text input. Sheet, UpdateCommand and _json are set by the
 * Access and Refresh methods.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sandbox.Rcon;
using System;
using System.Linq;

namespace ConsoleShared.Components
{
	public partial class PropertySheet : ComponentBase, IDisposable
	{
		private bool disposed = false;

		#nullable enable

		public void Dispose() => disposed = true;

		[Parameter]
		public Session? Session { get; set; }
		/// <summary>
		/// This is not a component parameter; Access and Refresh assign it.
		/// </summary>
		public Sandbox.Rcon.PropertySheet? Sheet { get; set; }

		[Inject]
		private JsInterop? JsInterop { get; set; }
		
		/// <summary>
		/// Holds the command DoThink keeps re-sending; it is null when a sheet was given directly.
		/// </summary>
		private string? UpdateCommand;
		/// <summary>
		/// Holds the last reply text, used to skip unchanged replies.
		/// </summary>
		private string? _json;

		protected override void BuildRenderTree( RenderTreeBuilder __builder )
		{
			__builder.OpenElement( 0, "div" );
			__builder.AddAttribute( 1, "class", "propertysheet" );
			__builder.AddMarkupContent( 2, "\r\n\r\n" );

			if ( Sheet != null )
			{
				if ( Sheet.Type == "HotloadResult" )
				{
					__builder.AddMarkupContent( 3, "\t\t\t" );
					__builder.OpenComponent<PropertySheets.HotloadDetails>( 4 );
					// The as cast passes null when Target is not a HotloadResult.
					__builder.AddAttribute( 5, "Hotload", Sheet.Target as Sandbox.HotloadResult );
					__builder.CloseComponent();
					__builder.AddMarkupContent( 6, "\r\n" );
				}

				if ( Sheet.Type == "ConsoleOutput" )
				{
					__builder.AddMarkupContent( 7, "\t\t\t" );
					__builder.OpenComponent<PropertySheets.ConsoleDetails>( 8 );
					__builder.AddAttribute( 9, "Session", Session );
					// The direct cast requires Target to be a ConsoleEntry.
					__builder.AddAttribute( 10, "Entry", (ConsoleEntry)Sheet.Target );
					__builder.CloseComponent();
					__builder.AddMarkupContent( 11, "\r\n" );
				}

				__builder.AddMarkupContent( 12, "\t\t" );
				__builder.OpenElement( 13, "div" );
				__builder.AddAttribute( 14, "class", "properties" );
				__builder.AddMarkupContent( 15, "\r\n" );

				if ( Sheet.Values != null )
				{
					// Sorting by name keeps the row order stable across refreshes.
					foreach ( var p in Sheet.Values.OrderBy( x => x.Name ) )
					{
						__builder.AddMarkupContent( 16, "\t\t\t\t" );
						__builder.OpenElement( 17, "div" );
						__builder.AddAttribute( 18, "class", "property" );
						__builder.SetKey( p.Name );
						__builder.AddMarkupContent( 19, "\r\n\t\t\t\t" );

						__builder.OpenElement( 20, "div" );
						__builder.AddAttribute( 21, "class", "name" );
						__builder.AddContent( 22, p.Name );
						__builder.CloseElement();
						__builder.AddMarkupContent( 23, "\r\n\t\t\t\t\t" );

						__builder.OpenElement( 24, "div" );
						__builder.AddAttribute( 25, "class", "value" );
						__builder.AddMarkupContent( 26, "\r\n\r\n" );

						switch ( p.Type )
						{
							case "System.Boolean":
								// "True" gives a checked box, and a null value gives false.
								var isChecked = Convert.ToBoolean( p.Value );
								__builder.AddMarkupContent( 27, "\t\t\t\t\t\t\t\t" );
								__builder.OpenElement( 28, "button" );
								// The button has no click handler, so it only shows the value.
								__builder.AddAttribute( 29, "class", "checkbox " + (isChecked ? "checked" : "unchecked") );
								__builder.CloseElement();
								__builder.AddMarkupContent( 30, "\r\n" );
								break;

							default:
								__builder.AddMarkupContent( 31, "\t\t\t\t\t\t\t\t" );
								__builder.OpenElement( 32, "input" );
								__builder.AddAttribute( 33, "type", "text" );
								// The value is written once, with no binding, so edits are not
								// sent back.
								__builder.AddAttribute( 34, "value", p.Value );
								__builder.CloseElement();
								__builder.AddMarkupContent( 35, "\r\n" );
								break;
						}

						__builder.AddMarkupContent( 36, "\t\t\t\t\t" );
						__builder.CloseElement();
						__builder.AddMarkupContent( 37, "\r\n\t\t\t\t" );
						__builder.CloseElement();
						__builder.AddMarkupContent( 38, "\r\n" );
					}
				}

				__builder.AddMarkupContent( 39, "\t\t" );
				__builder.CloseElement();
				__builder.AddMarkupContent( 40, "\r\n" );
			}

			__builder.AddMarkupContent( 41, "\r\n" );
			__builder.CloseElement();
		}
	}
}
