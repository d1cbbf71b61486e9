/*
 * Checks that MiniSession.WriteResultPng writes only PNG data of an accepted size, and only to a
 * .png path, and creates no file when it refuses. All cases write into a fresh temporary folder
 * that the finally block removes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

public sealed class ResultPngTests
{
    /// <summary>
    /// Builds a one-colour PNG of the requested size, so each case controls the header dimensions.
    /// </summary>
    static byte[] Png(int width, int height)
    {
        using (var image = new Bitmap(width, height))
        using (var stream = new MemoryStream())
        {
            using (Graphics graphics = Graphics.FromImage(image)) graphics.Clear(Color.Teal);
            image.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }
    }

    [Fact]
    public void WriteResultPngReencodesAPngAndRefusesAnythingElse()
    {
        string folder = Path.Combine(Path.GetTempPath(), "touhouncm-png-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            string path = Path.Combine(folder, "TouhouNCM-reimu.png");
            MiniSession.WriteResultPng(Png(40, 30), path);
            using (var written = Image.FromFile(path)) { Assert.Equal(40, written.Width); Assert.Equal(ImageFormat.Png.Guid, written.RawFormat.Guid); }

            byte[] jpeg;
            using (var image = new Bitmap(40, 30)) using (var stream = new MemoryStream()) { image.Save(stream, ImageFormat.Jpeg); jpeg = stream.ToArray(); }
            Assert.Equal("只能保存 PNG 结果图片。", Assert.Throws<InvalidOperationException>(() => MiniSession.WriteResultPng(jpeg, Path.Combine(folder, "a.png"))).Message);
            byte[] huge = Png(4, 4);
            // Bytes 16–19 of a PNG hold the big-endian IHDR width, so this declares a width of
            // 0x1388, which is 5000, over 4×4 pixel data.
            huge[16] = 0; huge[17] = 0; huge[18] = 0x13; huge[19] = 0x88;
            Assert.Equal("结果图片尺寸无效。", Assert.Throws<InvalidOperationException>(() => MiniSession.WriteResultPng(huge, Path.Combine(folder, "b.png"))).Message);
            // A valid PNG is still refused when the target path does not end in .png.
            Assert.Throws<InvalidOperationException>(() => MiniSession.WriteResultPng(Png(4, 4), Path.Combine(folder, "c.exe")));
            // Only the first write created a file; every refusal left the folder as it was.
            Assert.Equal(new[] { path }, Directory.GetFiles(folder));
        }
        finally { Directory.Delete(folder, true); }
    }
}
