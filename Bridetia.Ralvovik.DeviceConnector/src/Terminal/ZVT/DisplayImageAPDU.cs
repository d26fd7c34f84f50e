/*
 * Builds a request that carries an image to the terminal: class 0x06 with instruction 0xDC or 0xF0
 * depending on withSignature. It has one-byte or four-byte binary fields for id, size, type,
 * encoding, chunking and display time, plus the image bytes themselves. The setters only store
 * values. Build appends every set field, then wraps the image as a hex string in a TLV container
 * under tag 1C before APDU.Build adds the header. The constructor also marks the expected final
 * reply as PositiveACK.
 */
using Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT.TLV;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    public class DisplayImageAPDU : APDU
    {
        public Dictionary<string, Bitmap> Bitmaps = new()
        {
            ["image-count"] = new(0x76, 1, VarEncoding.BINARY),
            ["image-id"] = new(0x70, 4, VarEncoding.BINARY),
            ["display-duration"] = new(0xF0, 1, VarEncoding.BINARY),
            ["image-mime"] = new(0x72, 1, VarEncoding.BINARY),
            ["image-encoding"] = new(0x73, 1, VarEncoding.BINARY),
            ["chunk-index"] = new(0x75, 1, VarEncoding.BINARY),
            ["chunk-count"] = new(0x74, 1, VarEncoding.BINARY),
            ["image-size"] = new(0x71, 4, VarEncoding.BINARY),
        };

        private string _imageData = null;
        private byte[] _imageArray = null;

        public DisplayImageAPDU(bool withSignature)
        {
            if (withSignature)
            {
                SetClass(0x06);
                SetInstr(0xDC);
            }
            else
            {
                SetClass(0x06);
                SetInstr(0xF0);
            }
            FinalResponse = CommandType.PositiveACK;
            UseCompletionTimeoutForReceive = true;
        }

        public void SetDisplayDuration(int seconds)
        {
            // The cast keeps only the low eight bits, so 300 seconds is sent as 44; the same holds
            // for the other one-byte setters.
            Bitmaps["display-duration"].SetData((byte)seconds);
        }

        public void SetImageId(int id)
        {
            Bitmaps["image-id"].SetData(Utilities.GetBytesLSBLast(id).ToList());
        }

        public void SetImageSize(int size)
        {
            Bitmaps["image-size"].SetData(Utilities.GetBytesLSBLast(size).ToList());
        }

        public void SetImageMime(int mime)
        {
            Bitmaps["image-mime"].SetData((byte)mime);
        }
        public void SetImageEncoding(int encoding)
        {
            Bitmaps["image-encoding"].SetData((byte)encoding);
        }

        public void SetChunkCount(int count)
        {
            Bitmaps["chunk-count"].SetData((byte)count);
        }
        public void SetChunkIndex(int index)
        {
            Bitmaps["chunk-index"].SetData((byte)index);
        }
        public void SetImageCount(int count)
        {
            Bitmaps["image-count"].SetData((byte)count);
        }

        public void SetImageData(string imageData)
        {
            // Characters outside ASCII become '?' under Encoding.ASCII.
            _imageArray = Encoding.ASCII.GetBytes(imageData);
        }

        public void SetImageData(byte[] imageData)
        {
            // Copying keeps later changes to the caller's array out of the frame.
            _imageArray = new byte[imageData.Length];
            Array.Copy(imageData, _imageArray, imageData.Length);
        }

        protected override bool Build()
        {
            foreach(var bitmap in Bitmaps)
            {
                if (bitmap.Value.isSet)
                {
                    DataBlock.AddRange(bitmap.Value.GetBytes());
                }
            }

            if (_imageArray != null && _imageArray.Length > 0)
            {
                // BitConverter.ToString gives dash-separated hex such as "89-50", and removing the
                // dashes yields "8950", the form passed to AddPrimitive. A null or empty image
                // adds no container.
                var image = BitConverter.ToString(_imageArray);
                TLVContainer container = new TLVContainer();
                container.AddPrimitive("1C", image.Replace("-", ""));
                DataBlock.AddRange(container.GetBytes());
            }

            return base.Build();
        }
    }
}
