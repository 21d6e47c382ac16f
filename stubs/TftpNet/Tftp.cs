// Stand-in for Tftp.Net (not served by NuGet here): a TFTP server that serves read requests over
// UDP port 69 for real (RFC 1350: 512-byte DATA blocks, each acknowledged, resent on timeout),
// with only the members BootLoader calls.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tftp.Net
{
    public delegate void TftpServerEventHandler(ITftpTransfer transfer, EndPoint client);
    public delegate void TftpEventHandler(ITftpTransfer transfer);
    public delegate void TftpErrorHandler(ITftpTransfer transfer, TftpTransferError error);

    public class TftpTransferError
    {
        private readonly string message;

        public TftpTransferError(string message)
        {
            this.message = message;
        }

        public override string ToString()
        {
            return message;
        }
    }

    public class TftpErrorPacket
    {
        public static readonly TftpErrorPacket FileNotFound = new TftpErrorPacket(1, "File not found");
        public static readonly TftpErrorPacket AccessViolation = new TftpErrorPacket(2, "Access violation");

        public TftpErrorPacket(ushort errorCode, string errorMessage)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public ushort ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
    }

    public interface ITftpTransfer
    {
        string Filename { get; }
        event TftpEventHandler OnFinished;
        event TftpErrorHandler OnError;
        void Start(Stream data);
        void Cancel(TftpErrorPacket reason);
    }

    class ReadTransfer : ITftpTransfer
    {
        private const int kBlockSize = 512;
        private const int kTimeoutMs = 1000;
        private const int kRetries = 5;
        private readonly UdpClient socket;
        private readonly IPEndPoint client;

        public ReadTransfer(IPAddress localAddress, IPEndPoint client, string filename)
        {
            this.client = client;
            Filename = filename;
            socket = new UdpClient(new IPEndPoint(localAddress, 0));
            socket.Client.ReceiveTimeout = kTimeoutMs;
        }

        public string Filename { get; private set; }
        public event TftpEventHandler OnFinished;
        public event TftpErrorHandler OnError;

        public void Start(Stream data)
        {
            new Thread(() => Send(data)) { IsBackground = true }.Start();
        }

        private void Send(Stream data)
        {
            try
            {
                byte[] block = new byte[kBlockSize];
                for (ushort number = 1; ; number++)
                {
                    int length = 0, n;
                    while (length < kBlockSize && (n = data.Read(block, length, kBlockSize - length)) > 0) { length += n; }
                    byte[] packet = new byte[4 + length];
                    packet[1] = 3;
                    packet[2] = (byte)(number >> 8);
                    packet[3] = (byte)number;
                    Array.Copy(block, 0, packet, 4, length);
                    if (!SendAcknowledged(packet, number))
                    {
                        Raise(new TftpTransferError("No acknowledgement of block " + number));
                        return;
                    }
                    if (length < kBlockSize) { break; }
                }
                TftpEventHandler finished = OnFinished;
                if (finished != null) { finished(this); }
            }
            catch (Exception e)
            {
                Raise(new TftpTransferError(e.Message));
            }
            finally
            {
                data.Dispose();
                socket.Close();
            }
        }

        private bool SendAcknowledged(byte[] packet, ushort number)
        {
            for (int retry = 0; retry < kRetries; retry++)
            {
                socket.Send(packet, packet.Length, client);
                try
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        byte[] answer = socket.Receive(ref from);
                        if (answer.Length >= 4 && answer[1] == 4 && ((answer[2] << 8) | answer[3]) == number) { return true; }
                        if (answer.Length >= 2 && answer[1] == 5) { return false; }
                    }
                }
                catch (SocketException)
                {
                    // timeout: send the block again
                }
            }
            return false;
        }

        private void Raise(TftpTransferError error)
        {
            TftpErrorHandler handler = OnError;
            if (handler != null) { handler(this, error); }
        }

        public void Cancel(TftpErrorPacket reason)
        {
            byte[] message = Encoding.ASCII.GetBytes(reason.ErrorMessage);
            byte[] packet = new byte[5 + message.Length];
            packet[1] = 5;
            packet[2] = (byte)(reason.ErrorCode >> 8);
            packet[3] = (byte)reason.ErrorCode;
            Array.Copy(message, 0, packet, 4, message.Length);
            socket.Send(packet, packet.Length, client);
            socket.Close();
        }
    }

    public class TftpServer : IDisposable
    {
        private readonly IPAddress localAddress;
        private UdpClient socket;

        public event TftpServerEventHandler OnReadRequest;

        public TftpServer(IPAddress localAddress)
        {
            this.localAddress = localAddress;
        }

        public void Start()
        {
            socket = new UdpClient(new IPEndPoint(localAddress, 69));
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Takes read requests (opcode 1: file name, mode); each is served from a port of its own.
        /// </summary>
        private void Listen()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] request = socket.Receive(ref from);
                    if (request.Length < 4 || request[1] != 1) { continue; }
                    string filename = Encoding.ASCII.GetString(request, 2, request.Length - 2).Split('\0')[0];
                    TftpServerEventHandler handler = OnReadRequest;
                    if (handler != null) { handler(new ReadTransfer(localAddress, from, filename), from); }
                }
            }
            catch (SocketException)
            {
                // the server was disposed
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            if (socket != null) { socket.Close(); }
        }
    }
}
