/*
 * A UDP socket bound to localPort (0 = any) that sends to one address and port and hands each
 * datagram received to onDataBytes. The flags are socket options: broadcast, reuseAddress,
 * dontFragment, and traceTx to log what is sent. wake sends wake-on-LAN magic packets.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
  public class SOLNOTECUdp : IDisposable
  {
    public int localPort;
    public bool traceRx;
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action<IPEndPoint, byte[]> onDataBytes;

    private readonly IPEndPoint remote;
    private readonly bool broadcast, reuseAddress, dontFragment, traceTx;
    private UdpClient socket;

    public bool IsRunning { get; private set; }

    public SOLNOTECUdp(string address, int port, bool broadcast, bool reuseAddress, bool dontFragment, bool traceTx)
    {
      remote = new IPEndPoint(IPAddress.Parse(address), port);
      this.broadcast = broadcast;
      this.reuseAddress = reuseAddress;
      this.dontFragment = dontFragment;
      this.traceTx = traceTx;
    }

    public void Start()
    {
      try
      {
        var next = new UdpClient(remote.AddressFamily);
        next.EnableBroadcast = broadcast;
        next.DontFragment = dontFragment;
        next.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, reuseAddress);
        next.Client.Bind(new IPEndPoint(remote.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, localPort));
        socket = next;
        IsRunning = true;
        new Thread(() => read(next)) { IsBackground = true, Name = "SOLNOTECUdp rx" }.Start();
      }
      catch (Exception ex)
      {
        onException?.Invoke("SOLNOTECUdp.Start", ex);
      }
    }

    private void read(UdpClient from)
    {
      try
      {
        while (true)
        {
          var sender = new IPEndPoint(IPAddress.Any, 0);
          var data = from.Receive(ref sender);
          if (traceRx) onConsole?.Invoke("SOLNOTECUdp.rx " + sender + " " + SOLNOTECCopy.ToHex(data, true, " "));
          onDataBytes?.Invoke(sender, data);
        }
      }
      catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
      {
        // An ICMP port-unreachable for an earlier send; keep reading.
        if (IsRunning) read(from);
      }
      catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { }
    }

    public void Send(byte[] data)
    {
      if (traceTx) onConsole?.Invoke("SOLNOTECUdp.tx " + remote + " " + SOLNOTECCopy.ToHex(data, true, " "));
      socket?.Send(data, data.Length, remote);
    }

    public void Dispose()
    {
      IsRunning = false;
      socket?.Dispose();
    }

    /// <summary>The six bytes of a MAC address written with ':' or '-' between bytes or none; null when it is not one.</summary>
    public static byte[] parseMac(string mac)
    {
      var hex = (mac ?? string.Empty).Trim().Replace(":", string.Empty).Replace("-", string.Empty);
      if (hex.Length != 12) return null;
      var bytes = new byte[6];
      for (var i = 0; i < 6; ++i)
        if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i])) return null;
      return bytes;
    }

    /// <summary>Sends count wake-on-LAN magic packets (six 0xFF bytes, then the MAC sixteen times) to host and port.</summary>
    public static void wake(string mac, string host, int port, int count, Action<string> console, Action<string, Exception> exception)
    {
      console?.Invoke("SOLNOTECUdp.wake " + mac + " " + host + ":" + port);
      var bytes = parseMac(mac);
      if (bytes == null) return;
      var packet = new byte[6 + 16 * 6];
      for (var i = 0; i < 6; ++i) packet[i] = 0xFF;
      for (var i = 0; i < 16; ++i) Array.Copy(bytes, 0, packet, 6 + i * 6, 6);
      try
      {
        using (var udp = new UdpClient { EnableBroadcast = true })
          for (var i = 0; i < count; ++i) udp.Send(packet, packet.Length, host, port);
      }
      catch (Exception ex)
      {
        exception?.Invoke("SOLNOTECUdp.wake", ex);
      }
    }
  }
}
