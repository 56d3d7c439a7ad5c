// Stand-in for the Windows Runtime Bluetooth RFCOMM, socket and stream APIs: RFCOMM is played by TCP on 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Windows.Networking.Sockets;

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public class RfcommServiceId(Guid uuid)
    {
        public static RfcommServiceId FromUuid(Guid uuid) => new(uuid);
        public string AsString() => uuid.ToString();
    }

    public class RfcommServiceProvider(RfcommServiceId serviceId)
    {
        public RfcommServiceId ServiceId => serviceId;
        public Dictionary<uint, byte[]> SdpRawAttributes { get; } = [];

        public static Task<RfcommServiceProvider> CreateAsync(RfcommServiceId serviceId) => Task.FromResult(new RfcommServiceProvider(serviceId));

        /// <summary>
        /// Unlike the Windows class, which publishes an SDP record, this stub only writes a line to
        /// standard error; the tests read the listening port from that line.
        /// </summary>
        public void StartAdvertising(StreamSocketListener listener, bool radioDiscoverable) =>
            Console.Error.WriteLine($"ADVERTISING {serviceId.AsString()} at {listener.Endpoint} {string.Join(" ", SdpRawAttributes.Select(a => $"0x{a.Key:X}={Convert.ToHexString(a.Value)}"))}");

        public void StopAdvertising() => Console.Error.WriteLine($"STOPPED {serviceId.AsString()}");
    }
}

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel { BluetoothEncryptionAllowNullAuthentication }

    public class StreamSocketListener : IDisposable
    {
        readonly TcpListener _tcp = new(IPAddress.Loopback, 0);
        public event Action<StreamSocketListener, StreamSocketListenerConnectionReceivedEventArgs>? ConnectionReceived;
        internal EndPoint Endpoint => _tcp.LocalEndpoint;

        /// <summary>
        /// Ignores both arguments and listens on a free loopback TCP port, whereas the Windows
        /// listener binds an RFCOMM channel.
        /// </summary>
        public Task BindServiceNameAsync(string serviceName, SocketProtectionLevel protectionLevel)
        {
            _tcp.Start();
            _ = AcceptAsync();
            return Task.CompletedTask;
        }

        async Task AcceptAsync()
        {
            while (true) ConnectionReceived?.Invoke(this, new(new(await _tcp.AcceptTcpClientAsync())));
        }

        public void Dispose() => _tcp.Stop();
    }

    public class StreamSocketListenerConnectionReceivedEventArgs(StreamSocket socket)
    {
        public StreamSocket Socket => socket;
    }

    public class StreamSocket(TcpClient client) : IDisposable
    {
        public Stream InputStream => client.GetStream();
        public Stream OutputStream => InputStream;
        public void Dispose() => client.Dispose();
    }
}

namespace Windows.Storage.Streams
{
    public enum UnicodeEncoding { Utf8 }
    public enum InputStreamOptions { Partial }

    public class AsyncOperation(Func<CancellationToken, Task<uint>> work)
    {
        public Task<uint> AsTask(CancellationToken cancellationToken) => work(cancellationToken);
    }

    public class DataReader(Stream stream) : IDisposable
    {
        readonly List<byte> _kept = [];
        public InputStreamOptions InputStreamOptions { get; set; }

        public AsyncOperation LoadAsync(uint count) => new(async cancellationToken =>
        {
            var buffer = new byte[count];
            var read = await stream.ReadAsync(buffer, cancellationToken);
            _kept.AddRange(buffer[..read]);
            return (uint)read;
        });

        public void ReadBytes(byte[] value)
        {
            _kept.CopyTo(0, value, 0, value.Length);
            _kept.RemoveRange(0, value.Length);
        }

        /// <summary>
        /// Does nothing here, whereas disposing a Windows DataReader also closes the stream it
        /// reads from.
        /// </summary>
        public void Dispose() { }
    }

    public class DataWriter(Stream? stream = null) : IDisposable
    {
        readonly MemoryStream _buffer = new();
        public UnicodeEncoding UnicodeEncoding { get; set; }

        public void WriteByte(byte value) => _buffer.WriteByte(value);
        public void WriteString(string value) => _buffer.Write(Encoding.UTF8.GetBytes(value));

        public byte[] DetachBuffer()
        {
            var bytes = _buffer.ToArray();
            _buffer.SetLength(0);
            return bytes;
        }

        public AsyncOperation StoreAsync() => new(async cancellationToken =>
        {
            var bytes = DetachBuffer();
            await stream!.WriteAsync(bytes, cancellationToken);
            await stream.FlushAsync(cancellationToken);
            return (uint)bytes.Length;
        });

        /// <summary>
        /// Also empty, whereas a Windows DataWriter closes its stream on dispose.
        /// </summary>
        public void Dispose() { }
    }
}
