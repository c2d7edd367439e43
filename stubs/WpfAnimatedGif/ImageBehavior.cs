/*
 * Stand-in for the WpfAnimatedGif library, which is not served as a package here. Written from its
 * one caller (src/Views/Controls/AnimatedImage.xaml.cs) and holding only the member it calls.
 * SetAnimatedSource decodes a GIF's frames, composes each onto a canvas of the GIF's full size at
 * its Left/Top offset, and plays the composed frames in a loop on the Image with each frame's own
 * delay. A source that is not a GIF, or a GIF of one frame, is shown plainly; null clears the
 * animation and the Image.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace WpfAnimatedGif
{
    /// <summary>
    /// Plays animated GIF sources on an Image.
    /// </summary>
    public static class ImageBehavior
    {
        /// <summary>
        /// A GIF frame with no delay, or a delay of 0, is shown this long.
        /// </summary>
        private static readonly TimeSpan DefaultDelay = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Shows value on obj, animated when it is a GIF of more than one frame. Null removes the
        /// animation and clears obj.Source.
        /// </summary>
        public static void SetAnimatedSource(Image obj, ImageSource? value)
        {
            obj.BeginAnimation(Image.SourceProperty, null);
            if (value == null)
            {
                obj.Source = null;
                return;
            }

            var decoder = GetGifDecoder(value);
            if (decoder == null || decoder.Frames.Count < 2)
            {
                obj.Source = value;
                return;
            }

            // The canvas takes the GIF's logical screen size, or the first frame's size without it.
            int width = Query(decoder.Metadata, "/logscrdesc/Width") is int w and > 0 ? w : decoder.Frames[0].PixelWidth;
            int height = Query(decoder.Metadata, "/logscrdesc/Height") is int h and > 0 ? h : decoder.Frames[0].PixelHeight;

            var animation = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
            var time = TimeSpan.Zero;
            BitmapSource? previous = null;
            foreach (var frame in decoder.Frames)
            {
                var metadata = frame.Metadata as BitmapMetadata;
                int left = Query(metadata, "/imgdesc/Left") ?? 0;
                int top = Query(metadata, "/imgdesc/Top") ?? 0;
                int delay = Query(metadata, "/grctlext/Delay") ?? 0;

                // Each frame is drawn over the previous composed frame.
                var visual = new DrawingVisual();
                using (var dc = visual.RenderOpen())
                {
                    if (previous != null)
                        dc.DrawImage(previous, new Rect(0, 0, width, height));
                    dc.DrawImage(frame, new Rect(left, top, frame.PixelWidth, frame.PixelHeight));
                }
                var composed = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                composed.Render(visual);
                composed.Freeze();
                previous = composed;

                animation.KeyFrames.Add(new DiscreteObjectKeyFrame(composed, KeyTime.FromTimeSpan(time)));
                // The delay is in hundredths of a second.
                time += delay > 0 ? TimeSpan.FromMilliseconds(delay * 10) : DefaultDelay;
            }
            animation.Duration = time;
            obj.BeginAnimation(Image.SourceProperty, animation);
        }

        /// <summary>
        /// Returns a GIF decoder for a BitmapFrame from a GIF, or for a BitmapImage loaded from a
        /// seekable stream or a URI; null for any other source.
        /// </summary>
        private static BitmapDecoder? GetGifDecoder(ImageSource source)
        {
            if (source is BitmapFrame frame)
                return frame.Decoder as GifBitmapDecoder;
            if (source is not BitmapImage image)
                return null;

            if (image.StreamSource is { CanSeek: true } stream)
            {
                var position = stream.Position;
                stream.Seek(0, SeekOrigin.Begin);
                var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                stream.Seek(position, SeekOrigin.Begin);
                return decoder;
            }
            if (image.UriSource == null)
                return null;
            var uri = image.UriSource.IsAbsoluteUri || image.BaseUri == null ? image.UriSource : new Uri(image.BaseUri, image.UriSource);
            return new GifBitmapDecoder(uri, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        }

        /// <summary>
        /// Reads a numeric metadata value, or null when the query has none.
        /// </summary>
        private static int? Query(BitmapMetadata? metadata, string query)
        {
            if (metadata == null || !metadata.ContainsQuery(query))
                return null;
            return metadata.GetQuery(query) is IConvertible value ? value.ToInt32(null) : null;
        }
    }
}
