using ImageMagick;

namespace Lada.Framework.Infrastructures.Services.Ai;

/// <summary>Makes an uploaded image fit to send to a model: turned upright, longest edge capped, JPEG.</summary>
public static class LlmImagePreparer
{
    private const int JpegQuality = 85;

    /// <summary>
    /// The image bytes and MIME type to send. Throws <see cref="InvalidDataException"/> when the
    /// bytes are not an image.
    /// </summary>
    public static (byte[] Data, string MimeType) Prepare(byte[] bytes, int maxEdge)
    {
        if (bytes == null || bytes.Length == 0)
            throw new InvalidDataException("Tệp ảnh rỗng.");
        try
        {
            using var image = new MagickImage(bytes);
            image.AutoOrient();
            if (maxEdge > 0 && Math.Max(image.Width, image.Height) > maxEdge)
                image.Resize(new MagickGeometry((uint)maxEdge, (uint)maxEdge) { Greater = true });
            image.Strip();
            image.Format = MagickFormat.Jpeg;
            image.Quality = JpegQuality;
            return (image.ToByteArray(), "image/jpeg");
        }
        catch (MagickException ex)
        {
            throw new InvalidDataException("Không đọc được ảnh.", ex);
        }
    }
}
