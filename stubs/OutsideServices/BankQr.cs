// Stand-in for the bank transfer QR image service (DriverPaymentBank:QrImageBaseUrl), a renderer,
// so plain: GET /qr/{bank}-{account}-{template}.png answers a PNG whose square pattern is drawn
// from the bank, account, amount and transfer note asked for (not a scannable QR code).
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace OutsideServices;

public static class BankQr
{
    private const int Modules = 25;
    private const int Scale = 8;

    public static void MapBankQr(this WebApplication app)
    {
        app.MapGet("/qr/{image}", (HttpRequest request, string image) =>
        {
            if (!image.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || image.Split('-').Length < 3)
                return Results.NotFound();
            var seed = SHA256.HashData(Encoding.UTF8.GetBytes(image + request.QueryString.Value));
            return Results.File(Pattern(seed), "image/png");
        });
    }

    /// <summary>A PNG of QR-like squares drawn from the seed's bits.</summary>
    public static byte[] Pattern(byte[] seed)
    {
        var size = Modules * Scale;
        var raw = new byte[size * (size + 1)];
        for (var y = 0; y < size; y++)
        {
            raw[y * (size + 1)] = 0; // no filter
            for (var x = 0; x < size; x++)
            {
                int mx = x / Scale, my = y / Scale, bit = my * Modules + mx;
                var dark = Finder(mx, my) ?? ((seed[bit / 8 % seed.Length] >> (bit % 8)) & 1) == 1;
                raw[y * (size + 1) + 1 + x] = dark ? (byte)0 : (byte)255;
            }
        }
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        WriteBig(header, 0, size);
        WriteBig(header, 4, size);
        header[8] = 8; // 8-bit grey
        Chunk(png, "IHDR", header);
        using (var data = new MemoryStream())
        {
            using (var z = new ZLibStream(data, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw);
            Chunk(png, "IDAT", data.ToArray());
        }
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>The three corner squares every QR image has, else null.</summary>
    private static bool? Finder(int x, int y)
    {
        foreach (var (cx, cy) in new[] { (0, 0), (Modules - 7, 0), (0, Modules - 7) })
        {
            int dx = x - cx, dy = y - cy;
            if (dx is < 0 or > 6 || dy is < 0 or > 6) continue;
            var ring = Math.Min(Math.Min(dx, dy), Math.Min(6 - dx, 6 - dy));
            return ring != 1;
        }
        return null;
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var length = new byte[4];
        WriteBig(length, 0, data.Length);
        png.Write(length);
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        png.Write(typed);
        var crc = new byte[4];
        WriteBig(crc, 0, (int)Crc32(typed));
        png.Write(crc);
    }

    private static void WriteBig(byte[] buffer, int offset, int value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }

    private static uint Crc32(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return crc ^ 0xFFFFFFFFu;
    }
}
