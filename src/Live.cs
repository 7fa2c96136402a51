using UnityEngine;
using UnityEngine.Rendering;

namespace KerbalNews
{
    /// <summary>
    /// What the broadcast shows of the flight: the picture of the camera
    /// drawing just now, copied into a texture by a command buffer on that
    /// camera. The texture starts out black.
    /// </summary>
    internal sealed class Live
    {
        /// <summary>
        /// Copies after image effects, so the picture matches what the player sees.
        /// </summary>
        const CameraEvent At = CameraEvent.AfterImageEffects;

        RenderTexture picture;
        CommandBuffer grab;
        Camera on;

        public Texture Picture
        {
            // Null while no camera carries the buffer, so callers never show a picture that is not
            // being updated.
            get { return on == null ? null : picture; }
        }

        /// <summary>
        /// Keeps the picture on the camera that is drawing while it is wanted.
        /// Asked every frame - the camera changes when the map or the
        /// internal view opens or closes.
        /// </summary>
        public void Keep(bool want)
        {
            var drawing = want ? Drawing() : null;
            // Unchanged camera means nothing to do; this is called every frame.
            if (drawing == on)
                return;
            // The buffer must come off the old camera before it goes on the new one, or both would
            // copy into the picture.
            Off();
            if (drawing == null)
                return;
            Ready();
            drawing.AddCommandBuffer(At, grab);
            on = drawing;
        }

        /// <summary>
        /// What there is to look at just now: the map's camera, the internal
        /// view's camera, or the flight camera.
        /// </summary>
        static Camera Drawing()
        {
            if (MapView.MapIsEnabled)
                return PlanetariumCamera.Camera;
            var manager = CameraManager.Instance;
            if (manager != null)
            {
                var mode = manager.currentCameraMode;
                if (mode == CameraManager.CameraMode.IVA || mode == CameraManager.CameraMode.Internal)
                    if (InternalCamera.Instance != null)
                    {
                        var looking = InternalCamera.Instance.GetComponent<Camera>();
                        if (looking != null && looking.isActiveAndEnabled)
                            return looking;
                    }
            }
            return FlightCamera.fetch == null ? null : FlightCamera.fetch.mainCamera;
        }

        void Ready()
        {
            // Half screen resolution, at least 64 by 36.
            int width = Mathf.Max(64, Screen.width / 2);
            int height = Mathf.Max(36, Screen.height / 2);
            if (picture != null && (picture.width != width || picture.height != height))
            {
                picture.Release();
                Object.Destroy(picture);
                picture = null;
                // The buffer's blit targets the old texture, so it has to be rebuilt with it.
                if (grab != null)
                {
                    grab.Release();
                    grab = null;
                }
            }
            if (picture == null)
            {
                picture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
                {
                    name = "Kerbal News: the flight",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                picture.Create();
                var saved = RenderTexture.active;
                RenderTexture.active = picture;
                // Clears the new texture to black so no leftover memory shows before the first
                // copy.
                GL.Clear(false, true, Color.black);
                RenderTexture.active = saved;
            }
            if (grab == null)
            {
                grab = new CommandBuffer { name = "Kerbal News: the flight's picture" };
                grab.Blit(BuiltinRenderTextureType.CameraTarget, picture);
            }
        }

        void Off()
        {
            if (on != null && grab != null)
                on.RemoveCommandBuffer(At, grab);
            on = null;
        }

        public void Destroy()
        {
            Off();
            if (grab != null)
            {
                grab.Release();
                grab = null;
            }
            if (picture != null)
            {
                picture.Release();
                Object.Destroy(picture);
                picture = null;
            }
        }
    }
}
