/*
 * Defines the isolation levels an add-in can be loaded at, and a wrapper that carries an image
 * through the Blur serializer as JPEG-encoded bytes.
 */
using System;
using GARSALIA.Core;
using System.Drawing;

namespace GARSALIA.Instruments.AddInFramework
{
    /// <summary>
    /// Unset is the default value; LoadInstrumentAddIn handles it like any unrecognized level,
    /// returning default(T) with success false.
    /// </summary>
    public enum MafIsolation
    {
        Unset   = 0,
        None    = 1,
        AppDomain = 2,
        Process  = 3,
    }

    [Serializable, Blur("ImageTransferWrapper", 0)]
    public class ImageTransferWrapper : IBlurSerializable
    {
        private byte[] _bytes;

        public void Serialize(BlurSerializer s)
        {
            s.Write(_bytes);
        }

        /// <summary>
        /// Deserialization constructor; it reads back the byte array that Serialize wrote.
        /// </summary>
        protected ImageTransferWrapper(BlurSerializer s)
        {
            _bytes = s.ReadArray<byte>();
        }

        public ImageTransferWrapper(Image img)
        {
            if (img == null)
                throw new ArgumentNullException(nameof(img));

            using (var ms = new System.IO.MemoryStream())
            {
                // Re-encoding as JPEG is lossy, so ToImage gives back a JPEG approximation, not
                // the original pixels or format.
                img.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                _bytes = ms.ToArray();
            }
        }

        public Image ToImage()
        {
            return Image.FromStream(new System.IO.MemoryStream(_bytes));
        }
    }
}
