/*
 * Pairs the client-side and server-side Entity records of one entity; a Hash of 0 marks a side as
 * absent, and server values win when both are present.
 */
using Sandbox.Rcon;

namespace ConsoleShared
{
	public class EntityEntry
	{
		public Entity Client;
		public Entity Server;

		public bool IsEmpty => Client.Hash == 0 && Server.Hash == 0;

		public string GetName()
		{
			if ( Server.Hash != 0 ) return Server.Name;
			if ( Client.Hash != 0 ) return Client.Name;
			return "ERRRO";
		}

		public int GetNetworkId()
		{
			if ( Server.Hash != 0 ) return Server.Id;
			return Client.Id;
		}

		/// <summary>
		/// An Id of 0 never matches, so an absent side cannot answer a query for 0.
		/// </summary>
		public bool HasId( int i ) {
			if ( Server.Id != 0 && i == Server.Id ) return true;
			if ( Client.Id != 0 && i == Client.Id ) return true;
			return false;
		}

		public bool HasHash( int i )
		{
			if ( Server.Hash != 0 && i == Server.Hash ) return true;
			if ( Client.Hash != 0 && i == Client.Hash ) return true;
			return false;
		}
	}
}
