/*
 * Tests the image helpers in Blaze.Utilities against a generated noisy two-tone PNG: scaling a
 * large file down to a JPEG under a byte limit, returning a small file untouched, picking a JPEG
 * quality whose encoding falls in a size window, and shrinking by an integer ratio. Each test
 * writes its own PNG into a fresh temp folder through makePng. Images are compared by raw 32-bit
 * ARGB pixels read through pixels, not by encoded bytes. A last test checks that the
 * DontDestroyOnLoad component moves its GameObject into the scene of that name.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Blaze.Utilities;
using Xunit;

public class CompressImageTests
{
    // 400x300: a reddish top half over a bluish bottom half, noisy enough for a large PNG.
    private static string makePng()
    {
        // The fixed seed gives the same noise in every run, so the file size, and the scale
        // derived from it, repeat.
        var random = new Random(1);
        string path = Path.Combine(UpdaterTests.TempFolder(), "image.png");
        using (var bitmap = new Bitmap(400, 300))
        {
            for (int y = 0; y < 300; y++)
            {
                for (int x = 0; x < 400; x++)
                {
                    // Noise of 0 to 59 keeps the top half's red channel in 195 to 254 and its
                    // other channels under 60, and the reverse for blue below; the colour
                    // thresholds in the scaling test rely on this margin.
                    int noise = random.Next(60);
                    bitmap.SetPixel(x, y, y < 150 ? System.Drawing.Color.FromArgb(195 + noise, noise, noise) : System.Drawing.Color.FromArgb(noise, noise, 195 + noise));
                }
            }
            bitmap.Save(path, ImageFormat.Png);
        }
        return path;
    }

    [Fact]
    public void ComPressPicturePathScalesALargeFileToJpeg()
    {
        string path = makePng();
        int size = (int)new FileInfo(path).Length;
        // size / 4 is integer division before the cast, so ratio is 0.25 or just under; a
        // 400001-byte file gives 100000/400001 ≈ 0.2499994, and the expected size truncates to
        // 99x74 rather than 100x75.
        float ratio = (float)(size / 4) / size;

        // The limit is a quarter of the file's length, so the file is over it.
        using (var image = new Bitmap(new MemoryStream(CompressImage.ComPressPicture_Path(path, size / 4))))
        {
            Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
            Assert.Equal(new Size((int)(400 * ratio), (int)(300 * ratio)), image.Size);
            // After lossy encoding the top must stay red-dominant and the bottom blue-dominant,
            // which shows the whole image was scaled rather than cropped or flipped.
            Assert.True(image.GetPixel(2, 2).R > 150 && image.GetPixel(2, 2).B < 100);
            Assert.True(image.GetPixel(2, image.Height - 3).B > 150 && image.GetPixel(2, image.Height - 3).R < 100);
        }
    }

    [Fact]
    public void ComPressPicturePathReturnsAFileOfAtMostLenUnchanged()
    {
        string path = makePng();
        // A limit equal to the file's length counts as small enough: the exact file bytes come
        // back, not a re-encoding.
        Assert.Equal(File.ReadAllBytes(path), CompressImage.ComPressPicture_Path(path, (int)new FileInfo(path).Length));
    }

    [Fact]
    public void ZipImageFitsTheWindowUnderTheTargetOrKeepsASmallerImage()
    {
        string path = makePng();
        using (Image image = Image.FromFile(path))
        {
            // The search starts from the file's size, as a caller that has it passes it.
            Image zipped = CompressImage.ZipImage(image, ImageFormat.Jpeg, 40, new FileInfo(path).Length);
            // Encodes at every JPEG quality from 0 to 100 and keeps those between 40*1024-10240
            // and 40*1024 bytes, that is 30 to 40 KiB; the zipped image has to match the pixels of
            // one of them.
            var inWindow = Enumerable.Range(0, 101).Select(q => encode(image, q)).Where(b => b.Length >= 40 * 1024 - 10240 && b.Length <= 40 * 1024);
            Assert.Contains(inWindow, b => pixels(Image.FromStream(new MemoryStream(b))).SequenceEqual(pixels(zipped)));

            // On the scale of the window above, 1024 stands for 1 MiB; with PNG the test expects
            // the original pixels back unchanged.
            Image kept = CompressImage.ZipImage(image, ImageFormat.Png, 1024);
            Assert.Equal(pixels(image), pixels(kept));
        }
    }

    [Fact]
    public void CompressBitmapDividesWidthAndHeightByTheRatio()
    {
        string path = makePng();
        // Ratio 4 takes 400x300 to 100x75, and the returned bytes decode as BMP.
        using (var image = Image.FromStream(new MemoryStream(CompressImage.Compress_Bitmap_GetBytes(path, 4))))
        {
            Assert.Equal(ImageFormat.Bmp, image.RawFormat);
            Assert.Equal(new Size(100, 75), image.Size);
        }
        // Appending to the source path keeps the saved file in the test's own temp folder.
        string saved = path + ".saved.png";
        CompressImage.Compress_Bitmap_Save(path, 4, saved);
        using (var image = Image.FromFile(saved))
        {
            Assert.Equal(new Size(100, 75), image.Size);
        }
    }

    [Fact]
    public void DontDestroyOnLoadKeepsItsGameObjectWhenItWakes()
    {
        var root = new UnityEngine.GameObject("Root");
        root.AddComponent<DontDestroyOnLoad>();
        // No frame is run before the check, so adding the component alone has to move the object.
        Assert.Equal("DontDestroyOnLoad", root.scene.name);
    }

    private static byte[] encode(Image image, long quality)
    {
        // The system's JPEG encoder with an explicit quality, to rebuild the candidates ZipImage
        // can choose from.
        ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
        var stream = new MemoryStream();
        image.Save(stream, codec, parameters);
        return stream.ToArray();
    }

    private static int[] pixels(Image image)
    {
        using (var bitmap = new Bitmap(image))
        {
            var result = new int[bitmap.Width * bitmap.Height];
            // Locking as Format32bppArgb converts any source format to one int per pixel, and at 4
            // bytes per pixel rows have no padding, so one Marshal.Copy of Width*Height ints reads
            // the whole image.
            BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(data.Scan0, result, 0, result.Length);
            bitmap.UnlockBits(data);
            return result;
        }
    }
}
