/*
 * A Modbus master that turns read and write calls into request frames, sends them over one TCP
 * link (MBAP header with a transaction id) or one UDP socket (RTU frame with CRC), and waits for
 * the matching reply. The public read and write methods build a PDU (function code, then
 * big-endian address and quantity or value) and hand it to Transact. Transact serialises requests,
 * stores what it expects under _rxLock and blocks on _responseReady. The transport callbacks
 * OnTcpData and OnUdpData run on other threads, store a matching reply PDU in _response and signal
 * that event. Connect or ConnectUdp must succeed first; failures give null or false, with the
 * reason in lastError.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Minimal Modbus master (function 1 Read Coils, 2 Read Discrete, 3 Read Holding, 4 Read Input,
    /// 5 Write Coil, 6 Write Single, 16 Write Multiple)
    /// over Modbus TCP (MBAP 7-byte header) or Modbus RTU-over-UDP,
    /// built on SOLNOTECTcp/SOLNOTECUdp. Create via "new", call Connect()/ConnectUdp(), then ReadHolding etc.
    /// </summary>
    public class SOLNOTECModbus : IDisposable
    {
        public const int port = 502;
        public const int udpPort = 8899;
        /// <summary>
        /// Optional hooks; every call site uses ?.Invoke, so leaving them null just silences
        /// logging.
        /// </summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// Transact waits at least 100 ms per attempt even if this is set lower.
        /// </summary>
        int _timeoutMs = 3000;
        /// <summary>
        /// Copied into the TCP object only when Connect creates it, so a later change affects the
        /// next Connect, not the current link.
        /// </summary>
        int _connectTimeout = 5;
        /// <summary>
        /// Zero, the default, means requests are sent back to back with no pause.
        /// </summary>
        int _gapMs;
        string _lastError = string.Empty;
        int _lastException;
        SOLNOTECTcp _tcp;
        SOLNOTECUdp _udp;
        IPAddress _udpAddress;
        /// <summary>
        /// Reply PDU handed over by a receive callback; null means no accepted reply yet for the
        /// current request.
        /// </summary>
        byte[] _response;
        /// <summary>
        /// PDU of the UDP request in flight, which MatchesRequest compares each incoming datagram
        /// against.
        /// </summary>
        byte[] _udpRequest;
        int _transactionId;         // MBAP transaction counter
        /// <summary>
        /// Volatile because Transact reads it under _requestLock, not the _connectionLock that
        /// guards its writes.
        /// </summary>
        volatile bool _disposed;
        /// <summary>
        /// Lock order used here: _requestLock or _connectionLock is taken before _rxLock, never the
        /// reverse.
        /// </summary>
        readonly object _requestLock = new object();
        readonly object _rxLock = new object();
        readonly object _connectionLock = new object();
        /// <summary>
        /// Reset before each send, set by a receive callback on a match, and also set by Disconnect
        /// to wake a waiting request early.
        /// </summary>
        readonly AutoResetEvent _responseReady = new AutoResetEvent(false);
        /// <summary>
        /// TCP bytes received but not yet forming a whole MBAP frame.
        /// </summary>
        byte[] _rxBuffer = new byte[] { };
        /// <summary>
        /// UDP requests use 0x10000, which no 16-bit MBAP transaction id can equal.
        /// </summary>
        int _expectedTransaction = -1;    // expected transaction id, -1 = none
        DateTime _lastTransaction = DateTime.MinValue;

        /// <summary>Transaction timeout in milliseconds.</summary>
        public int timeoutMs { get => _timeoutMs; set => _timeoutMs = value; }
        /// <summary>Connect timeout.</summary>
        public int connectTimeout { get => _connectTimeout; set => _connectTimeout = value; }
        /// <summary>Minimum milliseconds between the end of one transaction and the start of the next.</summary>
        public int gapMs { get => _gapMs; set => _gapMs = value; }
        /// <summary>Description of the last error.</summary>
        public string lastError { get => _lastError; private set => _lastError = value; }
        /// <summary>Modbus exception code from the last exception response, 0 if none. 1=Illegal function 2=Illegal address 3=Illegal value 4=Device failure 11=Gateway target failed.</summary>
        public int lastException { get => _lastException; private set => _lastException = value; }
        /// <summary>Retries on no-response, UDP only.</summary>
        public int retries { get; set; } = 2;
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true when either transport is present and
        /// live.
        /// </summary>
        public bool isConnected { get => _tcp != null && _tcp.isConnected || _udp != null && _udp.IsRunning; }
        public bool isUdp { get => _udp != null; }

        public void Dispose()
        {
            onConsole?.Invoke(am.rd(1435393009));
            // Setting the flag under _connectionLock makes a Connect or ConnectUdp running at the
            // same time see it and return false.
            lock (_connectionLock) _disposed = true;
            Disconnect();
            // Taking _requestLock waits for any Transact in progress to finish before the event it
            // waits on is closed.
            lock (_requestLock) { try { _responseReady.Close(); } catch { } }
        }

        // ---------------- connection ----------------

        /// <summary>Connect to a Modbus TCP server. Replaces any existing connection. Returns true when connected.</summary>
        public bool Connect(string host, int devicePort = port)
        {
            onConsole?.Invoke(string.Format(am.rd(1435392523), host, devicePort));
            // Any earlier TCP or UDP link is torn down before the new one is built.
            Disconnect();
            lock (_connectionLock)
            {
                if (_disposed)
                    return false;
                // Drops stale partial-frame bytes so they are not joined to the new stream.
                lock (_rxLock)
                    _rxBuffer = new byte[] { };
                var tcp = new SOLNOTECTcp();
                tcp.autoReconnect = false;
                tcp.traceRx = false;
                tcp.connectTimeout = connectTimeout;
                tcp.onConsole = s => onConsole?.Invoke(s);
                tcp.onException = (s, e) => onException?.Invoke(s, e);
                // Incoming bytes go to OnTcpData, which reassembles MBAP frames.
                tcp.onRx = OnTcpData;
                tcp.onInvalidAddress = e => onException?.Invoke(am.rd(1435393020), e);
                // Stored before Link so the failure path's Disconnect finds and disposes this
                // object.
                _tcp = tcp;
                lastError = string.Empty;
                if (tcp.Link(host, devicePort, true) && tcp.isConnected)
                    return true;
            }
            // Falls back to a generic message that includes host and port.
            if (lastError == string.Empty)
                lastError = string.Format(am.rd(1435392557), host, devicePort);
            onConsole?.Invoke(am.rd(1435392586) + lastError);
            Disconnect();
            return false;
        }

        /// <summary>Connect to a Modbus RTU-over-UDP server. Replies must come from host.</summary>
        public bool ConnectUdp(string host, int devicePort = udpPort)
        {
            onConsole?.Invoke(string.Format(am.rd(1435392614), host, devicePort));
            Disconnect();
            lock (_connectionLock)
            {
                if (_disposed)
                    return false;
                lock (_rxLock)
                    _rxBuffer = new byte[] { };
                IPAddress address;
                // Only literal IPv4 addresses pass; a null or blank host becomes an empty string
                // and fails to parse.
                if (!IPAddress.TryParse(host?.Trim() ?? string.Empty, out address) || address.AddressFamily != AddressFamily.InterNetwork)
                {
                    lastError = am.rd(1435392969) + host + am.rd(1435392977);
                    onConsole?.Invoke(am.rd(1435392653) + lastError);
                    return false;
                }
                var udp = new SOLNOTECUdp(address.ToString(), devicePort, false, false, false, false);
                udp.localPort = 0;
                udp.traceRx = false;
                udp.onConsole = s => onConsole?.Invoke(s);
                udp.onException = (s, e) => onException?.Invoke(s, e);
                udp.onDataBytes = OnUdpData;
                // Start is checked through IsRunning; on failure the socket is disposed here
                // because it was never stored in _udp, where Disconnect would find it.
                udp.Start();
                if (!udp.IsRunning)
                {
                    lastError = string.Format(am.rd(1435392682), host, devicePort);
                    onConsole?.Invoke(am.rd(1435392653) + lastError);
                    try { udp.Dispose(); } catch { }
                    return false;
                }
                // OnUdpData drops datagrams whose source address differs from this one.
                _udpAddress = address;
                _udp = udp;
                lastError = string.Empty;
            }
            return true;
        }

        /// <summary>Close the connection. Safe to call repeatedly. Does not dispose the object, may be reconnected with Connect/ConnectUdp.</summary>
        public void Disconnect()
        {
            // References are detached under _connectionLock and torn down after it is released, so
            // Transact sees null transports from then on.
            onConsole?.Invoke(am.rd(1435392714));
            SOLNOTECTcp tcp;
            SOLNOTECUdp udp;
            lock (_connectionLock)
            {
                tcp = _tcp;
                udp = _udp;
                _tcp = null;
                _udp = null;
                _udpAddress = null;
            }
            if (udp != null)
                try { udp.Dispose(); } catch { }
            // With nothing connected there is nothing to tear down and no waiter to wake.
            if (tcp == null && udp == null)
                return;
            if (tcp != null)
                try { tcp.UnLink(); } catch { }
            if (tcp != null)
                try { tcp.Dispose(); } catch { }
            // Wakes a Transact blocked in WaitOne; it then sees the transport references changed
            // and reports the link as lost.
            try { _responseReady.Set(); } catch { }
        }

        // ---------------- public requests ----------------

        /// <summary>Function 3. Read count (1..125) holding registers starting at the given zero-based address.</summary>
        public ushort[] ReadHolding(byte unit, int address, int count)
        {
            onConsole?.Invoke(string.Format(am.rd(1435392745), unit, address, count));
            return ReadRegisters(3, unit, address, count);
        }

        /// <summary>Function 4. Read count (1..125) input registers starting at the given zero-based address.</summary>
        public ushort[] ReadInput(byte unit, int address, int count)
        {
            onConsole?.Invoke(string.Format(am.rd(1435387161), unit, address, count));
            return ReadRegisters(4, unit, address, count);
        }

        /// <summary>Function 1. Read count (1..2000) coils starting at the given zero-based address.</summary>
        public bool[] ReadCoils(byte unit, int address, int count)
        {
            onConsole?.Invoke(string.Format(am.rd(1435387207), unit, address, count));
            return ReadBits(1, unit, address, count);
        }

        /// <summary>Function 2. Read count (1..2000) discrete inputs starting at the given zero-based address.</summary>
        public bool[] ReadDiscrete(byte unit, int address, int count)
        {
            onConsole?.Invoke(string.Format(am.rd(1435387253), unit, address, count));
            return ReadBits(2, unit, address, count);
        }

        /// <summary>Function 5. Force a single coil on (true) or off (false).</summary>
        public bool WriteCoil(byte unit, int address, bool on)
        {
            onConsole?.Invoke(string.Format(am.rd(1435387300), unit, address, on));
            // ON is encoded as 0xFF00 and OFF as 0x0000; the address goes out as two big-endian
            // bytes, so only its low 16 bits reach the device.
            var pdu = new byte[] { 5, (byte)(address >> 8), (byte)address, (byte)(on ? 0xFF : 0x00), 0 };
            // Success means Transact returned a non-exception reply with the same function code.
            return Transact(unit, pdu) != null;
        }

        /// <summary>Function 6. Write a single holding register.</summary>
        public bool WriteSingle(byte unit, int address, ushort value)
        {
            onConsole?.Invoke(string.Format(am.rd(1435387349), unit, address, value));
            var pdu = new byte[] { 6, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value };
            return Transact(unit, pdu) != null;
        }

        /// <summary>Function 16. Write count (1..123) holding registers starting at the given zero-based address.</summary>
        public bool WriteMultiple(byte unit, int address, ushort[] values)
        {
            onConsole?.Invoke(string.Format(am.rd(1435386884), unit, address, values != null ? values.Length : 0));
            // 123 registers is 246 data bytes, which fits the single byte-count field at pdu[5].
            if (values == null || values.Length < 1 || values.Length > 123)
            {
                lastError = am.rd(1435386934);
                return false;
            }
            // Layout: function, address (2), quantity (2), byte count, then each value high byte
            // first; for 2 values the PDU is 10 bytes and pdu[5] is 4.
            var pdu = new byte[6 + values.Length * 2];
            pdu[0] = 16;
            pdu[1] = (byte)(address >> 8);
            pdu[2] = (byte)address;
            pdu[3] = (byte)(values.Length >> 8);
            pdu[4] = (byte)values.Length;
            pdu[5] = (byte)(values.Length * 2);
            for (int i = 0; i < values.Length; i++)
            {
                pdu[6 + i * 2] = (byte)(values[i] >> 8);
                pdu[7 + i * 2] = (byte)values[i];
            }
            return Transact(unit, pdu) != null;
        }

        // functions 3 and 4
        ushort[] ReadRegisters(byte functionCode, byte unit, int address, int count)
        {
            onConsole?.Invoke(string.Format(am.rd(1435386982), functionCode));
            // 125 registers is 250 data bytes, the most a one-byte byte-count field in the reply
            // can describe here.
            if (count < 1 || count > 125)
            {
                lastError = am.rd(1435387011);
                return null;
            }
            var pdu = new byte[] { functionCode, (byte)(address >> 8), (byte)address, (byte)(count >> 8), (byte)count };
            var resp = Transact(unit, pdu);
            if (resp == null)
                return null;
            // The reply PDU is function, byte count, data; for count 3, resp[1] must be 6 and the
            // PDU at least 8 bytes long.
            if (resp.Length < 2 || resp[1] != count * 2 || resp.Length < 2 + count * 2)
            {
                lastError = string.Format(am.rd(1435387054), resp.Length > 1 ? resp[1] : 0, count);
                onConsole?.Invoke(am.rd(1435387102) + lastError);
                return null;
            }
            var values = new ushort[count];
            for (int i = 0; i < count; i++)
                values[i] = (ushort)(resp[2 + i * 2] << 8 | resp[3 + i * 2]);
            return values;
        }

        // functions 1 and 2
        bool[] ReadBits(byte functionCode, byte unit, int address, int count)
        {
            onConsole?.Invoke(string.Format(am.rd(1435387123), functionCode));
            if (count < 1 || count > 2000)
            {
                lastError = am.rd(1435387664);
                return null;
            }
            var pdu = new byte[] { functionCode, (byte)(address >> 8), (byte)address, (byte)(count >> 8), (byte)count };
            var resp = Transact(unit, pdu);
            if (resp == null)
                return null;
            // Rounds up to whole bytes; 10 coils need 2 bytes.
            int byteCount = (count + 7) / 8;
            if (resp.Length < 2 || resp[1] != byteCount || resp.Length < 2 + byteCount)
            {
                lastError = string.Format(am.rd(1435387716), resp.Length > 1 ? resp[1] : 0, count);
                onConsole?.Invoke(am.rd(1435387102) + lastError);
                return null;
            }
            var values = new bool[count];
            for (int i = 0; i < count; i++)
                values[i] = (resp[2 + i / 8] >> (i % 8) & 1) != 0;
            return values;
        }

        /// <summary>
        /// Sends one request PDU to unit and returns the reply PDU (function code first), or null
        /// with lastError set; lastException holds the device's code when it answered with an
        /// exception.
        /// </summary>
        byte[] Transact(byte unit, byte[] pdu)
        {
            onConsole?.Invoke(string.Format(am.rd(1435387761), unit, pdu[0]));
            lock (_requestLock)
            {
                lastError = string.Empty;
                lastException = 0;
                var tcp = _tcp;
                var udp = _udp;
                // Fails when disposed, when there is no live TCP link and no UDP socket, or when
                // the UDP socket has stopped.
                if (_disposed || udp == null && (tcp == null || !tcp.isConnected) || udp != null && !udp.IsRunning)
                {
                    lastError = am.rd(1435387809);
                    return null;
                }
                byte[] adu;
                int transaction;
                if (udp != null)
                {
                    // RTU frame: unit, PDU, then CRC low byte first; a 5-byte PDU gives an 8-byte
                    // frame with the CRC over its first 6 bytes.
                    transaction = 0x10000;
                    adu = new byte[pdu.Length + 3];
                    adu[0] = unit;
                    Array.Copy(pdu, 0, adu, 1, pdu.Length);
                    var crc = crc16(adu, 0, pdu.Length + 1);
                    adu[pdu.Length + 1] = (byte)crc;
                    adu[pdu.Length + 2] = (byte)(crc >> 8);
                }
                else
                {
                    // MBAP header: bytes 0-1 hold the transaction id, bytes 2-3 the protocol id
                    // (left zero), bytes 4-5 the length (PDU plus unit byte), byte 6 the unit; a
                    // 5-byte PDU gives length 6 and a 12-byte frame.
                    transaction = Interlocked.Increment(ref _transactionId) & 0xFFFF;
                    adu = new byte[7 + pdu.Length];
                    adu[0] = (byte)(transaction >> 8);
                    adu[1] = (byte)transaction;
                    adu[4] = (byte)(pdu.Length + 1 >> 8);
                    adu[5] = (byte)(pdu.Length + 1);
                    adu[6] = unit;
                    Array.Copy(pdu, 0, adu, 7, pdu.Length);
                }
                // With gapMs 50 and the last transaction ended 20 ms ago, this sleeps 30 ms.
                var wait = gapMs - (int)(DateTime.UtcNow - _lastTransaction).TotalMilliseconds;
                if (wait > 0)
                    Thread.Sleep(Math.Min(wait, gapMs));
                // Expected state is recorded before sending, so a reply that arrives straight
                // after the send can still be matched.
                lock (_rxLock)
                {
                    _response = null;
                    _udpRequest = udp != null ? pdu : null;
                    _expectedTransaction = transaction;
                }
                byte[] response = null;
                // UDP gets 1 + retries attempts with retries clamped to 0..5, so the default 2
                // gives 3 tries; TCP sends once.
                int attempts = udp != null ? 1 + Math.Max(0, Math.Min(5, retries)) : 1;
                try
                {
                    for (int attempt = 0; attempt < attempts && response == null; attempt++)
                    {
                        if (attempt > 0)
                            onConsole?.Invoke(string.Format(am.rd(1435387829), attempt));
                        // Clears a signal left by an earlier request or a late reply so WaitOne
                        // really waits for this attempt.
                        _responseReady.Reset();
                        if (udp != null && !udp.IsRunning)
                        {
                            lastError = am.rd(1435387872);
                            break;
                        }
                        if (udp != null)
                            udp.Send(adu);
                        else if (!tcp.TxSend(adu))
                        {
                            lastError = am.rd(1435398017);
                            onConsole?.Invoke(am.rd(1435387102) + lastError);
                            // Clears the expected id so OnTcpData drops a frame that arrives
                            // later.
                            lock (_rxLock) _expectedTransaction = -1;
                            return null;
                        }
                        _responseReady.WaitOne(Math.Max(100, timeoutMs));
                        lock (_rxLock) response = _response;
                        // A change in either reference means Disconnect or a reconnect ran during
                        // the wait, so retrying stops.
                        if (!ReferenceEquals(_udp, udp) || !ReferenceEquals(_tcp, tcp))
                            break;
                    }
                }
                catch (ObjectDisposedException) { lastError = am.rd(1435387900); }
                lock (_rxLock)
                {
                    // After a failure, partial TCP bytes are discarded so a half frame cannot
                    // misalign parsing for the next request.
                    _expectedTransaction = -1;
                    if (response == null)
                        _rxBuffer = new byte[] { };
                }
                _lastTransaction = DateTime.UtcNow;
                // Reports a lost link in place of a timeout when the transport was swapped out
                // during the request.
                if (response == null && (!ReferenceEquals(_tcp, tcp) || !ReferenceEquals(_udp, udp)))
                {
                    lastError = am.rd(1435387405);
                }
                if (response == null)
                {
                    if (lastError == string.Empty)
                        lastError = string.Format(am.rd(1435387422), timeoutMs);
                    onConsole?.Invoke(am.rd(1435387102) + lastError);
                    return null;
                }
                // An exception reply is the function code with bit 7 set followed by a code; 0x83
                // 0x02 to a holding read sets lastException to 2.
                if ((response[0] & 0x80) != 0)
                {
                    lastException = response.Length > 1 ? response[1] : 0;
                    lastError = string.Format(am.rd(1435387449), pdu[0], exceptionText(lastException));
                    onConsole?.Invoke(am.rd(1435387102) + lastError);
                    return null;
                }
                // Rejects a reply with a different function code.
                if (response[0] != pdu[0])
                {
                    lastError = string.Format(am.rd(1435387490), response[0], pdu[0]);
                    onConsole?.Invoke(am.rd(1435387102) + lastError);
                    return null;
                }
                return response;
            }
        }

        // handles reassembly, unexpected leftover transactions and unsolicited device packets
        void OnTcpData(byte[] data)
        {
            onConsole?.Invoke(string.Format(am.rd(1435387537), data != null ? data.Length : 0));
            if (data == null || data.Length == 0)
                return;
            lock (_rxLock)
            {
                // New bytes are appended to any partial frame kept from earlier calls.
                var buffer = new byte[_rxBuffer.Length + data.Length];
                Array.Copy(_rxBuffer, buffer, _rxBuffer.Length);
                Array.Copy(data, 0, buffer, _rxBuffer.Length, data.Length);
                _rxBuffer = buffer;
                while (_rxBuffer.Length >= 7)
                {
                    // The MBAP length counts unit plus PDU, so a whole frame is 6 + length bytes;
                    // a length outside 2..254 means frame boundaries are lost, and the whole
                    // buffer is dropped.
                    int length = _rxBuffer[4] << 8 | _rxBuffer[5];
                    if (length < 2 || length > 254)
                    {
                        onConsole?.Invoke(string.Format(am.rd(1435387572), length));
                        _rxBuffer = new byte[] { };
                        break;
                    }
                    if (_rxBuffer.Length < 6 + length)
                        break;
                    int transaction = _rxBuffer[0] << 8 | _rxBuffer[1];
                    // The PDU skips the 7-byte header; length 9 yields 8 bytes, namely function,
                    // byte count 6 and three registers.
                    var frame = new byte[length - 1];
                    Array.Copy(_rxBuffer, 7, frame, 0, frame.Length);
                    var rest = new byte[_rxBuffer.Length - 6 - length];
                    Array.Copy(_rxBuffer, 6 + length, rest, 0, rest.Length);
                    _rxBuffer = rest;
                    // Only the awaited transaction is delivered; late replies to timed-out
                    // requests and unsolicited frames are logged and dropped, and the unit byte is
                    // not compared.
                    if (transaction == _expectedTransaction)
                    {
                        _response = frame;
                        try { _responseReady.Set(); } catch { }
                    }
                    else
                        onConsole?.Invoke(string.Format(am.rd(1435387620), transaction));
                }
            }
        }

        void OnUdpData(IPEndPoint endpoint, byte[] data)
        {
            onConsole?.Invoke(string.Format(am.rd(1435386126), data != null ? data.Length : 0, endpoint));
            // Only the source address is compared, not the source port.
            if (data == null || endpoint == null || _udpAddress == null || !endpoint.Address.Equals(_udpAddress))
                return;
            var pdu = rtuPdu(data);
            lock (_rxLock)
            {
                // Drops datagrams when no UDP request is pending or one reply has already been
                // accepted, so the first match wins.
                if (_expectedTransaction != 0x10000 || _response != null)
                    return;
                if (pdu == null || !MatchesRequest(pdu, _udpRequest))
                {
                    onConsole?.Invoke(am.rd(1435386177) + BitConverter.ToString(data));
                    return;
                }
                _response = pdu;
                try { _responseReady.Set(); } catch { }
            }
        }

        /// <summary>
        /// An exception reply matches on function code alone, reads match on the expected byte
        /// count, and writes must echo request bytes 1-4 (address and value or quantity).
        /// </summary>
        static bool MatchesRequest(byte[] reply, byte[] request)
        {
            if (request == null || reply.Length < 2)
                return false;
            if (reply[0] == (byte)(request[0] | 0x80))
                return true;
            if (reply[0] != request[0])
                return false;
            // Quantity from request bytes 3-4; 10 coils expect byte count 2, and 3 registers
            // expect 6.
            int quantity = request[3] << 8 | request[4];
            switch (request[0])
            {
                case 1:
                case 2:
                    return reply[1] == (quantity + 7) / 8;
                case 3:
                case 4:
                    return reply[1] == quantity * 2;
                default:
                    return reply.Length >= 5 && reply[1] == request[1] && reply[2] == request[2] && reply[3] == request[3] && reply[4] == request[4];
            }
        }

        // ---------------- class helpers ----------------

        /// <summary>Strip the RTU framing (unit, 2-byte CRC) from a single frame, optionally preceded by a 0xAA 0x55 prefix. Returns null if no valid frame is found.</summary>
        public static byte[] rtuPdu(byte[] data)
        {
            if (data == null)
                return null;
            // Tries the bytes as a bare RTU frame first, then again after a 0xAA 0x55 prefix at
            // offset 2.
            foreach (int framed in new[] { 0, 2 })
            {
                if (framed == 2 && (data.Length < 2 || data[0] != 0xAA || data[1] != 0x55))
                    continue;
                int remaining = data.Length - framed;
                if (remaining < 5)
                    continue;
                byte function = data[framed + 1];
                int total;
                // Frame length: an exception is 5 bytes (unit, function, code, CRC); reads are 5
                // plus the byte count, so function 3 with count 4 is 9; writes 5, 6, 15 and 16 are
                // 8.
                if ((function & 0x80) != 0)
                    total = 5;
                else if (function >= 1 && function <= 4)
                    total = 5 + data[framed + 2];
                else if (function == 5 || function == 6 || function == 15 || function == 16)
                    total = 8;
                else
                    continue;
                if (remaining < total)
                    continue;
                // The CRC covers everything before it and is stored low byte first; bytes after
                // total are ignored.
                var crc = crc16(data, framed, total - 2);
                if (data[framed + total - 2] != (byte)crc || data[framed + total - 1] != (byte)(crc >> 8))
                    continue;
                // Returns function code onwards, without the unit byte and CRC.
                var pdu = new byte[total - 3];
                Array.Copy(data, framed + 1, pdu, 0, pdu.Length);
                return pdu;
            }
            return null;
        }

        /// <summary>Standard Modbus CRC-16/IBM (poly 0xA001, init 0xFFFF) over the bytes given.</summary>
        public static ushort crc16(byte[] data, int offset, int count)
        {
            // Bitwise reflected CRC: each byte is XORed in, then 8 shifts apply 0xA001 whenever
            // the bit shifted out is 1.
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// Maps Modbus exception codes 1-6, 10 and 11 to text; any other code is formatted with its
        /// number.
        /// </summary>
        public static string exceptionText(int code)
        {
            switch (code)
            {
                case 1:
                    return am.rd(1435386227);
                case 2:
                    return am.rd(1435386248);
                case 3:
                    return am.rd(1435386277);
                case 4:
                    return am.rd(1435386300);
                case 5:
                    return am.rd(1435386323);
                case 6:
                    return am.rd(1435386341);
                case 10:
                    return am.rd(1435386359);
                case 11:
                    return am.rd(1435385876);
                default:
                    return string.Format(am.rd(1435385915), code);
            }
        }

        /// <summary>Register value as a signed 16-bit integer.</summary>
        public static short int16(ushort[] r, int i) => (short)r[i];

        /// <summary>Two registers as an unsigned 32-bit value. High word first unless lowWordFirst.</summary>
        public static uint uint32(ushort[] r, int i, bool lowWordFirst = false) => lowWordFirst ? (uint)r[i + 1] << 16 | r[i] : (uint)r[i] << 16 | r[i + 1];

        /// <summary>Two registers as a signed 32-bit value. High word first unless lowWordFirst.</summary>
        public static int int32(ushort[] r, int i, bool lowWordFirst = false) => (int)uint32(r, i, lowWordFirst);

        /// <summary>Four registers as an unsigned 64-bit value. High word first unless lowWordFirst.</summary>
        public static ulong uint64(ushort[] r, int i, bool lowWordFirst = false)
        {
            // Each step shifts in the next register; with lowWordFirst they are read from i+3 down
            // to i, so the first register becomes the lowest word.
            ulong value = 0;
            for (int j = 0; j < 4; j++)
                value = value << 16 | r[lowWordFirst ? i + 3 - j : i + j];
            return value;
        }

        /// <summary>Two registers as an IEEE 754 single. High word first unless lowWordFirst.</summary>
        public static float float32(ushort[] r, int i, bool lowWordFirst = false) => BitConverter.ToSingle(BitConverter.GetBytes(uint32(r, i, lowWordFirst)), 0);

        /// <summary>Ascii text packed two bytes per register (high byte first), stops at the first zero byte, trimmed.</summary>
        public static string text(ushort[] r, int i, int registers)
        {
            // 0x4142 0x4300 gives "ABC"; each byte becomes a char of that code, and the loop also
            // stops at the end of the array.
            var sb = new StringBuilder();
            for (int j = i; j < i + registers && j < r.Length; j++)
            {
                char high = (char)(r[j] >> 8);
                char low = (char)(r[j] & 0xFF);
                if (high == '\0')
                    break;
                sb.Append(high);
                if (low == '\0')
                    break;
                sb.Append(low);
            }
            // Surrounding whitespace is trimmed after the zero-byte cut.
            return sb.ToString().Trim();
        }

        /// <summary>Scale factor style values are often an int16 power of ten, e.g. value=273 sf=-1 gives 27.3</summary>
        public static double scaled(double value, short sf) => value * Math.Pow(10, sf);
    }
}
