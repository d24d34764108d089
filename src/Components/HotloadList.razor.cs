/*
 * Lists the Session's hotload results, each showing when it ran, how many instances it processed
 * and how long it took, with the chosen row highlighted. Selecting a row remembers it and sends it
 * to the Session's PropertySheet wrapped as a HotloadResult sheet. OnParametersSet hooks
 * OnHotloadChanged so new results redraw the list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sandbox.Rcon;
using System;

namespace ConsoleShared.Components
{
	public class HotloadList : ComponentBase
	{
		[Inject] JsInterop JsInterop { get; set; }

		[Parameter] public Session Session { get; set; }
		[Parameter] public bool Active { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			if (Session.Hotloads.Count > 0)
			{
				builder.OpenElement(0, "div");
				builder.AddAttribute(1, "class", "list");

				foreach (var entry in Session.Hotloads)
				{
					builder.OpenElement(2, "div");
					// The highlight compares each entry with the last one passed to Select.
					builder.AddAttribute(3, "class", "row extra-padding hotload-row " + (Selected == entry ? "active" : ""));
					builder.AddAttribute(4, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, e => Select(entry)));
					builder.SetKey(entry);

					builder.OpenElement(5, "div");
					builder.AddAttribute(6, "class", "title");
					// For example "05 Mar 24 15:07:09".
					builder.AddContent(7, entry.Created.ToString("dd MMM yy H:mm:ss"));
					builder.CloseElement();

					builder.OpenElement(8, "div");
					builder.AddAttribute(9, "class", "subtitle");
					// N0 prints the count with group separators, such as 12,345 in an English
					// culture.
					builder.AddContent(10, entry.InstancesProcessed.ToString("N0"));
					builder.AddContent(11, " instances took ");
					// ProcessingTime is divided by 1000 and shown to two decimals, so 1250 prints
					// as 1.25.
					builder.AddContent(12, (entry.ProcessingTime / 1000d).ToString("0.00"));
					builder.AddContent(13, " seconds");
					builder.CloseElement();

					builder.CloseElement();
				}

				builder.CloseElement();
			}
			else
			{
				builder.AddMarkupContent(14, "<div class=\"nothing\">there are no hotloads</div>");
			}
		}

		protected override void OnParametersSet()
		{
			base.OnParametersSet();

			// Set again on each parameter update, overwriting the handler stored there before.
			Session.OnHotloadChanged = () => StateHasChanged();
		}

		Sandbox.HotloadResult Selected;

		void Select( Sandbox.HotloadResult r )
		{
			Selected = r;

			var sheet = new Sandbox.Rcon.PropertySheet()
			{
				Name = "Hotload Result",
				Type = "HotloadResult",
				Target = r
			};
			Session.PropertySheet.Access( sheet );
		}
	}
}
