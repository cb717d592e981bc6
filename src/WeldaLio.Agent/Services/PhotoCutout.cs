/*
 * Whitens a photo's background by running a segmentation model that is loaded once from
 * Assets/u2netp.onnx. WhitenBackground decodes the image, caps its long side with Downscale and
 * builds a normalized 320×320 tensor. It runs the model, stretches the first output into a gray
 * mask and enlarges the mask to the working size. Each pixel is then blended toward white by its
 * mask value and the result is encoded as PNG. A missing model, a null intermediate or an
 * exception returns the input bytes unchanged.
 */
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace WeldaLio.Agent.Services;

/// <summary>
/// U²-Netp (ONNX) maskesiyle fotoğrafın arka planını beyaza harmanlar.
/// Model yoksa ya da bir hata olursa verilen baytları OLDUĞU GİBİ döndürür; ASLA fırlatmaz.
/// </summary>
public static class PhotoCutout
{
    /// <summary>Model giriş ölçeği (S×S).</summary>
    private const int S = 320;
    /// <summary>Uzun kenar bunu aşarsa fotoğraf önce bu boyuta küçültülür.</summary>
    private const int MaxSide = 700;
    /// <summary>
    /// Per-channel mean and standard deviation in R, G, B order, applied after each channel is
    /// divided by the image's brightest channel value.
    /// </summary>
    private static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
    private static readonly float[] Std = { 0.229f, 0.224f, 0.225f };
    /// <summary>
    /// _session and _failed are static and shared by all callers; once _failed is set, Session
    /// never tries to load the model again in this process.
    /// </summary>
    private static InferenceSession? _session;
    private static readonly object _lock = new();
    private static bool _failed;

    /// <summary>Lazy model yükleme: Assets/u2netp.onnx.</summary>
    private static InferenceSession? Session()
    {
        // The first check skips the lock, and the repeat inside the lock stops two threads from
        // each creating a session.
        if (_session != null) return _session;
        if (_failed) return null;
        lock (_lock)
        {
            if (_session != null) return _session;
            if (_failed) return null;
            try
            {
                var dir = AppContext.BaseDirectory;
                var onnx = Path.Combine(dir, "Assets", "u2netp.onnx");
                if (!File.Exists(onnx)) { _failed = true; return null; }
                _session = new InferenceSession(onnx);
                return _session;
            }
            catch { _failed = true; return null; }
        }
    }

    /// <summary>
    /// Fotoğrafı U²-Netp ile maskeleyip orijinal renkleri beyaz arka plan üstüne harmanlar
    /// ve PNG olarak döndürür. Başarısızlıkta verilen baytlar aynen döner.
    /// </summary>
    public static byte[] WhitenBackground(byte[] photo)
    {
        // A null input yields an empty array rather than null, and an empty input is returned as
        // it is.
        if (photo == null || photo.Length == 0) return photo ?? [];
        try
        {
            var sess = Session();
            if (sess == null) return photo;
            using SKBitmap? src = SKBitmap.Decode(photo);
            if (src == null) return photo;
            using SKBitmap orig = Downscale(src, MaxSide);
            int ow = orig.Width, oh = orig.Height;

            // 320×320, normalize /max(image), mean/std.
            using var small = orig.Resize(new SKImageInfo(S, S, SKColorType.Rgba8888, SKAlphaType.Unpremul), SKFilterQuality.Medium);
            if (small == null) return photo;
            var px = small.Pixels;
            float mx = 1e-6f;
            // mx is the brightest channel value in the small image, floored at 1e-6 so the
            // division below never divides by zero; when mx is 255, a red of 255 maps to (1 −
            // 0.485) / 0.229 ≈ 2.25.
            foreach (var c in px) mx = Math.Max(mx, Math.Max(c.Red, Math.Max(c.Green, c.Blue)));
            var tensor = new DenseTensor<float>(new[] { 1, 3, S, S });
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    var c = px[y * S + x];
                    tensor[0, 0, y, x] = (c.Red / mx - Mean[0]) / Std[0];
                    tensor[0, 1, y, x] = (c.Green / mx - Mean[1]) / Std[1];
                    tensor[0, 2, y, x] = (c.Blue / mx - Mean[2]) / Std[2];
                }
            var inputName = sess.InputMetadata.Keys.First();
            using var results = sess.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, tensor) });
            var outT = results.First().AsTensor<float>();

            // D0 normalize
            float min = float.MaxValue, max = float.MinValue;
            // The minimum and maximum over the whole output stretch the first S×S values linearly
            // to 0–255; with min −2 and max 6, the value 2 becomes 4/8·255 ≈ 127.
            for (int i = 0; i < outT.Length; i++) { float v = outT.GetValue(i); if (v < min) min = v; if (v > max) max = v; }
            float rng = Math.Max(1e-6f, max - min);
            using var gray = new SKBitmap(S, S, SKColorType.Gray8, SKAlphaType.Opaque);
            var gp = new byte[S * S];
            for (int i = 0; i < gp.Length; i++) gp[i] = (byte)Math.Clamp((int)((outT.GetValue(i) - min) / rng * 255f), 0, 255);
            Marshal.Copy(gp, 0, gray.GetPixels(), gp.Length);

            // Orijinal boyuta resize + orijinal renkleri beyaz arkaplan üstüne harman: out = c*m + 255*(1-m)
            using var maskS = gray.Resize(new SKImageInfo(ow, oh, SKColorType.Gray8, SKAlphaType.Opaque), SKFilterQuality.Medium);
            if (maskS == null) return photo;
            var opx = orig.Pixels;
            var outPx = new SKColor[ow * oh];
            for (int y = 0; y < oh; y++)
                for (int x = 0; x < ow; x++)
                {
                    var c = opx[y * ow + x];
                    float a = maskS.GetPixel(x, y).Red / 255f;
                    // With a red of 100 and a mask byte of 128 (a ≈ 0.502), the result is
                    // 100·0.502 + 255·0.498 ≈ 177, so pixels with a low mask value fade toward
                    // white.
                    byte r = (byte)(c.Red * a + 255f * (1f - a)), g = (byte)(c.Green * a + 255f * (1f - a)), b = (byte)(c.Blue * a + 255f * (1f - a));
                    outPx[y * ow + x] = new SKColor(r, g, b, 255);
                }
            using var outBmp = new SKBitmap(ow, oh, SKColorType.Rgba8888, SKAlphaType.Opaque);
            outBmp.Pixels = outPx;
            using var img = SKImage.FromBitmap(outBmp);
            using var data = img.Encode(SKEncodedImageFormat.Png, 95);
            return data.ToArray();
        }
        catch { return photo; }
    }

    /// <summary>Uzun kenar maxSide'ı aşarsa orantılı küçültme; değilse src.Copy().</summary>
    private static SKBitmap Downscale(SKBitmap src, int maxSide)
    {
        int w = src.Width, h = src.Height;
        int longSide = Math.Max(w, h);
        if (longSide <= maxSide) return src.Copy();
        // Both sides are scaled by the same factor and kept at one pixel or more; a 1400×1050
        // photo gives a scale of 0.5 and a size of 700×525.
        float scale = (float)maxSide / longSide;
        var newW = Math.Max(1, (int)(w * scale));
        var newH = Math.Max(1, (int)(h * scale));
        return src.Resize(new SKImageInfo(newW, newH, SKColorType.Rgba8888, SKAlphaType.Unpremul), SKFilterQuality.Medium) ?? src.Copy();
    }
}
