using log4net;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace IxnoVan
{
    /// <summary>
    /// Loads a job's artwork, shrinks it to fit the pallet's printable area in inches, and writes
    /// the result back to the same path.
    /// </summary>
    class ImageScaler
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private System.Drawing.Image artwork_image { get; set; }
        private Stream artwork_stream { get; set; }
        private Models.Job printJob { get; set; }
        /// <summary>
        /// Returns a three-element double array: new width in inches, new height in inches, and the
        /// scale multiplier. The multiplier is never above 1, so artwork is only ever shrunk.
        /// </summary>
        public Array CalculateArtworkScale(string networkPathToFile, Models.Job print_job)
        {
            //Create an array of doubles to hold the image scale multipliers
            double[] artwork_scale = new double[3];

            //Set the current job so we know whether we're loading a youth pallet or adult pallet
            printJob = print_job;
            //Load the artwork image either from a URL or a local file
            artwork_image = GetImageFromNetworkPath(networkPathToFile);
            //Convert the width and height in pixels to inches, using the image's DPI resolution
            double image_width_in_inches = artwork_image.Width / artwork_image.HorizontalResolution;
            // Inches are pixels divided by DPI, e.g. 4800 px at 300 DPI is 16 inches.
            double image_height_in_inches = artwork_image.Height / artwork_image.VerticalResolution;
            log.DebugFormat("Image dimensions are: {0} x {1}", image_width_in_inches, image_height_in_inches);

            //Load the scale multiplier for the image
            double scale_multiplier = GetScaleMultiplier(image_width_in_inches, image_height_in_inches);
            // Both sides use the same multiplier, so the aspect ratio is kept.
            double new_width_in_inches = scale_multiplier * image_width_in_inches;
            double new_height_in_inches = scale_multiplier * image_height_in_inches;
            //Add the scale multipliers to the return array
            artwork_scale.SetValue(new_width_in_inches, 0);
            artwork_scale.SetValue(new_height_in_inches, 1);
            artwork_scale.SetValue(scale_multiplier, 2);
            //Calculate how big the resized image will be
            int new_width = (int)(new_width_in_inches * artwork_image.HorizontalResolution);
            int new_height = (int)(new_height_in_inches * artwork_image.VerticalResolution);
            log.DebugFormat("Resized image will be: {0} x {1}", new_width, new_height);
            log.DebugFormat("Resized image in inches will be: {0} x {1}", new_width / artwork_image.HorizontalResolution, new_height / artwork_image.VerticalResolution);
            //Resize the artwork image using the width and height just calculated
            var resized_image = ResizeImage(artwork_image, new_width, new_height);
            //Save the resized image over the top of the original, in the format its extension
            //names. A URL can't be written to, so downloaded artwork is only measured.
            if (!Uri.IsWellFormedUriString(networkPathToFile, UriKind.Absolute))
            {
                string extension = "*" + Path.GetExtension(networkPathToFile).ToUpperInvariant();
                var encoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FilenameExtension.Split(';').Contains(extension));
                if (encoder != null)
                {
                    resized_image.Save(networkPathToFile, encoder, null);
                }
                else
                {
                    resized_image.Save(networkPathToFile);
                }
            }
            // Disposing only happens after the save, because the resized image is drawn from the
            // loaded artwork, and GDI+ reads the artwork from its stream until it is disposed.
            artwork_image.Dispose();
            resized_image.Dispose();
            artwork_stream.Dispose();

            return artwork_scale;
        }

        /// <summary>
        /// The caller owns the returned bitmap and must dispose it. Width and height must both be
        /// positive for the bitmap to be created.
        /// </summary>
        public static System.Drawing.Bitmap ResizeImage(System.Drawing.Image image, int width, int height)
        {
            var destRect = new System.Drawing.Rectangle(0, 0, width, height);
            var destImage = new System.Drawing.Bitmap(width, height);

            // Keeping the source DPI means the pixel size converts back to the same inches the
            // caller calculated.
            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (var graphics = System.Drawing.Graphics.FromImage(destImage))
            {
                // SourceCopy overwrites destination pixels, including alpha, instead of blending
                // with the blank bitmap.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (var wrapMode = new System.Drawing.Imaging.ImageAttributes())
                {
                    // Mirroring beyond the edges stops bicubic sampling from pulling in empty
                    // pixels, which would leave a faint border around the image.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, System.Drawing.GraphicsUnit.Pixel, wrapMode);
                }
            }

            return destImage;
        }

        /// <summary>
        /// A well-formed absolute URI is downloaded. Anything else is opened as a file path.
        /// </summary>
        private System.Drawing.Image GetImageFromNetworkPath(string network_path_to_image)
        {
            Stream myStream;
            if (Uri.IsWellFormedUriString(network_path_to_image, UriKind.Absolute))
            {
                byte[] contents = null;
                using (var wc = new System.Net.WebClient())
                {
                    contents = wc.DownloadData(network_path_to_image);
                }
                myStream = new MemoryStream(contents);
            }
            else
            {
                myStream = File.OpenRead(network_path_to_image);
            }
            try
            {
                artwork_image = System.Drawing.Image.FromStream(myStream);
            }
            catch
            {
                // A file that is not an image is closed before the error goes on.
                myStream.Dispose();
                throw;
            }
            // A TIFF is decoded a second time with WPF. Only its first frame is kept, re-encoded
            // as BMP, so any later frames are dropped.
            if (artwork_image.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Tiff))
            {
                var decoder = new TiffBitmapDecoder(myStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                BitmapSource bitmapSource = decoder.Frames[0];

                // Convert Tiff to Bmp. The BMP stream takes the TIFF's place as the one the
                // image is read from, so it stays open.
                var memstream = new MemoryStream();
                BmpBitmapEncoder encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                encoder.Save(memstream);
                var bitmap = new System.Drawing.Bitmap(memstream);
                artwork_image.Dispose();
                artwork_image = bitmap;
                myStream.Dispose();
                myStream = memstream;
            }

            // GDI+ needs the stream for the image's lifetime, so it is disposed after the save.
            artwork_stream = myStream;

            return artwork_image;
        }

        /// <summary>
        /// The side with the smaller ratio of area to image decides the scale. For example, on the
        /// 14 x 16 adult area, a 16 x 15 image has ratios 0.875 and 1.07, so width governs: 14 / 16
        /// = 0.875.
        /// </summary>
        private double GetScaleMultiplier(double image_width, double image_height)
        {
            var max_area_for_print = GetMaxPrintAreaForPallet();
            var max_width_for_print = Convert.ToDouble(max_area_for_print.GetValue(0));
            var max_height_for_print = Convert.ToDouble(max_area_for_print.GetValue(1));
            log.DebugFormat("Maximum printable area is: {0} x {1}", max_width_for_print, max_height_for_print);
            //Default scale of 1:1
            double scale_factor = 1.0;
            //Find the ratio of the max print width to the image width, etc.
            double width_ratio = max_width_for_print / image_width;
            double height_ratio = max_height_for_print / image_height;
            //Find whether the width or height of the image is larger relative to the frame
            if (width_ratio <= height_ratio)
            {
                if(image_width > max_width_for_print)  //If image width is larger than max width, then we need to scale it down
                {
                    //Divide the max width by the image width
                    //i.e. (14 / 16) = 0.875, an 87.5% scale factor
                    scale_factor = max_width_for_print / image_width;
                }
            }
            else
            {
                if (image_height > max_height_for_print)  //If the image height is larger than the max height, then we need to scale it down
                {
                    //Divide the max height by the image height
                    //i.e. (14 / 16) = 0.875, an 87.5% scale factor
                    scale_factor = max_height_for_print / image_height;
                }
            }
            log.DebugFormat("Scale multiplier is: {0}", scale_factor);
            //Return the scale factor as a double
            return scale_factor;
        }

        /// <summary>
        /// Returns the width and height in inches. Adult is 14 x 16 and youth is 10 x 12.
        /// </summary>
        private Array GetMaxPrintAreaForPallet()
        {
            //First set the print area for Adults pallet as the maximum print area
            double[] _maxprintareaforactiveprinter = { 14, 16 };
            //If the printed product is for Youth, reduce the print area
            if (printJob != null && printJob.pallet.Contains("YOUTH"))
            {
                _maxprintareaforactiveprinter = new double[] { 10,12 };
            }
            return _maxprintareaforactiveprinter;
        }
    }
}
