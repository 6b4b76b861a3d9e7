using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace torneTec.Veos.Components.VpuManager.Internal
{
	/// <summary>
	///  Synchronous usage of sockets.
	/// </summary>
	internal class SocketListenerSync
	{
		private const bool DEBUG = true;
		private const bool DEBUGDATA = false;

		private bool isDisposed = true;

		private TcpListener tcpListener;
		private TcpClient connectedTcpClient;

		private ushort port;
		private Int32 packetSize;

		/// <summary>
		/// True only while a listener exists and the accepted client is still marked connected.
		/// </summary>
		public bool IsActive
		{
			get
			{
				return this.tcpListener != null && this.connectedTcpClient != null && this.connectedTcpClient.Connected;
			}
		}

		public void InitSocketService(ushort port, Int32 packetSize)
		{
			this.port = port;
			this.packetSize = packetSize;

			try
			{
				this.tcpListener = new TcpListener(new IPEndPoint(IPAddress.Any, port));
				this.tcpListener.Server.LingerState = new LingerOption(true, 0);
				this.tcpListener.Server.SendBufferSize = packetSize;
				this.tcpListener.Server.ReceiveBufferSize = packetSize;
				this.tcpListener.Start();

				this.DebugOutput("LISTENER STARTED");
			}
			catch (SocketException e)
			{
				this.DebugOutput("LISTENER NOT STARTED: {0}", e.Message);

				// A failed start calls restart, but isDisposed is still true from construction or
				// closing, so the start is retried by the next accept on the unstarted listener.
				this.RestartSocketService();
			}

			this.isDisposed = false;
		}

		public void CloseSocketService()
		{
			this.isDisposed = true;

			if (this.connectedTcpClient != null)
			{
				this.connectedTcpClient.Close();
				this.connectedTcpClient = null;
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

		/// <summary>
		/// Blocks until a client connects; when several clients connect one after another, the last
		/// one replaces the earlier one, which is closed.
		/// </summary>
		public void AcceptClient()
		{
			if (this.isDisposed)
			{
				return;
			}

			try
			{
				if (this.tcpListener != null)
				{
					this.connectedTcpClient?.Close();
					this.connectedTcpClient = this.tcpListener.AcceptTcpClient();

					this.DebugOutput("CLIENT ACCEPTED");
				}
			}
			catch (Exception e) when (e is SocketException || e is InvalidOperationException)
			{
				this.DebugOutput("CLIENT NOT ACCEPTED: {0}", e.Message);

				this.RestartSocketService();
			}
		}

		public void SendData(byte[] buffer)
		{
			if (this.isDisposed)
			{
				return;
			}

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

		/// <summary>
		/// Returns null when disposed, without a client, on a closed connection or on an
		/// IOException; a result is at most packetSize bytes.
		/// </summary>
		public byte[] ReceiveData()
		{
			if (this.isDisposed)
			{
				return null;
			}

			try
			{
				if (this.connectedTcpClient != null)
				{
					var buffer = new byte[this.packetSize];

					// blocks until data is available
					var receiveLength = this.connectedTcpClient.GetStream().Read(buffer, 0, buffer.Length);
					if (receiveLength > 0)
					{
						Array.Resize(ref buffer, receiveLength);

						this.DebugDataOutput("DATA RECEIVED: {0}", BitConverter.ToString(buffer));

						return buffer;
					}

					// Zero bytes means the peer closed the connection, so the service is rebuilt
					// and null is returned.
					this.RestartSocketService();
				}
			}
			// An IOException is thrown if an error occurred while writing to the network stream or if there is no data available and the connection has been closed.
			catch (System.IO.IOException e) 
			{
				this.DebugOutput("DATA NOT RECEIVED: {0}", e.Message);
				
				this.RestartSocketService();
			}

			return null;
		}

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

				Debug.WriteLine(composedMessage);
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
