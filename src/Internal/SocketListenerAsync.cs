/*
 * Listens on a TCP port and raises DataReceived with each chunk received from the connected
 * client. InitSocketService starts the listener and begins an asynchronous accept. The accept
 * callback stores the client and starts a read loop: each completed read trims the buffer to the
 * bytes received, raises the event and begins the next read. A zero-length read or any failure
 * restarts the service, closing and re-initialising it, unless it has been closed. Init, close and
 * both callbacks share lockObject, and isDisposed marks the closed state.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace torneTec.Veos.Components.VpuManager.Internal
{
	/// <summary>
	///  Asynchronous usage of sockets.
	/// </summary>
	internal class SocketListenerAsync : ITcpSocketListener
	{
		private const bool DEBUG = true;
		private const bool DEBUGDATA = false;

		/// <summary>
		/// Starts true, so a restart does nothing before the first InitSocketService.
		/// </summary>
		private bool isDisposed = true;

		private TcpListener tcpListener;
		private TcpClient connectedTcpClient;

		private ushort port;
		private Int32 packetSize;

		private byte[] receiveBuffer;

		private object lockObject = new object();

		public event Action<byte[]> DataReceived;

		public void InitSocketService(ushort port, Int32 packetSize)
		{
			this.port = port;
			this.packetSize = packetSize;

			lock (this.lockObject)
			{
				try
				{
					this.tcpListener = new TcpListener(new IPEndPoint(IPAddress.Any, port));
					// Linger on with a zero timeout resets the connection at once on close instead
					// of lingering.
					this.tcpListener.Server.LingerState = new LingerOption(true, 0);
					this.tcpListener.Server.SendBufferSize = packetSize;
					this.tcpListener.Server.ReceiveBufferSize = packetSize;
					this.tcpListener.Start();

					// Passing the listener as state lets the callback check that it belongs to the
					// current listener.
					this.tcpListener.BeginAcceptTcpClient(this.CompleteAcceptTcpClient, this.tcpListener);

					this.DebugOutput("LISTENER STARTED");
				}
				catch (Exception e)
				{
					this.DebugOutput("LISTENER NOT STARTED: {0}", e.Message);
				}

				// Cleared even when starting failed, so later failures still trigger restarts.
				this.isDisposed = false;
			}
		}

		public void CloseSocketService()
		{
			lock (this.lockObject)
			{
				// Set first, so callbacks fired by closing the client or listener see the service
				// as closed and do not restart it.
				this.isDisposed = true;

				if (this.connectedTcpClient != null)
				{
					this.connectedTcpClient.Close();
				}

				this.DebugOutput("SOCKET CLOSED");

				try
				{
					if (this.tcpListener != null)
					{
						this.tcpListener.Stop();
					}

					this.DebugOutput("LISTENER STOPPED");
				}
				catch (SocketException e)
				{
					this.DebugOutput("LISTENER NOT STOPPED: {0}", e.Message);
				}
				finally
				{
					this.tcpListener = null;
				}
			}
		}

		/// <summary>
		/// Runs outside the lock and writes the whole buffer synchronously; with no client, the
		/// data is dropped silently.
		/// </summary>
		public void SendData(byte[] buffer)
		{
			try
			{
				if (this.connectedTcpClient != null)
				{
					this.connectedTcpClient.GetStream().Write(buffer, 0, buffer.Length);

					this.DebugDataOutput("DATA SENT: {0}", BitConverter.ToString(buffer));
				}
			}
			catch (Exception e)
			{
				this.DebugOutput("DATA NOT SENT: {0}", e.Message);
			}
		}

		private void CompleteAcceptTcpClient(IAsyncResult ar)
		{
			lock (this.lockObject)
			{
				try
				{
					// After CloseSocketService the accept callback still runs, and this check
					// keeps it from touching the stopped listener or one started since.
					if (this.isDisposed == false && this.tcpListener != null && ar.AsyncState == this.tcpListener)
					{
						this.connectedTcpClient = this.tcpListener.EndAcceptTcpClient(ar);

						this.DebugOutput("CLIENT CONNECTED");

						this.StartReadDataAsync();
					}
				}
				catch (Exception e)
				{
					this.DebugOutput("CLIENT NOT CONNECTED: {0}", e.Message);

					this.RestartSocketService();
				}
			}
		}

		private void StartReadDataAsync()
		{
			try
			{
				// A fresh buffer for every read, because the previous one was handed to
				// DataReceived.
				this.receiveBuffer = new byte[this.packetSize];

				this.connectedTcpClient.GetStream().BeginRead(this.receiveBuffer, 0, this.packetSize, this.CompleteReadDataAsync, null);
			}
			catch (Exception e)
			{
				this.DebugOutput("BEGIN READ FAILED: {0}", e.Message);

				this.RestartSocketService();
			}
		}

		private void CompleteReadDataAsync(IAsyncResult ar)
		{
			lock (this.lockObject)
			{
				try
				{
					// not the "disposing but not setting to null case"
					if (this.connectedTcpClient != null)
					{
						var receiveLength = this.connectedTcpClient.GetStream().EndRead(ar);
						if (receiveLength > 0)
						{
							// With packetSize 1024 and 12 bytes read, handlers receive a new
							// 12-byte array.
							Array.Resize(ref this.receiveBuffer, receiveLength);

							this.DebugDataOutput("DATA RECEIVED: {0}", BitConverter.ToString(this.receiveBuffer));

							this.DataReceived(this.receiveBuffer);

							this.StartReadDataAsync();
						}
						else
						{
							// Zero bytes means the peer closed the connection; restarting makes
							// the listener accept a new client.
							this.RestartSocketService();
						}
					}
				}
				catch (Exception e)
				{
					this.DebugOutput("DATA NOT RECEIVED: {0}", e.Message);
				
					this.RestartSocketService();
				}
			}
		}

		/// <summary>
		/// Called while lockObject is held; the lock is re-entrant for the same thread, so Close
		/// and Init can take it again.
		/// </summary>
		private void RestartSocketService()
		{
			if (this.isDisposed == false)
			{
				this.DebugOutput("RESTART SOCKET");

				this.CloseSocketService();
				this.InitSocketService(this.port, this.packetSize);
			}
		}

		private void DebugOutput(string message, params object[] parameters)
		{
			if (DEBUG)
			{
				var composedMessage = string.Format(CultureInfo.InvariantCulture, message, parameters);
			}
		}

		private void DebugDataOutput(string message, params object[] parameters)
		{
			if (DEBUGDATA)
			{
				this.DebugOutput(message, parameters);
			}
		}
	}
}
