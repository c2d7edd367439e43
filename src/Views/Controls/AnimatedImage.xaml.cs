/*
 * Shows a GIF source as an animation through WpfAnimatedGif's ImageBehavior, and shows any other
 * source as a still image through Image.Source. Each change of the ImageSource dependency property
 * goes through OnImageSourceChanged to UpdateAnimatedGif. That method asks IsGifImageSource
 * whether the source is a GIF and chooses the display path. A GIF whose animation setup throws
 * COMException or ArgumentException falls back to the still path. Two fields remember the last
 * applied source and whether it ended up animated, so a repeat call with the same state does
 * nothing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfAnimatedGif;
using ImageBehavior = WpfAnimatedGif.ImageBehavior;

namespace FancyInput.Views.Controls
{
    /// <summary>
    /// Image control that plays .gif sources through WpfAnimatedGif and shows
    /// every other source, or a GIF that cannot be animated, as a still image.
    /// </summary>
    public partial class AnimatedImage : System.Windows.Controls.Image
    {
        /// <summary>
        /// Compared by reference only, so a different object holding the same image is always
        /// applied again.
        /// </summary>
        private ImageSource? _lastAppliedSource;
        /// <summary>
        /// Set to false after a fallback. A later call with the same GIF reference then has isGif
        /// true against a stored false, so animation is tried again instead of skipped.
        /// </summary>
        private bool _lastWasAnimated;

        public AnimatedImage()
        {
            InitializeComponent();
        }

        public ImageSource? ImageSource
        {
            get { return (ImageSource?)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register(
                nameof(ImageSource),
                typeof(ImageSource),
                typeof(AnimatedImage),
                new PropertyMetadata(null, OnImageSourceChanged));

        /// <summary>
        /// Registered in the property metadata. The "as" cast turns null or a non-ImageSource value
        /// into null, which takes the still path and clears the display.
        /// </summary>
        private static void OnImageSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AnimatedImage image)
                image.UpdateAnimatedGif(e.NewValue as ImageSource);
        }

        /// <summary>
        /// Returns false for null and for any ImageSource that is neither a BitmapFrame nor a
        /// BitmapImage.
        /// </summary>
        private static bool IsGifImageSource(ImageSource? source)
        {
            // BitmapFrame: check codec MIME type.
            if (source is BitmapFrame frame)
            {
                // A frame with no decoder or codec info yields an empty string, so it counts as
                // not a GIF.
                var mimeTypes = frame.Decoder?.CodecInfo?.MimeTypes ?? string.Empty;
                return mimeTypes.IndexOf("gif", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            // BitmapImage: check the URI extension first, then fall back to the stream signature.
            if (source is BitmapImage bitmapImage)
            {
                // AbsolutePath leaves out the query and fragment, so a URI such as "anim.gif?v=2"
                // still matches.
                if (bitmapImage.UriSource != null &&
                    bitmapImage.UriSource.AbsolutePath.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
                    return true;

                var stream = bitmapImage.StreamSource;
                // A stream that cannot seek is not read, because its position could not be put
                // back for the decoder.
                if (stream != null && stream.CanSeek)
                {
                    // Restored in the finally block, so a later reader of the stream starts where
                    // it would have started before this check.
                    var originalPosition = stream.Position;
                    try
                    {
                        stream.Seek(0, SeekOrigin.Begin);
                        Span<byte> header = stackalloc byte[6];
                        // At least six bytes must be read, but only the first three are compared.
                        // A shorter stream reaches the final return false.
                        if (stream.Read(header) >= 6)
                            return header[0] == 'G' && header[1] == 'I' && header[2] == 'F';
                    }
                    finally
                    {
                        stream.Seek(originalPosition, SeekOrigin.Begin);
                    }
                }
            }

            return false;
        }

        private void UpdateAnimatedGif(ImageSource? source)
        {
            bool isGif = IsGifImageSource(source);

            // Skip only when both the source and gif-ness are unchanged.
            if (ReferenceEquals(source, _lastAppliedSource) && isGif == _lastWasAnimated)
                return;

            _lastAppliedSource = source;
            _lastWasAnimated = isGif;

            if (isGif)
            {
                try
                {
                    // Clear the previous animation and Image.Source before applying the new one.
                    ImageBehavior.SetAnimatedSource(this, null);
                    // SetCurrentValue changes the value without replacing a binding or local value
                    // on Source.
                    SetCurrentValue(System.Windows.Controls.Image.SourceProperty, null);
                    ImageBehavior.SetAnimatedSource(this, source);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // COMException: WIC can't decode the bitmap — corrupt or unsupported GIF.
                    // Fall back to static display.
                    ImageBehavior.SetAnimatedSource(this, null);
                    // Shows the GIF as a still image, and records that it was not animated.
                    SetCurrentValue(System.Windows.Controls.Image.SourceProperty, source);
                    _lastWasAnimated = false;
                }
                catch (System.ArgumentException)
                {
                    // Fall back to static display rather than crashing.
                    ImageBehavior.SetAnimatedSource(this, null);
                    SetCurrentValue(System.Windows.Controls.Image.SourceProperty, source);
                    _lastWasAnimated = false;
                }
                return;
            }

            // Removes any animation left from an earlier GIF before the still source is shown.
            ImageBehavior.SetAnimatedSource(this, null);
            SetCurrentValue(System.Windows.Controls.Image.SourceProperty, source);
        }
    }
}
