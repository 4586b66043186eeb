/*
 * Stand-in for a Modbus device, which can't be had here: a Modbus TCP server and a Modbus RTU over
 * UDP server on one address, holding coils, discrete inputs, holding and input registers in
 * memory (Size of each). It answers functions 1, 2, 3, 4, 5, 6 and 16 from that memory: writes
 * change it, reads return it. An unknown function gets exception 1, an address outside the memory
 * exception 2; an RTU frame whose CRC does not check is dropped. Port 0 takes a free port.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ModbusStandIn
{
  public class ModbusDevice : IDisposable
  {
    public const int Size = 100;

    public readonly bool[] Coils = new bool[Size];
    public readonly bool[] Discrete = new bool[Size];
    public readonly ushort[] Holding = new ushort[Size];
    public readonly ushort[] Input = new ushort[Size];

    private readonly object padlock = new object();
    private readonly TcpListener tcp;
    private readonly UdpClient udp;
    private volatile bool stopped;

    public int TcpPort { get { return ((IPEndPoint)tcp.LocalEndpoint).Port; } }
    public int UdpPort { get { return ((IPEndPoint)udp.Client.LocalEndPoint).Port; } }

    public ModbusDevice(string address, int tcpPort, int udpPort)
    {
      var ip = IPAddress.Parse(address);
      tcp = new TcpListener(ip, tcpPort);
      udp = new UdpClient(new IPEndPoint(ip, udpPort));
    }

    public void Start()
    {
      tcp.Start();
      new Thread(accept) { IsBackground = true, Name = "Modbus TCP" }.Start();
      new Thread(receive) { IsBackground = true, Name = "Modbus UDP" }.Start();
    }

    /// <summary>The reply PDU to a request PDU.</summary>
    public byte[] answer(byte[] q)
    {
      if (q.Length < 1) return new byte[] { 0x80, 3 };
      int function = q[0];
      if (function != 1 && function != 2 && function != 3 && function != 4 && function != 5 && function != 6 && function != 16)
        return new byte[] { (byte)(function | 0x80), 1 };
      if (q.Length < 5) return new byte[] { (byte)(function | 0x80), 3 };
      int address = q[1] << 8 | q[2], value = q[3] << 8 | q[4];
      int count = function == 5 || function == 6 ? 1 : value;
      // A count of zero gets exception 2 here, while the Modbus specification answers a quantity
      // out of range with exception 3; and no per-function limit (such as 125 registers for a
      // read) is applied, only Size.
      if (count < 1 || address + count > Size) return new byte[] { (byte)(function | 0x80), 2 };
      lock (padlock)
      {
        switch (function)
        {
          case 1:
          case 2:
            var bits = function == 1 ? Coils : Discrete;
            var packed = new byte[2 + (count + 7) / 8];
            packed[0] = (byte)function;
            packed[1] = (byte)((count + 7) / 8);
            for (var i = 0; i < count; ++i)
              if (bits[address + i]) packed[2 + i / 8] |= (byte)(1 << i % 8);
            return packed;
          case 3:
          case 4:
            var registers = function == 3 ? Holding : Input;
            var words = new byte[2 + count * 2];
            words[0] = (byte)function;
            words[1] = (byte)(count * 2);
            for (var i = 0; i < count; ++i)
            {
              words[2 + i * 2] = (byte)(registers[address + i] >> 8);
              words[3 + i * 2] = (byte)registers[address + i];
            }
            return words;
          case 5:
            if (value != 0xFF00 && value != 0) return new byte[] { 0x85, 3 };
            Coils[address] = value == 0xFF00;
            return q[..5];
          case 6:
            Holding[address] = (ushort)value;
            return q[..5];
          default:
            // The byte count at q[5] is not compared with count * 2, though the Modbus
            // specification requires them to match for function 16 and answers exception 3 when
            // they differ.
            if (q.Length < 6 + count * 2) return new byte[] { 0x90, 3 };
            for (var i = 0; i < count; ++i)
              Holding[address + i] = (ushort)(q[6 + i * 2] << 8 | q[7 + i * 2]);
            return q[..5];
        }
      }
    }

    static ushort crc16(byte[] data, int count)
    {
      ushort crc = 0xFFFF;
      for (var i = 0; i < count; ++i)
      {
        crc ^= data[i];
        for (var j = 0; j < 8; ++j)
          crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
      }
      return crc;
    }

    void accept()
    {
      try
      {
        while (!stopped)
        {
          var client = tcp.AcceptTcpClient();
          new Thread(() => serve(client)) { IsBackground = true, Name = "Modbus TCP client" }.Start();
        }
      }
      catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException) { }
    }

    void serve(TcpClient client)
    {
      using (client)
        try
        {
          var stream = client.GetStream();
          var header = new byte[7];
          while (!stopped && read(stream, header, 7))
          {
            var length = header[4] << 8 | header[5];
            var pdu = new byte[Math.Max(0, length - 1)];
            if (length < 2 || !read(stream, pdu, pdu.Length)) return;
            var reply = answer(pdu);
            var frame = new byte[7 + reply.Length];
            Array.Copy(header, frame, 7);
            frame[4] = (byte)(reply.Length + 1 >> 8);
            frame[5] = (byte)(reply.Length + 1);
            Array.Copy(reply, 0, frame, 7, reply.Length);
            stream.Write(frame, 0, frame.Length);
          }
        }
        catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException) { }
    }

    static bool read(NetworkStream stream, byte[] buffer, int count)
    {
      for (var done = 0; done < count;)
      {
        var n = stream.Read(buffer, done, count - done);
        if (n <= 0) return false;
        done += n;
      }
      return true;
    }

    void receive()
    {
      while (!stopped)
      {
        try
        {
          var from = new IPEndPoint(IPAddress.Any, 0);
          var data = udp.Receive(ref from);
          if (data.Length < 4) continue;
          var crc = crc16(data, data.Length - 2);
          if (data[^2] != (byte)crc || data[^1] != (byte)(crc >> 8)) continue;
          var reply = answer(data[1..^2]);
          var frame = new byte[reply.Length + 3];
          // Every unit address in data[0] gets an answer, broadcast address 0 included, while a
          // Modbus RTU device answers only its own address and sends no reply to a broadcast.
          frame[0] = data[0];
          Array.Copy(reply, 0, frame, 1, reply.Length);
          crc = crc16(frame, reply.Length + 1);
          frame[^2] = (byte)crc;
          frame[^1] = (byte)(crc >> 8);
          udp.Send(frame, frame.Length, from);
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { }
        catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { return; }
      }
    }

    public void Dispose()
    {
      stopped = true;
      tcp.Stop();
      udp.Dispose();
    }
  }
}
