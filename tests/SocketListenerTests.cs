using System.Net;
using System.Net.Sockets;

using torneTec.Veos.Components.VpuManager.Internal;

using Xunit;

namespace torneTec.Veos.Components.VpuManager.Tests;

public sealed class SocketListenerTests
{
  [Fact]
  public void AListenerThatCouldNotStartIsStartedAgainByTheNextAccept()
  {
    var taken = new TcpListener(IPAddress.Any, 0);
    taken.Start();
    var port = (ushort)((IPEndPoint)taken.LocalEndpoint).Port;
    var listener = new SocketListenerSync();
    listener.InitSocketService(port, 64);

    // The port is still taken: the accept tries to start the listener again and fails quietly.
    listener.AcceptClient();
    taken.Stop();
    // Now it starts, and the accept after it takes the client.
    listener.AcceptClient();
    using var client = new TcpClient();
    client.Connect(IPAddress.Loopback, port);
    listener.AcceptClient();

    Assert.True(listener.IsActive);
    listener.CloseSocketService();
  }
}
