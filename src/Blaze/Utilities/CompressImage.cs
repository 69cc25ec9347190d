/*
 * Shrinks images in two independent ways. The Unity path reads a file's bytes and, when they
 * exceed a byte limit, loads them into a texture, resamples it bilinearly to a smaller size and
 * re-encodes it as JPG. The System.Drawing path either searches for an encoder quality that brings
 * an encoded image into a window just below a target size in KB, or redraws a file at its width
 * and height divided by an integer and returns BMP bytes or saves it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using UnityEngine;

namespace Blaze.Utilities
{
    /// <summary>
    /// 图片压缩，源码
    /// </summary>
    public static class CompressImage
    {
        /// <summary>
        /// Each side is scaled by len / file length, so the pixel count falls by that ratio
        /// squared; e.g. an 800x600 file of 400000 bytes with len 100000 gives ratio 0.25 and a
        /// 200x150 JPG. Files at or under len come back unchanged.
        /// </summary>
        public static byte[] ComPressPicture_Path(string path, int len)
        {
            //将图片读取为二进制
            byte[] bytes = System.IO.File.ReadAllBytes(path);
            if (bytes.Length > len)
            {
                return CompressPicture(bytes, (float)len / bytes.Length);
            }
            else
            {
                return bytes;
            }
        }
        /// <summary>
        /// 获取压缩的二进制数据
        /// </summary>
        /// <param name="FileData">图片二进制</param>
        /// <param name="ratio">缩小比率</param>
        /// <returns></returns>
        public static byte[] CompressPicture(byte[] FileData, float ratio)
        {
            // The zero size is only a starting point; LoadImage replaces the texture's size and
            // contents with the decoded image.
            Texture2D t = new Texture2D(0, 0, TextureFormat.RGB24, true);
            t.LoadImage(FileData);

            //根据原图大小创建一个高宽一定比率的一张新的纹理Texture2D
            Texture2D t1 = ScaleTexture(t, (int)(t.width * ratio), (int)(t.height * ratio));

            //将图片压缩为二进制数据
            byte[] b = t1.EncodeToJPG();
            // Both textures are released once the JPG bytes exist, since neither is returned.
            UnityEngine.Object.Destroy(t);
            UnityEngine.Object.Destroy(t1);
            return b;
        }


        private static Texture2D ScaleTexture(Texture2D source, int targetWidth, int targetHeight)
        {

            UnityEngine.Debug.Log("-->创建缓存图片的尺寸" + targetWidth + "-" + targetHeight + "-" + source.format);
            Texture2D result = new Texture2D(targetWidth, targetHeight, source.format, true);
            UnityEngine.Color[] rpixels = result.GetPixels(0);
            UnityEngine.Debug.Log("-->取得像素长度" + rpixels.Length);
            // incX reduces to 1 / targetWidth and incY to 1 / targetHeight, the UV step between
            // output pixels.
            float incX = (1.0f / source.width) * ((float)source.width / targetWidth);
            float incY = (1.0f / source.height) * ((float)source.height / targetHeight);

            UnityEngine.Debug.Log("-->算出新图宽高" + incX + "-" + incY);

            for (int px = 0; px < rpixels.Length; px++)
            {
                // The flat index splits into column px % targetWidth and row floor(px /
                // targetWidth); with targetWidth 200, px 250 samples u = 50/200 = 0.25 on row 1, v
                // = 1/targetHeight.
                rpixels[px] = source.GetPixelBilinear(incX * ((float)px % targetWidth), incY * UnityEngine.Mathf.Floor(px / targetWidth));
            }
            result.SetPixels(rpixels, 0);
            result.Apply();
            return result;
        }



        /// <summary>
        /// 图片压缩方法
        /// </summary>
        /// <param name="img">原始图片</param>
        /// <param name="format">指定格式</param>
        /// <param name="targetLen">压缩图片大小（KB）</param>
        /// <param name="srcLen">原始图片大小</param>
        /// <returns>压缩后图片</returns>
        public static Image ZipImage(Image img, System.Drawing.Imaging.ImageFormat format, long targetLen, long srcLen = 0L)
        {

            MemoryStream ms = new MemoryStream();
            // A srcLen of 0 means unknown, so the image is encoded once in the requested format to
            // measure it.
            if (srcLen == 0L)
            {
                img.Save(ms, format);
                srcLen = ms.Length;
            }
            //如果当前图片参数 占用大小小于要压缩的大小则直接返回原图
            targetLen *= 1024;
            // After the multiply above targetLen is in bytes; if it already exceeds the source
            // size, the image is just re-encoded in the requested format and returned.
            if (targetLen > srcLen)
            {
                Debug.Log("-->目标高于原图大小");
                ms.SetLength(0);    //实测下面这代码会导致下面的img出错，所以这里要先清空
                ms.Position = 0;    //方便下面的数据会从初始位置赋入再次循环入ms
                img.Save(ms, format);//用原始的MemoryStream把原始图片数据转化为byte赋值给ms
                return System.Drawing.Image.FromStream(ms);
            }
            // Any result from avgByte to targetLen, a 10240-byte window, ends the search below.
            long avgByte = targetLen - 10240;//10KB内是正常误差，为了dpi小于72

            //最大误差 = 一次循环压缩百分比;获取大概要除以一次的大小
            long percent = (long)Math.Floor(100d * targetLen / srcLen);

            System.Drawing.Imaging.EncoderParameters eps = new System.Drawing.Imaging.EncoderParameters(1);
            System.Drawing.Imaging.ImageCodecInfo ici = null;
            foreach (var codec in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders())
            {
                if (codec.FormatID == format.Guid)
                {
                    ici = codec;
                    break;
                }
            }
            // Quality is searched over [percent, 100]; e.g. srcLen 512000 and a 200 KB target give
            // targetLen 204800, percent 40, first quality 70, and an accepted size of 194560 to
            // 204800 bytes.
            long startIndex = percent;
            long endIndex = 100;
            long search = (startIndex + endIndex) / 2;
            while (true)
            {
                eps.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, search);
                ms.SetLength(0);
                ms.Position = 0;// 写入前将位置设置为0 以防前面拿过MS数据会有干扰
                img.Save(ms, ici, eps);

                //  是否符合精度/不不可以再缩小了
                if ((ms.Length >= avgByte && ms.Length <= targetLen) || startIndex >= endIndex)
                {
                    break;
                }
                // Too small means quality can rise, so the lower bound moves up; too large lowers
                // the upper bound.
                if (ms.Length < avgByte)
                {
                    startIndex = search;
                }
                else
                {
                    endIndex = search;
                }
                long pauseValue = (startIndex + endIndex) / 2;
                // Once the bounds are adjacent the midpoint repeats, so the loop ends with the
                // last encoding even if it lies outside the window.
                if (pauseValue == search)
                {
                    break;
                }
                else
                {
                    search = pauseValue;
                }
            }
            // ms stays open because an Image built by FromStream needs its stream for its whole
            // lifetime.
            return System.Drawing.Image.FromStream(ms);
        }

        private static System.Drawing.Imaging.ImageFormat GetImageFormat(Image img)
        {
            // Maps RawFormat to one of four ImageFormat values; any other format falls back to
            // Jpeg.
            if (img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Jpeg))
            {
                return System.Drawing.Imaging.ImageFormat.Jpeg;
            }
            if (img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Gif))
            {
                return System.Drawing.Imaging.ImageFormat.Gif;
            }
            if (img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Png))
            {
                return System.Drawing.Imaging.ImageFormat.Png;
            }
            if (img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Bmp))
            {
                return System.Drawing.Imaging.ImageFormat.Bmp;
            }
            return System.Drawing.Imaging.ImageFormat.Jpeg;
        }

        /// <summary>
        /// 压缩图片并返回字节数组
        /// </summary>
        /// <param name="path">图片地址</param>
        /// <param name="ratio">压缩图片大小比例</param>
        /// <returns></returns>
        public static byte[] Compress_Bitmap_GetBytes(string path, int ratio)
        {
            UnityEngine.Debug.Log("-->是否能拿到路径拉" + path + ratio);
            MemoryStream ms = new MemoryStream();
            Image newImg;
            ImpCompross(path, ratio, out newImg);
            // The resized bitmap is encoded as BMP, and the stream is rewound before its bytes are
            // copied out.
            newImg.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
            newImg.Dispose();
            ms.Seek(0, SeekOrigin.Begin);
            byte[] data = new Byte[ms.Length];
            ms.Read(data, 0, data.Length);
            ms.Dispose();
            return data;
        }

        //保存压缩后的图片
        public static void Compress_Bitmap_Save(string startpath, int ratio, string savepath)
        {
            Image newImg;
            ImpCompross(startpath, ratio, out newImg);
            newImg.Save(savepath);
            newImg.Dispose();
        }

        private static void ImpCompross(string path, int ratio, out Image targetImg)
        {
            Image startImg = Image.FromFile(path);

            // ratio is an integer divisor, not a fraction: 1000x750 with ratio 3 gives 333x250
            // after truncation, and ratio 0 throws DivideByZeroException.
            int toWidth = startImg.Width / ratio;
            int toHeight = startImg.Height / ratio;
            UnityEngine.Debug.Log("-->查看宽高" + toWidth + "-" + toHeight);
            targetImg = new Bitmap(toWidth, toHeight);
            using (System.Drawing.Graphics o = System.Drawing.Graphics.FromImage(targetImg))
            {
                //对原图进行缩放操作
                o.SmoothingMode = SmoothingMode.HighQuality;
                o.InterpolationMode = InterpolationMode.HighQualityBicubic;
                o.CompositingQuality = CompositingQuality.HighQuality;
                o.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Drawing the whole source rectangle into the smaller target rectangle does the
                // scaling, using the high-quality settings above.
                o.DrawImage(startImg, new Rectangle(0, 0, toWidth, toHeight), new Rectangle(0, 0, startImg.Width, startImg.Height), GraphicsUnit.Pixel);
                o.Dispose();
            }
            // Disposing the source releases the file that Image.FromFile keeps locked.
            startImg.Dispose();
        }
    }
}
