/*
 * Runs a Bluetooth RFCOMM service that relays newline-framed text between each connected Bluetooth
 * client and a local WebSocket server. Main registers and advertises the service, then waits until
 * Ctrl+C or process exit cancels the shared Shutdown token. Each accepted socket gets its own
 * WebSocket connection to 127.0.0.1. Two pumps then run side by side: Bluetooth lines become
 * WebSocket text messages, and WebSocket messages become Bluetooth lines. The client ends when
 * either pump finishes.
 */
using System.Net.WebSockets;
using System.Text;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding;

static class Program
{
    static readonly Guid ServiceUuid = Guid.Parse("f7a42b9c-6d31-4f58-9b47-2f4cce218601");
    static readonly CancellationTokenSource Shutdown = new();
    static RfcommServiceProvider? _provider;
    static StreamSocketListener? _listener;
    static int _port = 3001;

    public static async Task Main(string[] args)
    {
        // The port changes only when "--port" is the first argument and an integer follows it, so
        // "--port 4000" gives 4000; any other arguments keep 3001.
        if (args.Length >= 2 && args[0] == "--port" && int.TryParse(args[1], out var port)) _port = port;
        // Setting Cancel stops Ctrl+C from killing the process, so the finally block can still
        // stop advertising and dispose the listener.
        Console.CancelKeyPress += (_, eventArgs) => { eventArgs.Cancel = true; Shutdown.Cancel(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown.Cancel();

        try
        {
            _provider = await RfcommServiceProvider.CreateAsync(RfcommServiceId.FromUuid(ServiceUuid));
            _listener = new StreamSocketListener();
            _listener.ConnectionReceived += OnConnectionReceived;
            // The listener must be bound to the service ID before StartAdvertising can publish it.
            await _listener.BindServiceNameAsync(_provider.ServiceId.AsString(), SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication);
            AddServiceName(_provider, "Seldato Deck");
            _provider.StartAdvertising(_listener, true);
            Console.WriteLine($"READY {_port}");
            // Blocks until Shutdown is cancelled; the resulting OperationCanceledException is
            // swallowed by the first catch, so a normal stop leaves the exit code at 0.
            await Task.Delay(Timeout.Infinite, Shutdown.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { Console.Error.WriteLine($"ERROR {error}"); Environment.ExitCode = 1; }
        finally
        {
            // Errors from StopAdvertising are ignored so the listener is still disposed.
            try { _provider?.StopAdvertising(); } catch { }
            _listener?.Dispose();
        }
    }

    static void AddServiceName(RfcommServiceProvider provider, string name)
    {
        using var writer = new DataWriter { UnicodeEncoding = UnicodeEncoding.Utf8 };
        // The attribute holds a header byte, a length byte, then the UTF-8 bytes, so a 12-byte
        // name is stored as 0x25, 0x0C, then those 12 bytes.
        writer.WriteByte(0x25); // Text string, one-byte length.
        writer.WriteByte((byte)Encoding.UTF8.GetByteCount(name));
        writer.WriteString(name);
        provider.SdpRawAttributes[0x100] = writer.DetachBuffer();
    }

    /// <summary>
    /// This async void handler catches every error itself and always disposes the socket, so a
    /// failed client is logged without affecting other clients.
    /// </summary>
    static async void OnConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
    {
        try { await RelayClient(args.Socket, Shutdown.Token); }
        catch (Exception error) { Console.Error.WriteLine($"CLIENT {error.Message}"); }
        finally { args.Socket.Dispose(); }
    }

    static async Task RelayClient(StreamSocket bluetooth, CancellationToken cancellationToken)
    {
        using var websocket = new ClientWebSocket();
        await websocket.ConnectAsync(new Uri($"ws://127.0.0.1:{_port}/?role=bluetooth"), cancellationToken);

        // Partial lets LoadAsync return as soon as any bytes arrive, rather than waiting for all
        // 4096.
        using var reader = new DataReader(bluetooth.InputStream) { InputStreamOptions = InputStreamOptions.Partial };
        using var writer = new DataWriter(bluetooth.OutputStream) { UnicodeEncoding = UnicodeEncoding.Utf8 };

        var upstream = PumpBluetoothToWebSocket(reader, websocket, cancellationToken);
        var downstream = PumpWebSocketToBluetooth(websocket, writer, cancellationToken);
        // The first pump to finish ends the session; awaiting it again after the close passes its
        // exception, if any, up to the handler.
        var finished = await Task.WhenAny(upstream, downstream);
        try { await websocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None); }
        catch { }
        await finished;
    }

    static async Task PumpBluetoothToWebSocket(DataReader reader, ClientWebSocket websocket, CancellationToken cancellationToken)
    {
        var pending = new StringBuilder();
        // The decoder keeps state between reads, so a multi-byte character split across two chunks
        // is decoded once its remaining bytes arrive.
        var decoder = Encoding.UTF8.GetDecoder();
        while (!cancellationToken.IsCancellationRequested)
        {
            var count = await reader.LoadAsync(4096).AsTask(cancellationToken);
            if (count == 0) break;
            var received = new byte[count];
            reader.ReadBytes(received);
            var chars = new char[decoder.GetCharCount(received, false)];
            pending.Append(chars, 0, decoder.GetChars(received, chars, false));
            while (true)
            {
                var text = pending.ToString();
                var index = text.IndexOf('\n');
                if (index < 0) break;
                // With pending "ab\r\ncd", "ab" is sent after Trim drops the "\r", and "cd" waits
                // for its newline. Blank lines are skipped.
                var line = text[..index].Trim();
                pending.Remove(0, index + 1);
                if (line.Length == 0) continue;
                var bytes = Encoding.UTF8.GetBytes(line);
                await websocket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
            }
        }
    }

    static async Task PumpWebSocketToBluetooth(ClientWebSocket websocket, DataWriter writer, CancellationToken cancellationToken)
    {
        var buffer = new byte[65536];
        while (websocket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            // Frames are gathered until EndOfMessage, so a message split into several frames
            // becomes one line. A Close message ends the pump.
            do
            {
                result = await websocket.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            // The added newline gives the Bluetooth side the same line framing that it sends, and
            // StoreAsync flushes the line out.
            writer.WriteString(Encoding.UTF8.GetString(message.ToArray()) + "\n");
            await writer.StoreAsync().AsTask(cancellationToken);
        }
    }
}
