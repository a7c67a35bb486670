using System.Net;
using System.Net.Sockets;
using System.Text;
using Core.Database.Model;
using Core.Helpers;
using Core.Network;
using Ralvirix.Core;

namespace Program.Tests;

/// <summary>TcpConnection against a printer (port 11108 on 127.0.2.x) whose answer comes in pieces or stops halfway.</summary>
public class TcpConnectionTests
{
    private static async Task<TcpConnection> ConnectAsync(string address, Func<NetworkStream, Task> printer)
    {
        // The port is fixed at 11108, so each test listens on its own 127.0.2.x address.
        var listener = new TcpListener(IPAddress.Parse(address), 11108);
        listener.Start();
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            // Only one connection is accepted per test.
            listener.Stop();
            await printer(client.GetStream());
        });
        var connection = new TcpConnection(new RalvirixTerminal { Id = "101", TerminalModel = new TerminalModel { PrinterAddress = address } },
            5000, CancellationToken.None);
        await connection.Connect();
        return connection;
    }

    private static async Task ReadRequestAsync(NetworkStream stream)
    {
        // A request is a 4-byte length in host byte order, followed by that many bytes.
        var length = new byte[4];
        await stream.ReadExactlyAsync(length);
        await stream.ReadExactlyAsync(new byte[BitConverter.ToInt32(length)]);
    }

    private static byte[] Answer(object value)
    {
        // An answer is framed the same way, as a length followed by the encrypted JSON holding the
        // value.
        var body = EncryptionHelper.Encrypt(Encoding.UTF8.GetBytes($"{{\"value\":\"{value}\"}}"), new byte[16]);
        return EncryptionHelper.CombineArrays(BitConverter.GetBytes(body.Length), body);
    }

    [Fact]
    public async Task Answer_WhoseLengthArrivesInTwoPieces_IsReadWhole()
    {
        var connection = await ConnectAsync("127.0.2.1", async stream =>
        {
            // The first request is answered with a session value and the second with the data.
            await ReadRequestAsync(stream);
            var session = Answer("session-1");
            // Splits the answer after 2 bytes, inside the 4-byte length. The delay makes the rest
            // arrive in a later read.
            await stream.WriteAsync(session.AsMemory(0, 2));
            await Task.Delay(300);
            await stream.WriteAsync(session.AsMemory(2));
            await ReadRequestAsync(stream);
            await stream.WriteAsync(Answer("3 jobs"));
        });

        Assert.Equal("3 jobs", await connection.GetData<string>(OpCode.GetJobs).WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task PrinterClosingHalfway_ThroughAnAnswerOrALogBlock_FailsTheRead()
    {
        var answer = await ConnectAsync("127.0.2.2", async stream =>
        {
            await ReadRequestAsync(stream);
            // Only 10 bytes are sent. When the handler returns, the client is disposed and the
            // connection closes.
            await stream.WriteAsync(Answer("session-1").AsMemory(0, 10));
        });
        var log = await ConnectAsync("127.0.2.3", async stream =>
        {
            await stream.WriteAsync(new byte[] { 0x25, 0x14, 0x97, 0x46, 0x14, 0xd6, 0x86, 0x14, 0x25, 0x14, 0x97, 0x46 });
            // Announces 64 bytes, then sends only 16 before the connection closes.
            await stream.WriteAsync(BitConverter.GetBytes(64));
            await stream.WriteAsync(new byte[16]);
        });

        // Both cut-offs must end in TcpLinkException. WaitAsync turns a hang into a failure after
        // 10 s.
        await Assert.ThrowsAsync<TcpConnection.TcpLinkException>(() => answer.GetData<string>(OpCode.GetJobs).WaitAsync(TimeSpan.FromSeconds(10)));
        await Assert.ThrowsAsync<TcpConnection.TcpLinkException>(() => log.ReadLog(new MemoryStream()).WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
