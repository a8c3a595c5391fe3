/*
 * Holds one image in several forms at once: a scaled System.Drawing image, a WPF BitmapImage
 * thumbnail, an immutable SkiaSharp bitmap and the encoded file bytes. Pictogram records, a file
 * path or in-memory bytes feed the loaders. The file loaders scale the picture, encode it with
 * imgform, take the ID from an MD5 of those bytes or from the caller, and build the thumbnail and
 * Skia bitmap from the same bytes. getSKBitmap fetches pictogram data by ID when no Skia bitmap
 * exists yet, pauses after a miss and stops for good once cantLoadImg is set. imgform must be set
 * before MakeBitmap or imageToByteArray run, because both encode with it.
 */
using ObriZa.Entities;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;
using ObriZa.Diagnostics;
using ObriZa.LocalStorage;
using SkiaSharp;

namespace ObriZa
{
    public class ImageResource
    {
        //Gebruikt door imageobject
        public string uniqueID = "";
        /// <summary>
        /// Scaled working image; only LoadFromFile and LoadFromFileBytes assign it.
        /// </summary>
        public System.Drawing.Image image;
        /// <summary>
        /// Encoding used for the thumbnail and the cached bytes: JPEG unless a loader switches it
        /// to PNG, which happens for ".png" files and for all pictogram data.
        /// </summary>
        public ImageFormat imgform = ImageFormat.Jpeg;
        /// <summary>
        /// Filled only by MakeSKBitmap; callers read it through getSKBitmap.
        /// </summary>
        private SKBitmap? skBitmap;
        public BitmapImage thumb;
        // Set to true when a Pictogram row's blob could not be used
        // (no data, decode failure). Lets getSKBitmap bail
        // immediately instead of retrying on every paint frame.
        public bool cantLoadImg;
        // Normalized image file bytes for direct placement.
        //   See: LoadFromFile (Renderers/ImageResource.cs)
        public byte[] cachedFileBytes;
        // 30-second TTL on missing-blob lookups. A burst of paint
        // frames with the same broken ID would otherwise query
        // the local storage on every frame.
        //   See: getSKBitmap
        private DateTime lastMissingLookup = DateTime.MinValue;

        /// <summary>
        /// Sets the "Pictogram-&lt;Id&gt;" ID that getSKBitmap later parses back. The thumbnail is
        /// built only when Thumb has bytes. When Data is null nothing marks the resource as failed,
        /// so getSKBitmap will later try to fetch the data itself.
        /// </summary>
        public void LoadFromPictogram(Pictogram p)
        {
            imgform = ImageFormat.Png;
            uniqueID = "Pictogram-" + p.Id.ToString();

            if (p.Thumb.Length != 0)
            {
                var streamThumb = new MemoryStream(p.Thumb);
                var imageThumb = System.Drawing.Image.FromStream(streamThumb);
                MakeBitmap(imageThumb);
            }

            if (p.Data != null)
            {
                LoadFromData(p.Data);
            }
        }

        /// <summary>
        /// Returns the cached Skia bitmap, or for a pictogram ID with no bitmap yet queries
        /// PictogramService once. For example, a miss at t=0 makes calls at t=10s return null
        /// without a query, and the next query happens at t=31s.
        /// </summary>
        public SKBitmap? getSKBitmap()
        {
            if (cantLoadImg)
            {
                return null;
            }

            if (skBitmap == null && uniqueID.Contains("Pictogram-"))
            {
                // 30-second TTL on the missing-blob lookup, so a stale
                // pictogram ID doesn't query the local storage once
                // per paint frame.
                if (DateTime.UtcNow - lastMissingLookup < TimeSpan.FromSeconds(30))
                {
                    return null;
                }
                var pictId = uniqueID.Substring(10); // "Pictogram-" is 10 chars
                var p = PictogramService.GetPictogramsByIds(new[] { pictId }).FirstOrDefault();
                // A found blob goes through LoadFromData, which either sets skBitmap or sets
                // cantLoadImg, so the next call returns the bitmap or bails at the top.
                if (p?.Data != null)
                {
                    LoadFromData(p.Data);
                }
                else
                {
                    lastMissingLookup = DateTime.UtcNow;
                    return null;
                }
            }

            return skBitmap;
        }

        /// <summary>
        /// An empty array, a decode that throws, or a decode that leaves skBitmap null all end in
        /// cantLoadImg = true. No method of this class sets it back to false.
        /// </summary>
        public void LoadFromData(byte[] data)
        {
            imgform = ImageFormat.Png;
            if (data.Length != 0)
            {
                try
                {
                    MakeSKBitmap(data);
                    if (skBitmap != null)
                    {
                        return;
                    }
                }
                catch (Exception)
                {
                    // Decode failed — flag so we don't retry on every
                    // paint frame.
                    cantLoadImg = true;
                    return;
                }
            }

            // No data or no bitmap — same dead path.
            cantLoadImg = true;
        }

        /// <summary>
        /// PNG and JPG files are decoded directly and limited to maxPixels per side. Any other
        /// extension is rendered as page 1 of a PDF and limited to 4 × maxPixels, which is 6000 by
        /// default. Because the ID is the MD5 of the re-encoded bytes, loading identical content
        /// yields the same uniqueID.
        /// </summary>
        public void LoadFromFile(string filename, int maxPixels = 1500)
        {
            System.Drawing.Image? importImage;
            // "Photo.JPG" becomes "jpg". Only exactly "png" and "jpg" take the bitmap path; any
            // other value, including "jpeg", goes to the PDF renderer.
            string imgextension = System.IO.Path.GetExtension(filename).Replace(".", "").ToLower();
            if(imgextension == "png")
            {
                imgform = ImageFormat.Png;
            }

            if(imgextension == "png" || imgextension == "jpg")
            {
                importImage = System.Drawing.Image.FromFile(filename);
                image = ScaleImage(importImage, maxPixels, maxPixels);
                // ScaleImage always returns a new Bitmap, so the decoded source can be released
                // here.
                importImage.Dispose();
            }
            else
            {
                importImage = PDFRenderer.RenderPage(filename, 1);
                image = ScaleImage(importImage, maxPixels * 4, maxPixels * 4);
            }
            // The same bytes feed the ID, cachedFileBytes and the Skia bitmap, so all three
            // describe one identical encoding.
            var bytes = imageToByteArray(image, imgform);
            uniqueID = getMD5(bytes);
            cachedFileBytes = bytes; // normalized image bytes for direct embedding
            MakeBitmap(ScaleImage(image, 256, 256));
            MakeSKBitmap(bytes);


        }

        /// <summary>
        /// Works like LoadFromFile but takes the bytes from memory, always decodes them as a bitmap
        /// with no PDF path, and keeps the caller's ID instead of hashing.
        /// </summary>
        public void LoadFromFileBytes(string filename,byte[] dt,string ID, int maxPixels = 1500)
        {
            string imgextension = System.IO.Path.GetExtension(filename).Replace(".", "").ToLower();
            if(imgextension == "png")
            {
                imgform = ImageFormat.Png;
            }
            var importStream = new MemoryStream(dt);
            var importImage = System.Drawing.Image.FromStream(importStream);
            image = ScaleImage(importImage, maxPixels, maxPixels);
            importImage.Dispose();
            var bytes = imageToByteArray(image, imgform);
            uniqueID = ID;
            cachedFileBytes = bytes; // normalized image bytes for direct embedding
            MakeBitmap(ScaleImage(image, 256, 256));
            MakeSKBitmap(bytes);


        }






        /// <summary>
        /// Computes one uniform ratio so the result fits inside maxWidth × maxHeight, and never
        /// scales up; sizes are truncated. For example, 3000×2000 into 1500×1500 gives ratios 0.5
        /// and 0.75, so 0.5 is used and the result is 1500×1000. An 800×600 input gives a same-size
        /// copy. The caller owns the returned Bitmap.
        /// </summary>
        public static System.Drawing.Image ScaleImage(System.Drawing.Image image, int maxWidth, int maxHeight)
        {
            var ratioX = (double)maxWidth / image.Width;
            var ratioY = (double)maxHeight / image.Height;
            var ratio = Math.Min(ratioX, ratioY);

            ratio = Math.Min(ratio, 1.0); // never enlarge

            var newWidth = (int)(image.Width * ratio);
            var newHeight = (int)(image.Height * ratio);

            var bitmap = new Bitmap(newWidth, newHeight);
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.DrawImage(image, 0, 0, newWidth, newHeight);
            }

            return bitmap;
        }











        /// <summary>
        /// BitmapCacheOption.OnLoad makes EndInit read the whole stream, so the BitmapImage stays
        /// usable after the using block disposes the stream.
        /// </summary>
        public void MakeBitmap(System.Drawing.Image i)
        {
            using (var stream = new MemoryStream())
            {
                i.Save(stream, imgform);
                stream.Seek(0, SeekOrigin.Begin);
                BitmapImage thumbBitmap = new BitmapImage();
                thumbBitmap.BeginInit();
                thumbBitmap.CacheOption = BitmapCacheOption.OnLoad;
                thumbBitmap.StreamSource = stream;
                thumbBitmap.EndInit();
                thumb = thumbBitmap;
            }
        }

        /// <summary>
        /// Replaces any previous Skia bitmap. SetImmutable marks the pixels as read-only.
        /// </summary>
        public void MakeSKBitmap(byte[] buffer)
        {
            var img = SKImage.FromEncodedData(buffer);
            // Use FromImage instead of Decode — Skia uses the image's native
            // color type (BGRA8888 for most PNGs) with zero re-encoding.
            skBitmap = SKBitmap.FromImage(img);
            skBitmap.SetImmutable();
        }

        public string getMD5(byte[] buffer)
        {
            return getMd5Hash(buffer);
        }
        /// <summary>
        /// Returns 32 lowercase hex characters, two for each byte of the 16-byte digest.
        /// </summary>
        private static string getMd5Hash(byte[] buffer)
        {
            MD5 md5Hasher = MD5.Create();
            byte[] data = md5Hasher.ComputeHash(buffer);
            StringBuilder sBuilder = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }
            return sBuilder.ToString();
        }
        /// <summary>
        /// Returns the complete encoded file in the given format, not raw pixels.
        /// </summary>
        public static byte[] imageToByteArray(System.Drawing.Image image, ImageFormat form)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, form);
                return ms.ToArray();
            }
        }







    }
}
