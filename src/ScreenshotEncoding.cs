/*
 * Encodes a frame as a PNG with no alpha channel by copying its pixels into a temporary RGB24
 * texture, then destroys that texture.
 */
using System;
using UnityEngine;

namespace ValheimPhotoMode
{
    internal static class ScreenshotEncoding
    {
        internal static byte[] EncodeOpaquePng(Texture2D frame)
        {
            if (!frame) throw new ArgumentNullException(nameof(frame));

            var opaque = new Texture2D(frame.width, frame.height, TextureFormat.RGB24, false);
            try
            {
                // Copying into RGB24 drops the alpha channel.
                opaque.SetPixels32(frame.GetPixels32());
                opaque.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                return opaque.EncodeToPNG();
            }
            finally
            {
                // Destroy is meant for play mode, and DestroyImmediate is used outside it.
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(opaque);
                else
                    UnityEngine.Object.DestroyImmediate(opaque);
            }
        }
    }
}
