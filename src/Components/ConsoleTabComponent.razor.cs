using Microsoft.AspNetCore.Components;

namespace ConsoleShared.Components
{
	/// <summary>
	/// Base of ConsoleTab: holds the session and re-renders the tab when the session reports a
	/// new console line or new suggestions.
	/// </summary>
	public class ConsoleTabComponent : ComponentBase
	{
		[Parameter] public Session Session { get; set; }

		protected override void OnParametersSet()
		{
			base.OnParametersSet();

			// Both fire from the connection loop, so the render goes through InvokeAsync.
			Session.OnNewConsoleEntry = () => InvokeAsync( StateHasChanged );
			Session.OnAutocompleteUpdated = () => InvokeAsync( StateHasChanged );
		}
	}
}
