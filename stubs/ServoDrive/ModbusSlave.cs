// Stand-in for the servo drive's Modbus TCP slave (station 200): holding registers, and the
// hardware configuration read (function 0x14).
using System.Net;
using System.Net.Sockets;

namespace ServoDrive;

class ModbusSlave(Device device)
{
    public void Start(IPAddress ip)
    {
        var listener = new TcpListener(ip, 502);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    private void Serve(TcpClient client)
    {
        using var stream = client.GetStream();
        var header = new byte[7];
        try
        {
            while (true)
            {
                stream.ReadExactly(header);
                var pdu = new byte[((header[4] << 8) | header[5]) - 1];
                stream.ReadExactly(pdu);
                byte[] answer = Answer(pdu);
                var frame = new byte[7 + answer.Length];
                Array.Copy(header, frame, 4);
                frame[4] = (byte)((answer.Length + 1) >> 8);
                frame[5] = (byte)(answer.Length + 1);
                frame[6] = header[6];
                answer.CopyTo(frame, 7);
                stream.Write(frame);
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
    }

    private static ushort Word(byte[] pdu, int at) => (ushort)((pdu[at] << 8) | pdu[at + 1]);

    private byte[] Answer(byte[] pdu)
    {
        switch (pdu[0])
        {
            case 0x03:
            {
                ushort start = Word(pdu, 1), count = Word(pdu, 3);
                var answer = new byte[2 + count * 2];
                answer[0] = 0x03;
                answer[1] = (byte)(count * 2);
                for (int i = 0; i < count; i++)
                {
                    ushort value = device.Read((ushort)(start + i));
                    answer[2 + i * 2] = (byte)(value >> 8);
                    answer[3 + i * 2] = (byte)value;
                }
                return answer;
            }
            case 0x10:
            {
                ushort start = Word(pdu, 1), count = Word(pdu, 3);
                for (int i = 0; i < count; i++) device.Write((ushort)(start + i), Word(pdu, 6 + i * 2));
                return pdu[..5];
            }
            case 0x14:
            {
                ushort value = device.HardwareConfig(Word(pdu, 3), Word(pdu, 5));
                return [0x14, 5, 3, 0x06, (byte)(value >> 8), (byte)value];
            }
            default:
                return [(byte)(pdu[0] | 0x80), 0x01];
        }
    }
}
