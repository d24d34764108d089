/*
 * Renders the Session's entities as a list ordered by network id, where each row pairs a server
 * side and a client side and marks which sides exist and which is selected. A mouse press on a row
 * selects an entity, and so does dragging over rows with the primary button held. The Session's
 * PropertySheet is then asked for that side's properties. OnParametersSet hooks
 * Session.OnEntityListChanged so the list re-renders when entities change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sandbox.Rcon;
using System.Linq;

namespace ConsoleShared.Components
{
	public class EntityList : ComponentBase
	{
		[Inject] JsInterop JsInterop { get; set; }

		[Parameter] public Session Session { get; set; }
		[Parameter] public bool Active { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			if (Session.Entities.Count > 0)
			{
				builder.OpenElement(0, "div");
				builder.AddAttribute(1, "class", "list");

				foreach (var group in Session.Entities.OrderBy(x => x.GetNetworkId()))
				{
					string classes = "";

					// A hash of 0 means that side is absent, so it is never marked selected even
					// when SelectedEntity is 0.
					if (group.Server.Hash != 0 && Session.SelectedEntity == group.Server.Hash)
						classes += " active active-server";

					if (group.Client.Hash != 0 && Session.SelectedEntity == group.Client.Hash)
						classes += " active active-client";

					builder.OpenElement(2, "div");
					builder.AddAttribute(3, "class", "row extra-padding entity-row " + classes);
					// Mouse-over selects only while the primary button is held, letting a drag
					// sweep across rows.
					builder.AddAttribute(4, "onmouseover", EventCallback.Factory.Create<MouseEventArgs>(this, e => MouseOverEntity(e, group)));
					builder.AddAttribute(5, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, e => SelectEntity(group)));

					builder.OpenElement(6, "span");
					builder.AddAttribute(7, "class", "server " + (group.Server.Hash != 0 ? "active" : ""));
					builder.CloseElement();

					builder.OpenElement(8, "span");
					builder.AddAttribute(9, "class", "client " + (group.Client.Hash != 0 ? "active" : ""));
					builder.CloseElement();

					builder.AddContent(10, group.GetName());

					builder.CloseElement();
				}

				builder.CloseElement();
			}
			else
			{
				builder.AddMarkupContent(11, "<div class=\"nothing\">there are no entities</div>");
			}
		}

		protected override void OnParametersSet()
		{
			base.OnParametersSet();

			// Set again on each parameter update, overwriting the handler stored there before, so
			// the callback follows the current Session.
			Session.OnEntityListChanged = () => StateHasChanged();
		}

		void MouseOverEntity(Microsoft.AspNetCore.Components.Web.MouseEventArgs e, EntityEntry ent)
		{
			// not the mouse left down
			if (e.Buttons != 1)
				return;

			SelectEntity(ent);
		}

		void SelectEntity(EntityEntry group)
		{
			// && binds before ||, so the client side is chosen when there is no server side, or
			// when the server side is already selected and a client side exists; repeated clicks
			// on a row with both sides alternate server, client, server.
			if (group.Server.Hash == 0 || group.Server.Hash == Session.SelectedEntity && group.Client.Hash != 0)
			{
				Session.SelectedEntity = group.Client.Hash;
				Session.PropertySheet.Access($"cl_entity_props {Session.SelectedEntity}");
				return;
			}

			Session.SelectedEntity = group.Server.Hash;
			Session.PropertySheet.Access($"sv_entity_props {Session.SelectedEntity}");
		}

	}
}
