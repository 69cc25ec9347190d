/*
 * Blurs an image in place, one colour channel at a time: a horizontal pass over every row, then a
 * vertical pass over every column. Each line is blurred by blurLine with running sums, so each
 * pixel costs the same work whatever the radius. The caller fixes the image size and the largest
 * radius at construction. Apply lowers a larger radius to that maximum and does nothing when the
 * radius is below 1. The pixels array is read as width*height values in row-major order.
 */
using UnityEngine;

namespace Blaze.FX
{
    /// <summary>
    /// 栈模糊：先横后纵，每个像素取周围 2*radius+1 个像素的三角加权平均（权重 1..radius+1..1），边缘取边界像素。
    /// 缓冲在构造时按 maxRadius 分配，Apply 不再分配内存。Alpha 保持不变。
    /// </summary>
    public class StackBlur
    {
        private readonly int mWidth;
        private readonly int mHeight;
        private readonly int mMaxRadius;
        /// <summary>
        /// Ring buffer of the 2*radius+1 channel values in the current window, sized for the
        /// largest radius so any smaller one fits.
        /// </summary>
        private readonly int[] mStack;

        public StackBlur(int width, int height, int maxRadius)
        {
            mWidth = width;
            mHeight = height;
            mMaxRadius = maxRadius;
            mStack = new int[2 * maxRadius + 1];
        }

        public void Apply(Color32[] pixels, int radius)
        {
            if (radius > mMaxRadius)
            {
                radius = mMaxRadius;
            }
            if (radius < 1)
            {
                return;
            }
            for (int channel = 0; channel < 3; channel++)
            {
                for (int y = 0; y < mHeight; y++)
                {
                    blurLine(pixels, y * mWidth, 1, mWidth, radius, channel);
                }
                for (int x = 0; x < mWidth; x++)
                {
                    blurLine(pixels, x, mWidth, mHeight, radius, channel);
                }
            }
        }

        // One channel of count pixels from start, step apart, in place. The stack holds the
        // pixels from x - radius to x + radius; sumOut sums its left half with x, sumIn its right.
        private void blurLine(Color32[] pixels, int start, int step, int count, int radius, int channel)
        {
            int size = 2 * radius + 1;
            // The triangle weights 1..radius+1..1 add up to (radius+1)^2; with radius 2 they are
            // 1, 2, 3, 2, 1, summing to 9.
            int divisor = (radius + 1) * (radius + 1);
            int sum = 0;
            int sumIn = 0;
            int sumOut = 0;
            for (int i = 0; i < size; i++)
            {
                int offset = i - radius;
                // The window is primed around x = 0; positions before the line's start clamp to
                // its first pixel.
                int value = get(pixels[start + clamp(offset, count) * step], channel);
                mStack[i] = value;
                sum += value * (radius + 1 - System.Math.Abs(offset));
                // The centre pixel (offset 0) counts in sumOut, which holds x itself.
                if (offset > 0)
                {
                    sumIn += value;
                }
                else
                {
                    sumOut += value;
                }
            }
            int head = 0;
            for (int x = 0; x < count; x++)
            {
                int index = start + x * step;
                // Adding divisor / 2 before dividing rounds to nearest: sum 14 with divisor 9
                // gives (14 + 4) / 9 = 2, where plain division gives 1.
                pixels[index] = set(pixels[index], channel, (sum + divisor / 2) / divisor);
                // Slide right: the leftmost pixel leaves, x + radius + 1 enters.
                sum -= sumOut;
                // The subtraction above lowered the weight of each pixel from x - radius to x by
                // one. That drops the leaving pixel, mStack[head], to weight 0, so it leaves
                // sumOut and its slot takes the entering pixel.
                sumOut -= mStack[head];
                // The entering pixel lies ahead of x, so the unblurred value is read; older values
                // come from mStack, not from the array being overwritten.
                int entering = get(pixels[start + clamp(x + radius + 1, count) * step], channel);
                mStack[head] = entering;
                head = (head + 1) % size;
                sumIn += entering;
                // Each pixel from x + 1 to x + radius + 1 gains one weight, the entering one going
                // from 0 to 1.
                sum += sumIn;
                // Pixel x + 1 moves from the right half to the left.
                int middle = mStack[(head + radius) % size];
                sumOut += middle;
                sumIn -= middle;
            }
        }

        private static int clamp(int i, int count)
        {
            return i < 0 ? 0 : i >= count ? count - 1 : i;
        }

        private static int get(Color32 pixel, int channel)
        {
            // Any channel other than 0 or 1 reads blue; Apply passes only 0, 1 and 2.
            return channel == 0 ? pixel.r : channel == 1 ? pixel.g : pixel.b;
        }

        private static Color32 set(Color32 pixel, int channel, int value)
        {
            if (channel == 0)
            {
                pixel.r = (byte)value;
            }
            else if (channel == 1)
            {
                pixel.g = (byte)value;
            }
            else
            {
                pixel.b = (byte)value;
            }
            return pixel;
        }
    }
}
