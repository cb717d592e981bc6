/*
 * Checks the rules signing depends on: resolving the signature rectangle, the text drawn in the
 * visible box, and whitening a photo's background with a segmentation mask. The appearance test
 * signs through a real PKCS#11 driver and reads the result back with pdftotext. IdentityModel
 * hand-encodes a minimal ONNX model, so the red channel of the input becomes the mask.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using SkiaSharp;
using WeldaLio.Agent.Services;
using WeldaLio.Shared.DTOs;
using static WeldaLio.Agent.Tests.AgentEnv;

namespace WeldaLio.Agent.Tests;

/// <summary>İşlerin dayandığı kurallar: göreli dikdörtgen, görünür kutunun metni, fotoğraf maskesi.</summary>
[Collection("agent")]
public class SigningRuleTests
{
    [Fact]
    public void Relative_rectangles_scale_to_the_page_and_absolute_ones_pass_through()
    {
        // Relative values are fractions of the page: 396/0.5 gives a width of 792 and 153/0.25 a
        // height of 612, so w = 0.25·792 = 198 and h = 0.1·612 = 61.2.
        var relative = new SignPdfCommand(Guid.Empty, Guid.Empty, "", 9, 0.5f, 0.25f, 0.25f, 0.1f, Relative: true);
        var r = PdfSigningService.ResolveRect(BlankPdf(), relative);
        Assert.Equal([396f, 153f, 198f, 61.2f], [r.GetLeft(), r.GetBottom(), r.GetWidth(), r.GetHeight()], new Near());
        var a = PdfSigningService.ResolveRect(BlankPdf(), relative with { Relative = false });
        Assert.Equal([0.5f, 0.25f, 0.25f, 0.1f], [a.GetLeft(), a.GetBottom(), a.GetWidth(), a.GetHeight()], new Near());
    }

    /// <summary>
    /// GetHashCode returns a constant so that all values share one bucket and comparison always
    /// falls through to the tolerant Equals.
    /// </summary>
    sealed class Near : IEqualityComparer<float>
    {
        public bool Equals(float x, float y) => Math.Abs(x - y) < 0.01f;
        public int GetHashCode(float f) => 0;
    }

    [Fact]
    public void Appearance_shows_the_top_text_over_the_name_formatted_in_Turkish()
    {
        // The PKCS#11 driver path comes from the environment, and the test cannot run without it.
        var driver = Environment.GetEnvironmentVariable("OTO_PKCS11_DRIVER")!;
        var chain = PdfSigningService.ChainFromDer(PdfSigningService.GetCertChainForRemote(driver).ChainDer);
        var signer = new RemoteExternalSignature(m => PdfSigningService.SignMessageForRemote(driver, Pin, m));
        var service = new PdfSigningService(NullLogger<PdfSigningService>.Instance);
        string Box(string name, SignatureAppearance? ap) => Poppler("pdftotext",
            service.SignPdfRemote(BlankPdf(), chain, signer, new SignPdfCommand(Guid.NewGuid(), Guid.Empty, "", 1, 50, 50, 300, 80, Appearance: ap), name));

        var text = Box("ilker ali işık", null);
        Assert.Contains("Dijital olarak imzalayan", text);
        // The default box puts the fixed top line over the name, with the name title-cased and the
        // surname in upper case by Turkish rules, so "ı" becomes "I" and "i" becomes "İ".
        Assert.Contains("İlker Ali İŞIK", text);
        // An empty TopText removes the top line; a one-word name is fully upper-cased.
        text = Box("ayşe", new SignatureAppearance(TopText: ""));
        Assert.Contains("AYŞE", text);
        Assert.DoesNotContain("Dijital", text);
        Assert.Contains("İmzalayan\nilker işık", Box("ilker işık", new SignatureAppearance("İmzalayan", 10f, true, false, false)));
    }

    [Fact]
    public void Photo_background_is_blended_to_white_by_the_model_mask()
    {
        // The left half is red and the right half is blue, so under the identity model red pixels
        // get a full mask and are kept, while blue ones get zero and turn white.
        using var bmp = new SKBitmap(100, 100);
        using (var c = new SKCanvas(bmp))
        {
            c.Clear(SKColors.Blue);
            c.DrawRect(0, 0, 50, 100, new SKPaint { Color = SKColors.Red });
        }
        using var png = SKImage.FromBitmap(bmp).Encode(SKEncodedImageFormat.Png, 100);
        using var result = SKBitmap.Decode(PhotoCutout.WhitenBackground(png.ToArray()));
        Assert.Equal(SKColors.White, result.GetPixel(90, 50));
        var kept = result.GetPixel(10, 50);
        Assert.True(kept.Red > 200 && kept.Green < 60, kept.ToString());
    }

    /// <summary>
    /// Testin kendi yazdığı küçük ONNX modeli (girdiyi aynen veren Identity): ilk kanal, yani kırmızı, maske olur.
    /// AgentEnv, PhotoCutout ilk çağrılmadan önce Assets/u2netp.onnx olarak yazar.
    /// </summary>
    public static byte[] IdentityModel()
    {
        // Protobuf base-128 varint, low 7 bits first with a continuation bit; for example, 300
        // encodes as 0xAC 0x02.
        static byte[] Varint(long v) { var b = new List<byte>(); for (; v > 0x7F; v >>= 7) b.Add((byte)(v | 0x80)); b.Add((byte)v); return [.. b]; }
        // Tag = field<<3 | wire type; F writes a length-delimited field (type 2) and V writes a
        // varint field (type 0).
        static byte[] F(int field, byte[] body) => [(byte)(field << 3 | 2), .. Varint(body.Length), .. body];
        static byte[] V(int field, long v) => [(byte)(field << 3), .. Varint(v)];
        static byte[] S(int field, string s) => F(field, Encoding.UTF8.GetBytes(s));
        // TypeProto.tensor_type with elem_type 1, which is FLOAT.
        byte[] floatTensor = F(1, V(1, 1));
        // GraphProto: one Identity node from x to y, graph name, input (field 11) and output
        // (field 12) value infos.
        byte[] graph = [.. F(1, [.. S(1, "x"), .. S(2, "y"), .. S(4, "Identity")]), .. S(2, "g"),
            .. F(11, [.. S(1, "x"), .. F(2, floatTensor)]), .. F(12, [.. S(1, "y"), .. F(2, floatTensor)])];
        // ModelProto: ir_version 7, the graph in field 7, and opset_import version 13.
        return [.. V(1, 7), .. F(7, graph), .. F(8, V(2, 13))];
    }
}
