/*
 * Shows a blurred still of the screen rather than a live blur. After a frame ends it renders every
 * camera in depth order into a reduced-size render texture, reads the result into a Texture2D set
 * as the material's main texture, and keeps an untouched copy of the pixels. A coroutine then
 * checks Strength each frame; only when it changes does it blur a fresh copy with StackBlur, pass
 * it to OnPostProcess and upload it. Enabling again in the same frame as a disable keeps the
 * existing capture, while any other enable hides the mesh, resets Strength to 0 and captures
 * again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Blaze.FX
{
    /// <summary>
    /// 静态模糊特效
    /// 使用截屏来实现，由于需截屏，比较昂贵。
    /// </summary>
    public class ScreenBlurStaticEffect : MonoBehaviour
    {
        private readonly List<Camera> mCameras = new List<Camera>();
        /// <summary>
        /// Frame of the last OnDisable; -1 until the first disable, so no real frame matches it.
        /// </summary>
        private int mDisableAtFrame = -1;
        private Coroutine mCoroutine;
        /// <summary>
        /// Strength of the last upload; -1 forces the next loop pass to blur, since Strength is
        /// compared by exact equality.
        /// </summary>
        private float mLastStrength = -1;
        private bool mIsInitialized;
        private static Logging.Log mLog = LogManager.GetLogger(typeof(ScreenBlurStaticEffect));
        private bool mIsQuit;
        private MeshRenderer mMeshRenderer;

        private StackBlur mStackBlur;

        /// <summary>
        /// 模糊效果材質
        /// </summary>
        public Material Material;

        /// <summary>
        /// mPixels is the capture and is left unchanged; mModifiedPixels is the scratch copy that
        /// is blurred and uploaded, so each strength starts from the original, not from the
        /// previous blur.
        /// </summary>
        private Color32[] mModifiedPixels;
        private Color32[] mPixels;

        private RenderTexture mRenderTexture;
        [Range(0, 20)]
        public int MaxStrength =20;

        /// <summary>
        /// 模糊程度
        /// </summary>
        public float Strength;

        /// <summary>
        /// Fraction of the screen size used for the capture: at 0.125 a 1920x1080 screen is
        /// captured at 240x135.
        /// </summary>
        [Range(0.1F, 1)]
        public float SampleLevel = 0.125F;

        protected bool ShouldApplyEffect
        {
            // False only when OnDisable ran in this same frame after a capture already exists.
            get { return mDisableAtFrame != Time.frameCount || !mIsInitialized; }
        }

        protected Texture2D Texture { get; private set; }

        protected virtual void OnDisable()
        {
            mDisableAtFrame = Time.frameCount;

            if (mIsQuit) return;
            if (mCoroutine == null) return;
            CoroutineManager.Stop(mCoroutine);
        }

        protected virtual void OnEnable()
        {
            if (ShouldApplyEffect)
            {
                // Hidden until the first blurred upload, so the previous texture is not shown
                // before the new capture.
                mMeshRenderer.enabled = false;
                Strength = 0;
            }
            mCoroutine = CoroutineManager.StartNew(applyEffect());
        }

        protected virtual void OnPostProcess(Color32[] pixels)
        {
        }

        /// <summary>
        /// Ascending depth, so higher-depth cameras render later and draw over lower ones, as on
        /// screen.
        /// </summary>
        private static int sortByDepth(Camera a, Camera b)
        {
            if (a.depth - b.depth > 0)
                return 1;
            if (a.depth - b.depth < 0)
                return -1;
            return 0;
        }

        private IEnumerator applyEffect()
        {
            if (ShouldApplyEffect)
            {
                // The capture runs only after this frame's rendering has finished.
                yield return YielderFactory.WaitForEndOfFrame();

                initializeEffect();
            }
            while (true)
            {
                if (mLastStrength == Strength)
                {
                    yield return null;
                    continue;
                }
                // Strength is truncated, so 3.9 blurs like 3.
                Array.Copy(mPixels, mModifiedPixels, mPixels.Length);
                // 增加静态Blur的性能
                mStackBlur.Apply(mModifiedPixels, (int)Strength);
                // The mesh is shown only once a blurred texture is ready.
                mMeshRenderer.enabled = true;
                OnPostProcess(mModifiedPixels);
                Texture.SetPixels32(mModifiedPixels);
                Texture.Apply();
                mLastStrength = Strength;
                yield return null;
            }
        }

        private void Awake()
        {
            mMeshRenderer = GetComponent<MeshRenderer>();
        }

        private void initializeEffect()
        {
            // Truncated: 1366 * 0.125 = 170.75 gives 170.
            int targetWidth = (int)(Screen.width * SampleLevel);
            int targetHeight = (int)(Screen.height * SampleLevel);
            // The texture and the StackBlur tables are built at the size of the capture, and later
            // captures of the same size reuse them.
            if (Texture == null || Texture.width != targetWidth || Texture.height != targetHeight)
            {
                Destroy(Texture);
                Texture = new Texture2D(targetWidth, targetHeight, TextureFormat.RGB24, false);
                //增加预运算，提升效率
                mStackBlur = new StackBlur(Texture.width, Texture.height, MaxStrength);
            
            }

            mCameras.Clear();
            mCameras.AddRange(Camera.allCameras);
            mCameras.Sort(sortByDepth);
            // The temporary render texture is kept across captures and replaced only when the size
            // changes.
            if (mRenderTexture == null || mRenderTexture.width != targetWidth || mRenderTexture.height != targetHeight)
            {
                RenderTexture.ReleaseTemporary(mRenderTexture);
                mRenderTexture = RenderTexture.GetTemporary(targetWidth, targetHeight);
            }
            // ReadPixels reads from the active render texture, so it is set before rendering and
            // cleared after the read.
            RenderTexture.active = mRenderTexture;
            for (int i = 0; i < mCameras.Count; i++)
            {
                Camera cam = mCameras[i];
                cam.targetTexture = mRenderTexture;
                cam.Render();
                // Reset so the camera draws to the screen again.
                cam.targetTexture = null;
            }
            Texture.ReadPixels(new Rect(0, 0, targetWidth, targetHeight), 0, 0, false);
            Texture.Apply();
            RenderTexture.active = null;
            Material.mainTexture = Texture;

            mPixels = Texture.GetPixels32();
            // Reused while the pixel count stays the same.
            if (mModifiedPixels == null || mModifiedPixels.Length != mPixels.Length)
            {
                mModifiedPixels = new Color32[mPixels.Length];
            }
            mIsInitialized = true;
            // A new capture is blurred and shown even at the last strength.
            mLastStrength = -1;
        }

        private void OnApplicationQuit()
        {
            mIsQuit = true;
        }

        private void OnDestroy()
        {
            RenderTexture.ReleaseTemporary(mRenderTexture);
            Destroy(Texture);
        }
    }
}
