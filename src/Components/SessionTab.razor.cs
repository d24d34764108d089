/*
 * Re-renders the tab once a second until it is disposed, so the connected class stays current.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;

namespace ConsoleShared.Components
{
	public partial class SessionTab : IDisposable
	{
		protected override void OnParametersSet()
		{
			RegularUpdate();
		}

		public async Task RegularUpdate()
		{
			while ( componentAlive )
			{
				await Task.Delay( 1000 );
				StateHasChanged();
			}
		}

		public void Dispose()
		{
			componentAlive = false;
		}

	}
}
