/*
 * Wraps an open WebSocket to the local rcon endpoint with two background loops started in the
 * constructor. One loop reads messages into an unbounded Channel of Output, and the other sends a
 * ping every 500 ms. Text messages are deserialized as Output, and binary messages are parsed from
 * a small header. A socket that is no longer open, or a Close message, cancels the shared token
 * source. Sends from the ping loop and from Send lock the socket so that only one runs at a time.
 */
using System;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Sandbox;
using Sandbox.Rcon;

namespace ConsoleShared
{
	public class Connection
	{
		private ClientWebSocket socket;
		private CancellationTokenSource tokenSource;
		public Channel<Output> Channel;

		public Connection( ClientWebSocket socket )
		{
			this.socket = socket;

			tokenSource = new CancellationTokenSource();

			Channel = System.Threading.Channels.Channel.CreateUnbounded<Output>();

			Task.Factory.StartNew( RecvLoop, tokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default );
			Task.Factory.StartNew( PingLoop, tokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default );
		}

		public bool IsConnected => socket.State == WebSocketState.Open;

		private async Task RecvLoop()
		{
			// A 4 MiB receive buffer is reused for every message, and each message is decoded from
			// its first Count bytes only.
			byte[] rcvBytes = new byte[1024 * 1024 * 4];
			var rcvBuffer = new ArraySegment<byte>( rcvBytes );

			while ( true )
			{
				// Checked before every receive, so a socket that left the Open state ends the loop
				// and cancels the token the ping loop also uses.
				if ( !IsConnected )
				{
					Close();
					return;
				}

				var rcvResult = await socket.ReceiveAsync( rcvBuffer, tokenSource.Token );
				if ( rcvResult.MessageType == WebSocketMessageType.Text )
				{
					var rcvMsg = Encoding.UTF8.GetString( rcvBuffer.Slice( 0, rcvResult.Count ) );
					var msg = JsonSerializer.Deserialize<Output>( rcvMsg );
					Channel.Writer.TryWrite( msg );
				}
				else if ( rcvResult.MessageType == WebSocketMessageType.Binary )
				{
					ReadBinaryMessage( rcvBuffer.Slice( 0, rcvResult.Count ).ToArray() );
				}
				else if ( rcvResult.MessageType == WebSocketMessageType.Close )
				{
					Close();
					return;
				}
				else
				{
					Debug.WriteLine( $"Unhandled Message: \"{rcvResult.MessageType}\"\n" );
				}
			}
		}

		unsafe void ReadBinaryMessage( byte[] buffer )
		{
			// The header is 1 type byte followed by a 4-byte length, 5 bytes in all, and the int
			// is read in the machine's byte order. Example: a 13-byte buffer with length 8 passes
			// the check (8 is not more than 13 - 5) and yields an 8-byte Binary payload.
			const int headerSize = sizeof( byte ) + sizeof( int );

			if ( buffer == null || buffer.Length < headerSize )
				return;

			fixed ( byte* pinned = buffer )
			{
				var ptr = (void*)pinned;
				byte type = Unsafe.Read<byte>( ptr );
				ptr = Unsafe.Add<byte>( ptr, 1 );

				int size = Unsafe.Read<int>( ptr );
				ptr = Unsafe.Add<int>( ptr, 1 ); // 32 bit size

				// Negative sizes and sizes past the buffer end are rejected, so the copy stays
				// inside the bytes this message brought.
				if ( size < 0 || size > buffer.Length - headerSize )
				{
					Debug.WriteLine( $"Invalid Binary Message Size: {size}\n" );
					return;
				}

				byte[] data = new byte[size];
				fixed ( byte* p2 = data )
				{
					Unsafe.CopyBlock( p2, ptr, (uint)size );
				}

				var msg = new Output
				{
					BinaryType = type,
					Binary = data
				};

				Channel.Writer.TryWrite( msg );
			}

		}

		private async Task PingLoop()
		{
			while ( true )
			{
				if ( !IsConnected )
				{
					Close();
					return;
				}

				var ping = "{\"Type\":\"ping\"}";

				byte[] sendBytes = Encoding.UTF8.GetBytes( ping );
				var sendBuffer = new ArraySegment<byte>( sendBytes );
				// The socket takes one send at a time, so pings and commands take turns.
				lock ( socket )
					socket.SendAsync( sendBuffer, WebSocketMessageType.Text, true, tokenSource.Token ).Wait();

				await Task.Delay( 500 );
			}
		}

		/// <summary>
		/// Cancels the token shared by both loops and every send; the socket itself is not closed
		/// or disposed here.
		/// </summary>
		public void Close()
		{
			tokenSource.Cancel();
		}

		/// <summary>
		/// Tries the fixed local address with a 250 ms connect timeout and returns null, disposing
		/// the socket, if connecting throws or ends in any state other than Open.
		/// </summary>
		internal static async Task<Connection> TryLocal()
		{
			var socket = new ClientWebSocket();
			try
			{
				var uri = new Uri( "ws://127.0.0.1:29016/" );
				var timeOut = new CancellationTokenSource( 250 ).Token;


				await socket.ConnectAsync( uri, timeOut );

				//
				// Wait to connect
				//
				while ( socket.State == WebSocketState.Connecting )
				{
					await Task.Delay( 10 );
				}

				if ( socket.State != WebSocketState.Open )
				{
					socket.Dispose();
					return null;
				}

				Debug.WriteLine( "Socket Connected" );
				return new Connection( socket );
			}
			catch ( Exception e )
			{
				Debug.WriteLine( e.Message );
				Debug.WriteLine( e.StackTrace );
				socket.Dispose();
				return null;
			}
		}

		/// <summary>
		/// The payload travels as a JSON string in Data, with Type set to the payload's type name,
		/// for example Command; the call blocks until the send completes.
		/// </summary>
		internal void Send<T>( T c )
		{
			var cmd = JsonSerializer.Serialize( c );

			var json = JsonSerializer.Serialize( new { Data = cmd, Type = typeof( T ).Name } );

			byte[] sendBytes = Encoding.UTF8.GetBytes( json );
			var sendBuffer = new ArraySegment<byte>( sendBytes );
			lock ( socket )
				socket.SendAsync( sendBuffer, WebSocketMessageType.Text, true, tokenSource.Token ).Wait();
		}
	}
}
