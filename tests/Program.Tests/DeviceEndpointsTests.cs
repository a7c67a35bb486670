using System.Net;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using ZXing;

namespace Program.Tests;

public class DeviceEndpointsTests : IClassFixture<InstalledPackageFixture>
{
    private readonly ServiceProcess _service;

    public DeviceEndpointsTests(InstalledPackageFixture fixture)
    {
        _service = fixture.Service;
    }

    [Fact]
    public async Task LogMessages_AreWrittenWithTheTerminalsIdAndIp_WithoutProxyTheConnectionsIp_AnUnknownLevelIsAnError()
    {
        // The fixture and its log are shared by every test in the class. A fresh Guid makes each
        // message unique, so the waits and the database query find only this run's entries.
        var paperLow = "paper low " + Guid.NewGuid();
        var request = new HttpRequestMessage(HttpMethod.Post, "api/v2/log/101/message")
        {
            Content = ServiceProcess.Json("[{\"level\":\"WARNING\",\"date\":\"2026-12-10T10:00:00+00:00\",\"message\":\"" + paperLow + "\",\"context\":\"tray.js\",\"lineNumber\":7,\"stack\":\"\"}," +
                                          "{\"level\":\"LOUD\",\"date\":\"2026-12-10T10:00:01+00:00\",\"message\":\"odd\"}," +
                                          "{\"level\":\"INFO\",\"date\":\"2026-12-10T10:00:02+00:00\",\"message\":\"user logged in\"}]")
        };
        request.Headers.Add("X-Forwarded-For", "127.0.0.2");

        Assert.Equal(HttpStatusCode.OK, (await _service.Package.SendAsync(request)).StatusCode);
        var direct = "paper out " + Guid.NewGuid();
        Assert.Equal(HttpStatusCode.OK, (await _service.Package.PostAsync("api/v2/log/101/message",
            ServiceProcess.Json("[{\"level\":\"WARNING\",\"date\":\"2026-12-10T10:00:03+00:00\",\"message\":\"" + direct + "\"}]"))).StatusCode);

        await _service.WaitForLogAsync("[EMBEDDED] Terminal ip=127.0.0.2 id=101 | " + paperLow);
        await _service.WaitForLogAsync("[EMBEDDED] Terminal ip=127.0.0.2 id=101 | user logged in");
        // With no header, the connection's address appears in its IPv4-mapped IPv6 form.
        await _service.WaitForLogAsync("[EMBEDDED] Terminal ip=::ffff:127.0.0.1 id=101 | " + direct);
        Assert.Contains("ERROR - Exception when trying from terminal \"101\" to log message", _service.Log());
        // The row appears some time after the request, so this polls. CONTEXT_TEXT has a different
        // form from the log line.
        await ServiceProcess.WaitUntilAsync(async () => await LogDatabaseContextOfAsync(paperLow) == "[EMBEDDED] term=101 | ip=127.0.0.2",
            "the entry in the server's log database");
    }

    /// <summary>The server's log database, on Firebird (stubs/prerequisites.sh).</summary>
    private static async Task<string> LogDatabaseContextOfAsync(string text)
    {
        await using var connection = new FirebirdSql.Data.FirebirdClient.FbConnection(
            "DataSource=localhost;Database=/var/lib/firebird/3.0/data/MYQLOG.FDB;User=RALVIRIX;Password=ralvirix");
        await connection.OpenAsync();
        await using var command = new FirebirdSql.Data.FirebirdClient.FbCommand(
            "SELECT CONTEXT_TEXT FROM LOG_RECORDS WHERE MESSAGE_TEXT = @text AND RECORD_TYPE = 1 AND SRC_FILE = 'tray.js' AND SRC_LINE = 7", connection);
        command.Parameters.AddWithValue("@text", text);
        return (string)await command.ExecuteScalarAsync();
    }

    [Fact]
    public async Task QrCode_EncodesTheUnlockUrl_OnlyWhileMobileLoginIsEnabled()
    {
        Assert.Equal("http://127.0.0.1:8090/unlock?sn=SN-1", Decode(await _service.Package.GetByteArrayAsync("api/v2/qr/SN-1?w=150&h=150")));
        Assert.Equal("http://127.0.0.1:8090/unlock?sn=SN-2", Decode(await _service.Package.GetByteArrayAsync("api/v2/qr?sn=SN-2&inverted=true"), true));
        Assert.Equal(HttpStatusCode.BadRequest, (await _service.Package.GetAsync("api/v2/qr")).StatusCode);

        // The config change does not take effect at once, so this polls until the QR request
        // returns 404.
        await _service.Server.PutAsync("stub/config/mobile", ServiceProcess.Json("{\"enabled\":false}"));
        await ServiceProcess.WaitUntilAsync(async () => (await _service.Package.GetAsync("api/v2/qr/SN-1")).StatusCode == HttpStatusCode.NotFound,
            "the QR code refused");
    }

    private static string Decode(byte[] png, bool inverted = false)
    {
        using var image = Image.Load<Rgba32>(png);
        if (inverted)
            image.Mutate(x => x.Invert());
        // A 10-pixel white margin on every side gives the reader a quiet zone, so the PNG may have
        // none of its own.
        using var framed = new Image<Rgba32>(image.Width + 20, image.Height + 20, Color.White);
        framed.Mutate(x => x.DrawImage(image, new Point(10, 10), 1f));
        // RGBA32 takes 4 bytes per pixel: a 150×150 code framed to 170×170 needs 170 × 170 × 4 =
        // 115,600 bytes.
        var pixels = new byte[framed.Width * framed.Height * 4];
        framed.CopyPixelDataTo(pixels);
        var source = new RGBLuminanceSource(pixels, framed.Width, framed.Height, RGBLuminanceSource.BitmapFormat.RGBA32);
        // If no code is found this gives null, and the assertion then fails against the expected
        // URL.
        return new BarcodeReaderGeneric().Decode(source)?.Text;
    }
}
