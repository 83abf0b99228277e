/*
 * TCP transport that only writes commands. Replies and any other incoming bytes are read by a
 * background loop and raised unframed through BytesReceived, one event per read. Connect starts
 * that loop. When the loop ends, it closes the socket and clears the alive flag; Disconnect
 * cancels the loop and waits for that flag.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;


namespace ElsaBex.DLL2.Senders.TCP
{
    public class SenderTcp : ISender
    {
        private readonly string IpAddress;
        private readonly int PortNumber;
        private TcpClient _tcpClient;
        private NetworkStream _stream;
        private CancellationTokenSource _cts;
        private TaskCompletionSource<bool> _receiveLoopCompleted;
        

        public int DeviceId { get; private set; }

        public event EventHandler<SenderMessageReceivedEventArgs> SpontaneousMessageReceived;
        public bool SpontaneousListenerEnabled { get; set; } = true;
        /// <summary>
        /// Raised on the receive loop's thread with the bytes of one read, which may hold part of a
        /// frame or several frames.
        /// </summary>
        public event EventHandler<byte[]> BytesReceived;

        private readonly object _lock = new object();
        /// <summary>
        /// Set true in Connect and false only when the receive loop finishes; IsConnected reports
        /// it.
        /// </summary>
        private volatile bool _isAlive = false;

        public SenderTcp(int deviceId, string ipAddress, int portNumber)
        {
            DeviceId = deviceId;
            IpAddress = ipAddress;
            PortNumber = portNumber;
        }

        public bool IsConnected => _isAlive;

        /// <summary>
        /// Each call makes a new client and cancellation source and starts a new loop on the thread
        /// pool.
        /// </summary>
        public bool Connect()
        {
            try
            {
                _tcpClient = new TcpClient();
                _cts = new CancellationTokenSource();

                _tcpClient.Connect(IpAddress, PortNumber);
                _stream = _tcpClient.GetStream();
                _stream.ReadTimeout = 2000;
                // WriteTimeout bounds the write in ExecuteCommand at 2 s.
                _stream.WriteTimeout = 2000;

                _isAlive = true;

                _receiveLoopCompleted = new TaskCompletionSource<bool>();
                Task.Run(() => ReceiveLoopAsync(_cts.Token));

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Disconnect()
        {
            try
            {
                // If Connect was never called, _cts is null, so this throws and false is returned.
                _cts.Cancel();
                int delay = 0;
                // Polls up to 50 times at 100 ms, about 5 s, and returns true even if the loop is
                // still running.
                while (IsConnected)
                {
                    if (delay++ >= 50) break;
                    Thread.Sleep(100);
                }
                
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private async Task ReceiveLoopAsync(CancellationToken token)
        {
            byte[] buffer = new byte[1024];

            try
            {
                // Cancellation, the peer closing the connection or a broken connection ends it.
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Cancelling the token makes ReadAsync throw; the inner catch swallows
                        // that, and the while test then ends the loop.
                        int bytesRead = await _stream.ReadAsync(buffer, 0, buffer.Length, token);
                        // Zero bytes means the peer closed the connection.
                        if (bytesRead == 0)
                            break;
                        if (bytesRead > 0)
                        {
                            // Copied because the 1024-byte buffer is reused by the next read.
                            byte[] receivedBytes = buffer.Take(bytesRead).ToArray(); // Copia solo i byte ricevuti

                            BytesReceived?.Invoke(this, receivedBytes); // Notifica chi ascolta
                        }
                    }
                    catch (System.IO.IOException) { break; }
                    catch (Exception) { }
                }
            }
            catch (OperationCanceledException) { }

            // The stream and client are closed before _isAlive is cleared, so Disconnect's wait
            // ends only after cleanup.
            try { _stream?.Close(); } catch { }
            try { _tcpClient?.Close(); } catch { }
            try { _stream?.Dispose(); } catch { }
            try { _tcpClient?.Dispose(); } catch { }

            _isAlive = false;
            _receiveLoopCompleted.TrySetResult(true);
        }

        /// <summary>
        /// Only writes under _lock and reports success with no data; the reply arrives later
        /// through BytesReceived.
        /// </summary>
        public ExecuteCommandResult ExecuteCommand(ISenderCommandData data)
        {
            try
            {
                lock (_lock)
                {
                    _stream.Write(data.Data, 0, data.Data.Length);
                    
                    return new ExecuteCommandResult { Success = true, Message = "Sent", MessageCode=0, Data = null }; 
                }
            }
            catch (Exception e)
            {
                return new ExecuteCommandResult { Success = false, MessageCode = -99, Message = $"Error: {e.Message}" };
            }
        }
        
    }
}
