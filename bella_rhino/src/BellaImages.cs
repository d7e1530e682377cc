/*
 * Produces Eto images for scene ids and nodes, first by rendering SVG through Rhino's
 * DrawingUtilities and otherwise from bitmaps in the project resources. GetImageForID and
 * GetImageForNode check a shared static cache keyed by id or node type and then by pixel size.
 * They render SVG when it is available and cache successful renders. Otherwise they defer to
 * GetImageFromResources, which resolves a resource key, scales the bitmap to a square and caches
 * it under that resolved key. Each public entry raises sizes below 10 to 10.
 */
using Eto.Drawing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Rhino;
using Rhino.UI;

namespace bella_rhino
{
    internal class BellaImages
    {
        /// <summary>
        /// The outer key is an id, node type or resolved resource key, and the inner key is the
        /// square's side in pixels. Entries are added here but never removed.
        /// </summary>
        static Dictionary<string, Dictionary<int, Eto.Drawing.Image>> _imagesByID =
          new Dictionary<string, Dictionary<int, Eto.Drawing.Image>>();
        private const int s_nodeImageSize = 22;

        /// <summary>
        /// Returns true only when id is non-blank, size is positive and an image was stored for
        /// that exact pair; otherwise img stays null.
        /// </summary>
        private static bool GetCachedImage(string id, int size, out Eto.Drawing.Image img)
        {
            img = null;

            if (string.IsNullOrWhiteSpace(id))
                return false;

            if (size < 1)
                return false;

            if (!_imagesByID.ContainsKey(id))
                return false;

            if (!_imagesByID[id].ContainsKey(size))
                return false;

            img = _imagesByID[id][size];

            return true;
        }

        /// <summary>
        /// Blank ids or non-positive sizes are not stored, but the image is still returned so
        /// callers can return this call's result directly.
        /// </summary>
        private static Eto.Drawing.Image SetCachedImage(string id, int size, Eto.Drawing.Image img)
        {
            if (string.IsNullOrWhiteSpace(id) || size < 1)
                return img;

            if (!_imagesByID.ContainsKey(id))
                _imagesByID[id] = new Dictionary<int, Eto.Drawing.Image>();

            _imagesByID[id][size] = img;

            return img;
        }

        public static Eto.Drawing.Image GetImageFromSvg(string svg, int size = s_nodeImageSize)
        {
            // For example, size 4 becomes 10 and size 22 stays 22.
            size = Math.Max(10, size);

            if (string.IsNullOrWhiteSpace(svg))
                return null;

            // Rhino versions before 8 get null here, so callers fall back to resource bitmaps.
            if (RhinoApp.Version.Major < 8)
                return null;

            try
            {
                // False asks for the SVG to fill the size-by-size square without keeping its
                // aspect ratio.
                bool bPreserveAspectRatio = false;

                // Prefer the newest overload when available.
                // Signature: BitmapFromSvg(string tt, int width, int height, bool bPreserveAspectRatio)
                var mi4 = typeof(DrawingUtilities).GetMethod(
                    "BitmapFromSvg",
                    new[] { typeof(string), typeof(int), typeof(int), typeof(bool) });

                System.Drawing.Bitmap bmp = null;

                if (mi4 != null)
                {
                    bmp = mi4.Invoke(null, new object[] { svg, size, size, bPreserveAspectRatio }) as System.Drawing.Bitmap;
                }

                // Fallback for the older overload.
                // Signature: BitmapFromSvg(string tt, int width, int height)
                if (bmp == null)
                {
                    // Reached when the four-argument overload is absent or its result was not a
                    // Bitmap.
                    var mi3 = typeof(DrawingUtilities).GetMethod(
                        "BitmapFromSvg",
                        new[] { typeof(string), typeof(int), typeof(int) });

                    if (mi3 != null)
                    {
                        bmp = mi3.Invoke(null, new object[] { svg, size, size }) as System.Drawing.Bitmap;
                    }
                }

                // A null or zero-sized bitmap falls through to return null.
                if (bmp?.Width > 0 && bmp?.Height > 0)
                    return bmp.ToEto();
            }
            catch (Exception)
            {
                // no-op: we'll fall through and return null
            }

            return null;
        }

        public static Eto.Drawing.Image GetImageFromResources(string id, int size = s_nodeImageSize)
        {
            size = Math.Max(10, size);

            // Blank ids resolve to the "b512" resource.
            if (string.IsNullOrWhiteSpace(id))
                id = "b512";

            // Raw key is prefixed by an "_" when needed.
            if (Properties.Resources.ResourceManager.GetObject("_" + id) != null)
                id = "_" + id;

            // The key is normalised only when neither "_" plus id nor id exists; for example
            // "_foo-bar." becomes "foo_bar".
            if (Properties.Resources.ResourceManager.GetObject(id) == null)
            {
                // Remove leading/trailing . and _ to get an exact match
                id = id.Trim(new char[] { '.', '_' });

                // Replace any - with _ in case we're shimming svg names
                id = id.Replace('-', '_');
            }

            // The lookup uses the resolved key, so different raw ids resolving to one key share
            // entries.
            if (GetCachedImage(id, size, out Eto.Drawing.Image img))
                return img;

            var bmp = Properties.Resources.ResourceManager.GetObject(id) as System.Drawing.Bitmap;
            // When the resource is still missing, "b512" is drawn but cached under the requested
            // key.
            if (bmp == null)
                bmp = Properties.Resources.ResourceManager.GetObject("b512") as System.Drawing.Bitmap;

            using (MemoryStream m = new MemoryStream())
            {
                // Round-trips through PNG in memory to turn the System.Drawing bitmap into an Eto
                // bitmap.
                bmp.Save(m, System.Drawing.Imaging.ImageFormat.Png);

                Eto.Drawing.Bitmap eto_img = new Eto.Drawing.Bitmap(m);
                // Scales to a square whatever the source's aspect ratio.
                Eto.Drawing.Bitmap scaled_img = new Eto.Drawing.Bitmap(eto_img, size, size, ImageInterpolation.Default);

                return SetCachedImage(id, size, scaled_img);
            }
        }

        public static Eto.Drawing.Image GetImageForID(string id, int size = s_nodeImageSize)
        {
            size = Math.Max(10, size);

            if (string.IsNullOrWhiteSpace(id))
                return GetImageFromResources("missing", size);

            if (GetCachedImage(id, size, out Eto.Drawing.Image img))
                return img;

            // A blank SVG result sends the same id to the resource lookup.
            string svg = bella.Scene.findSvg(id);
            if (string.IsNullOrWhiteSpace(svg))
                return GetImageFromResources(id, size);

            img = GetImageFromSvg(svg, size);

            // Only successful SVG renders are cached under the raw id; resource fallbacks are
            // cached under the resolved key, which can differ.
            if (img?.Width > 0 && img?.Height > 0)
                return SetCachedImage(id, size, img);

            // not sure what could cause us to get here, but just in case...
            return GetImageFromResources(id, size);
        }

        public static Eto.Drawing.Image GetImageForNode(bella.Node node, int size = s_nodeImageSize)
        {
            size = Math.Max(10, size);

            // A null node or blank type yields the "missing" resource.
            if (string.IsNullOrWhiteSpace(node?.type()))
                return GetImageFromResources("missing", size);

            if (GetCachedImage(node?.type(), size, out Eto.Drawing.Image img))
                return img;

            // The cache key is the node type, so all nodes of one type share one icon per size.
            img = GetImageFromSvg(node?.svgIcon(), size);

            if (img?.Width > 0 && img?.Height > 0)
                return SetCachedImage(node?.type(), size, img);

            return GetImageFromResources(node?.type(), size);

        }
    }
}
