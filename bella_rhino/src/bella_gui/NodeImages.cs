/*
 * Caches Eto images from the plugin's embedded resources, keyed by resource id and square pixel
 * size. On a cache miss, the resource bitmap is encoded to PNG in memory, loaded as an Eto bitmap
 * and scaled to dim by dim. If the id is absent, the "b512" resource is used instead. Later calls
 * with the same id and size return the cached image.
 */
using Eto.Drawing;
using System.Collections.Generic;
using Drawing = System.Drawing;

namespace bella_gui
{
	namespace UI
	{
		public class NodeImages
		{
			private static Dictionary<string, Dictionary<Drawing.Size, Image>> _images = new Dictionary<string, Dictionary<Drawing.Size, Image>>();

			public static Image GetImage(string id, int dim = 32)
			{
				Drawing.Size size = new Drawing.Size(dim, dim);
				// Each size is cached separately, so GetImage(id, 16) and GetImage(id, 32) create
				// two entries under one id.
				if (_images.ContainsKey(id) && _images[id].ContainsKey(size))
					return _images[id][size];

				// fetch big image
				var bigImage = bella_rhino.Properties.Resources.ResourceManager.GetObject(id) as Drawing.Bitmap;
				if (bigImage == null)
					bigImage = bella_rhino.Properties.Resources.ResourceManager.GetObject("b512") as Drawing.Bitmap;
				using (var stream = new System.IO.MemoryStream())
				{
					bigImage.Save(stream, Drawing.Imaging.ImageFormat.Png);

					// save big image as Eto BMP
					var bigbmp = new Bitmap(stream);

					// resize to fit recorded image
					if (!_images.ContainsKey(id))
						_images[id] = new Dictionary<Drawing.Size, Image>();
					_images[id][size] = new Bitmap(bigbmp, dim, dim, ImageInterpolation.Default);
				}
				return _images[id][size];
			}
		}

	}
}
