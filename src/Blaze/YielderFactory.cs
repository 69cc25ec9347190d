/*
 * Hands out the single WaitForEndOfFrame made at type initialization; every caller gets the same
 * instance.
 */
using UnityEngine;

namespace Blaze
{
    /// <summary>
    /// 共享的 yield 指令，yield 时不分配内存
    /// </summary>
    public static class YielderFactory
    {
        private static readonly WaitForEndOfFrame mWaitForEndOfFrame = new WaitForEndOfFrame();

        public static WaitForEndOfFrame WaitForEndOfFrame()
        {
            return mWaitForEndOfFrame;
        }
    }
}
