/*
 * Loads stills and GIFs into WPF bitmaps and edits them. Each editing method reads pixels, builds
 * a fresh Bgra32 BitmapSource and returns a new XImage, so the source object's pixels never
 * change. The path constructor picks a decoder by file extension and keeps a GIF's raw bytes.
 * Every pixel routine first calls GetBitmapForPixelOperations, which re-decodes a GIF's first
 * frame or converts the held bitmap to Bgra32. That keeps the width-times-four stride arithmetic
 * valid everywhere. Static helpers build images from masks or channels, merge two equal-size
 * images, lay several images onto one WriteableBitmap sheet, and Save encodes by extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/*
主要功能：支持 PNG/BMP/JPG/GIF 的加载、修改、另存为；统一使用 BGRA32 内存图（WPF 素材一般为 BGRA32）
ImageType记录类型（PNG/GIF）
GifRawBytes 保存原始文件二进制，像素操作时取其第一帧
*/
#nullable enable

namespace FancyInput.Models
{
    /// <summary>
    /// Wraps one BitmapSource plus, for GIFs, the original file bytes; results of edits are new
    /// instances whose ImageType is PNG unless a caller passes otherwise.
    /// </summary>
    public class XImage
    {
        /// <summary>
        /// Only the constructors assign this field, so an instance's pixels stay fixed for its
        /// lifetime and every edit must produce a new XImage.
        /// </summary>
        private BitmapSource _bitmapSource;
        /// <summary>
        /// Only GIF and PNG occur in practice, with PNG also standing for JPG and BMP input; GIF
        /// here, together with non-empty GifRawBytes, makes pixel operations decode those bytes
        /// instead of using the held bitmap.
        /// </summary>
        public XImageType ImageType { get; set; } = XImageType.PNG;
        public BitmapSource BitmapSource => _bitmapSource;
        /// <summary>
        /// Read from the held bitmap, which for a loaded GIF is its first frame; Cut checks its
        /// limits against these values.
        /// </summary>
        public int Width => _bitmapSource.PixelWidth;
        public int Height => _bitmapSource.PixelHeight;

        public byte[]? GifRawBytes { get; private set; } // 保存原始 gif 二进制, 仅 ImageType == XImageType.GIF 时有效


        public XImage(string path)
        {
            // The extension alone chooses the branch, so a PNG file renamed to .gif goes down the
            // GIF path.
            ImageType = GetImageType(path);
            switch (ImageType)
            {
                case XImageType.PNG:
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // OnLoad makes the decoder read every pixel now, so the frame stays usable
                        // after the using block closes the file.
                        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        _bitmapSource = decoder.Frames[0];
                        // Only frames in another format are wrapped in a converter, so JPG and BMP
                        // input ends up with the same 4-byte BGRA layout as PNG.
                        _bitmapSource = _bitmapSource.Format == PixelFormats.Bgra32 ? _bitmapSource : new FormatConvertedBitmap(_bitmapSource, PixelFormats.Bgra32, null, 0);
                    }
                    break;
                case XImageType.GIF:
                    // The raw bytes are kept so pixel operations and Copy can re-decode the GIF
                    // later; the BitmapImage built here is not converted to Bgra32.
                    GifRawBytes = File.ReadAllBytes(path);
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the bitmap does not depend
                    // on the stream afterwards.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = new MemoryStream(GifRawBytes);
                    bmp.EndInit();
                    _bitmapSource = bmp;
                    break;
                default:
                    // Unknown extensions, including a path with no extension, end here before any
                    // field is set.
                    throw new NotSupportedException("Unsupported image format: " + Path.GetExtension(path));
            }
        }

        public XImage(BitmapSource bitmapSource, XImageType imageType = XImageType.PNG, byte[]? gifRawBytes = null)
        {
            _bitmapSource = bitmapSource;
            ImageType = imageType;
            // Raw bytes are stored only for GIF; a GIF built without them has null GifRawBytes and
            // pixel operations fall back to the given bitmap.
            if (imageType == XImageType.GIF && gifRawBytes != null)
            {
                // ToArray takes a private copy, so later writes to the caller's array cannot
                // change this image.
                GifRawBytes = gifRawBytes.ToArray();
            }
        }

        // 根据文件路径获取图像类型
        public static XImageType GetImageType(string path)
        {
            // Lower-casing lets ".PNG" and ".Jpg" match; an empty extension falls to Unknown.
            string ext = Path.GetExtension(path).ToLower();
            return ext switch
            {
                ".gif"  => XImageType.GIF,
                ".png"  => XImageType.PNG,
                ".jpg"  => XImageType.PNG,
                ".jpeg" => XImageType.PNG,
                ".bmp"  => XImageType.PNG,
                _       => XImageType.Unknown
            };
        }


        // 静态方法：加载GIF并返回所有帧及延迟
        public static List<(BitmapSource Frame, int DelayMs)> LoadGifFramesWithDelay(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                var frames = new List<(BitmapSource Frame, int DelayMs)>();
                foreach (var frame in decoder.Frames)
                {
                    // Each frame's own metadata is queried; frames are returned as decoded,
                    // without conversion to Bgra32.
                    var metadata = frame.Metadata as BitmapMetadata;
                    // Used when a frame has no metadata or no delay entry.
                    int delay = 100;
                    if (metadata != null && metadata.ContainsQuery("/grctlext/Delay"))
                    {
                        ushort delayVal = (ushort)metadata.GetQuery("/grctlext/Delay");
                        // The GIF graphic control delay counts hundredths of a second, so a stored
                        // 7 becomes 70 ms; a stored 0 stays 0.
                        delay = delayVal * 10;
                    }
                    frames.Add((frame, delay));
                }
                return frames;
            }
        }

        /// <summary>
        /// Returns the same instance when the format already matches, so callers may get back the
        /// object they passed in.
        /// </summary>
        private static BitmapSource EnsureBgra32(BitmapSource source)
        {
            return source.Format == PixelFormats.Bgra32
                ? source
                : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        }

        /// <summary>
        /// Every pixel routine reads from this, so it is the one place that guarantees 4 bytes per
        /// pixel and, for GIFs, a fresh decode of the first frame on each call.
        /// </summary>
        private BitmapSource GetBitmapForPixelOperations()
        {
            if (ImageType == XImageType.GIF && GifRawBytes != null && GifRawBytes.Length > 0)
            {
                // Disposing the stream here is fine because OnLoad has already decoded the frame.
                using var stream = new MemoryStream(GifRawBytes, false);
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0)
                    throw new InvalidOperationException("GIF has no decodable frames.");
                // Only frame 0 is used, so edits to an animated GIF yield a single still image.
                return EnsureBgra32(decoder.Frames[0]);
            }

            return EnsureBgra32(_bitmapSource);
        }

        /// <summary>
        /// 从四边去除像素
        /// </summary>
        public XImage Cut(int left, int right, int top, int bottom)
        {
            // Equal sums are rejected as well, so the result is always at least 1×1; for example,
            // width 100 with left 10 and right 20 gives a 70-pixel-wide crop starting at x = 10.
            if (left < 0 || right < 0 || top < 0 || bottom < 0)
                throw new ArgumentException("Cut values must be non-negative");
            
            if (left + right >= Width || top + bottom >= Height)
                throw new ArgumentException("Cut values are too large");
            
            int newWidth = Width - left - right;
            int newHeight = Height - top - bottom;
            
            return Crop(left, top, newWidth, newHeight);
        }

        public XImage Crop(int x, int y, int w, int h)
        { // 从图像中截取指定区域
            // The region may lie partly or wholly outside the image; pixels with no source stay
            // zero, which is transparent black.
            if (w <= 0 || h <= 0)
                throw new ArgumentException("Crop width and height must be positive");

            var bitmapSource = GetBitmapForPixelOperations();
            var format = PixelFormats.Bgra32;
            int srcStride = bitmapSource.PixelWidth * (format.BitsPerPixel / 8);
            byte[] srcPixels = new byte[bitmapSource.PixelHeight * srcStride];
            bitmapSource.CopyPixels(srcPixels, srcStride, 0);

            int bytesPerPixel = format.BitsPerPixel / 8;
            int destStride = w * bytesPerPixel;
            byte[] destPixels = new byte[h * destStride];

            // Clipping example on a 100×80 image: Crop(-10, 5, 30, 20) gives startX 0 and endX 20,
            // so overlapW is 20 and srcStartX is 10. Destination columns 10–29 get image columns
            // 0–19, and columns 0–9 stay transparent.
            int startX = Math.Max(0, x);
            int startY = Math.Max(0, y);
            int endX = Math.Min(bitmapSource.PixelWidth, x + w);
            int endY = Math.Min(bitmapSource.PixelHeight, y + h);
            int overlapW = endX - startX;
            int overlapH = endY - startY;

            if (overlapW > 0 && overlapH > 0)
            {
                int srcStartX = startX - x;
                int srcStartY = startY - y;

                for (int row = 0; row < overlapH; row++)
                {
                    int srcOffset = (startY + row) * srcStride + startX * bytesPerPixel;
                    // The destination row and column are shifted by how far the requested origin
                    // sat before the image edge.
                    int destOffset = (srcStartY + row) * destStride + srcStartX * bytesPerPixel;
                    Buffer.BlockCopy(srcPixels, srcOffset, destPixels, destOffset, overlapW * bytesPerPixel);
                }
            }

            // DPI is carried over from the source; the new XImage has the default PNG type and no
            // raw GIF bytes even when cut from a GIF.
            return new XImage(
                BitmapSource.Create(w, h, bitmapSource.DpiX, bitmapSource.DpiY, format, null, destPixels, destStride)
            );
        }

        /// <summary>
        /// Note the height-then-width argument order; a fresh byte array is all zeros, which in
        /// BGRA means fully transparent.
        /// </summary>
        public static XImage Empty(int H, int W)
        { // 返回一个全透明的图像
            var format = PixelFormats.Bgra32;
            int stride = W * (format.BitsPerPixel / 8);
            byte[] pixels = new byte[H * stride];
            return new XImage(BitmapSource.Create(W, H, 96, 96, format, null, pixels, stride));
        }

        public static XImage FromMask(bool[] mask, int H, int W, Color color)
        { // 根据掩膜创建图像，mask 为一维数组，长度为 H * W
            // The mask is row-major, so entry i is pixel (i % W, i / W) and its bytes start at i *
            // 4, matching the stride of W * 4.
            if (mask.Length != H * W)
                throw new ArgumentException("Mask length must be equal to H * W");
            var format = PixelFormats.Bgra32;
            int stride = W * (format.BitsPerPixel / 8);
            byte[] pixels = new byte[H * stride];
            for (int i = 0; i < mask.Length; i++)
            {
                // False entries get all four bytes zero, giving transparent pixels; true entries
                // take the colour's channels unchanged, alpha included.
                if (!mask[i])
                {
                    pixels[i * 4] = 0;     // B
                    pixels[i * 4 + 1] = 0; // G
                    pixels[i * 4 + 2] = 0; // R
                    pixels[i * 4 + 3] = 0; // A
                }
                else
                {
                    pixels[i * 4] = color.B;     // B
                    pixels[i * 4 + 1] = color.G; // G
                    pixels[i * 4 + 2] = color.R; // R
                    pixels[i * 4 + 3] = color.A; // A
                }
            }
            return new XImage(BitmapSource.Create(W, H, 96, 96, format, null, pixels, stride));
        }

        public XImage Copy()
        { // 返回当前图像的深度副本
            // The bitmap is cloned and the constructor copies the raw GIF bytes, so the copy
            // shares no array with this instance.
            return new XImage(_bitmapSource.Clone(), ImageType, GifRawBytes);
        }

        /// <summary>
        /// 从图像的BGRA格式中提取RGBA四个通道
        /// </summary>
        public (byte[] R, byte[] G, byte[] B, byte[] A) ExtractChannels()
        {
            // 获取图像数据
            var bitmapSource = GetBitmapForPixelOperations();

            int width = bitmapSource.PixelWidth;
            int height = bitmapSource.PixelHeight;
            var format = bitmapSource.Format;
            // The format is Bgra32 after GetBitmapForPixelOperations, so this stride is width * 4
            // with no row padding.
            int stride = width * (format.BitsPerPixel / 8);

            // 读取完整的像素数据
            byte[] pixels = new byte[height * stride];
            bitmapSource.CopyPixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);

            // 创建四个通道的字节数组
            byte[] r = new byte[width * height];
            byte[] g = new byte[width * height];
            byte[] b = new byte[width * height];
            byte[] a = new byte[width * height];

            // BGRA格式：每个像素4字节，顺序为蓝、绿、红、Alpha
            for (int i = 0, j = 0; i < pixels.Length; i += 4, j++)
            {
                b[j] = pixels[i];     // 蓝色通道
                g[j] = pixels[i + 1]; // 绿色通道
                r[j] = pixels[i + 2]; // 红色通道
                a[j] = pixels[i + 3]; // Alpha通道
            }

            return (r, g, b, a);
        }

        /// <summary>
        /// 将RGBA四个通道的数据合并为新的XImage
        /// </summary>
        public static XImage MergeChannels(byte[] r, byte[] g, byte[] b, byte[] a, int h, int w)
        {
            // Inverse of ExtractChannels: each array should hold h * w bytes in row order; the
            // loop is driven by r.Length and the result gets 96 DPI.
            var format = PixelFormats.Bgra32;
            int stride = w * (format.BitsPerPixel / 8);

            // 创建BGRA格式的像素数据
            byte[] pixels = new byte[h * stride];

            // 将RGBA通道数据合并为BGRA格式
            for (int i = 0; i < r.Length; i++)
            {
                int pixelIndex = i * 4;
                pixels[pixelIndex] = b[i];     // 蓝色通道
                pixels[pixelIndex + 1] = g[i]; // 绿色通道
                pixels[pixelIndex + 2] = r[i]; // 红色通道
                pixels[pixelIndex + 3] = a[i]; // Alpha通道
            }

            return new XImage(BitmapSource.Create(w, h, 96, 96, format, null, pixels, stride));
        }

        public XImage ReSize(int H, int W)
        { // 调整图像尺寸
            // When the size already matches, the same instance is returned rather than a copy, and
            // no validation runs.
            if (H == Height && W == Width) return this;
            if (H <= 0 || W <= 0)
            {
                throw new ArgumentException("Width and Height must be positive integers");
            }
            
            var bitmapSource = GetBitmapForPixelOperations();
            
            // 使用 DrawingVisual 和 RenderTargetBitmap 来高质量缩放图像
            DrawingVisual visual = new DrawingVisual();
            
            using (DrawingContext context = visual.RenderOpen())
            {
                // The render target below is 96 DPI, so one drawing unit maps to one pixel and the
                // image is stretched to exactly W × H.
                context.DrawImage(bitmapSource, new Rect(0, 0, W, H));
            }
            
            // RenderTargetBitmap only renders into premultiplied Pbgra32, so the result is
            // converted back to Bgra32 to keep the layout the other methods assume.
            RenderTargetBitmap resultBitmap = new RenderTargetBitmap(
                W, H, 96, 96, PixelFormats.Pbgra32);
            resultBitmap.Render(visual);
            
            // 转换为 Bgra32 格式
            return new XImage(new FormatConvertedBitmap(resultBitmap, PixelFormats.Bgra32, null, 0));
        }

        public XImage Scale(double scale)
        { // 按比例缩放图像
            if (scale <= 0)
            {
                throw new ArgumentException("Scale must be a positive number");
            }
            
            // Sizes are truncated toward zero; for example, 101 × 0.5 gives 50. A small enough
            // scale gives 0, which ReSize rejects.
            int newWidth = (int)(Width * scale);
            int newHeight = (int)(Height * scale);
            
            return ReSize(newHeight, newWidth);
        }

        public XImage EraseCircle(double centerX, double centerY, double radius)
        {
            if (double.IsNaN(centerX) || double.IsInfinity(centerX)
                || double.IsNaN(centerY) || double.IsInfinity(centerY)
                || double.IsNaN(radius) || double.IsInfinity(radius))
            {
                throw new ArgumentException("Center and radius must be finite numbers.");
            }

            // A zero or negative radius erases nothing and returns an independent copy.
            if (radius <= 0)
                return Copy();

            var bitmapSource = GetBitmapForPixelOperations();
            int width = bitmapSource.PixelWidth;
            int height = bitmapSource.PixelHeight;
            int stride = width * 4;
            byte[] pixels = new byte[height * stride];
            bitmapSource.CopyPixels(pixels, stride, 0);

            // The scan is limited to the circle's bounding box clamped to the image. For example,
            // centre (10, 10) and radius 2.5 scan x and y from 7 to 13.
            int minX = Math.Max(0, (int)Math.Floor(centerX - radius));
            int maxX = Math.Min(width - 1, (int)Math.Ceiling(centerX + radius));
            int minY = Math.Max(0, (int)Math.Floor(centerY - radius));
            int maxY = Math.Min(height - 1, (int)Math.Ceiling(centerY + radius));

            double r2 = radius * radius;

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    double dx = x - centerX;
                    double dy = y - centerY;
                    // Distances are measured from integer pixel coordinates. With the example
                    // above, (12, 10) gives 4 ≤ 6.25 and is erased, while (13, 10) gives 9 and is
                    // kept.
                    if (dx * dx + dy * dy > r2) continue;

                    // Pixels inside the circle become fully transparent with zeroed colour, not
                    // just zero alpha.
                    int idx = y * stride + x * 4;
                    // BGRA (Bgra32): set A=0 and RGB=0 for fully transparent pixel
                    pixels[idx] = 0;
                    pixels[idx + 1] = 0;
                    pixels[idx + 2] = 0;
                    pixels[idx + 3] = 0;
                }
            }

            return new XImage(BitmapSource.Create(width, height, bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Bgra32, null, pixels, stride));
        }

        public static XImage Merge(XImage image1, XImage image2, Direction direction, double percentage)
        { // 按方向合并两个图像，参数 percentage 为 [0, 1] 表示 image1 占比，direction: Up、Down、Left、Right
            // Both inputs pass through the Bgra32 helper, so format and stride come from the first
            // image and fit both.
            var b1 = image1.GetBitmapForPixelOperations();
            var b2 = image2.GetBitmapForPixelOperations();

            if (b1.PixelWidth != b2.PixelWidth || b1.PixelHeight != b2.PixelHeight)
                throw new ArgumentException("Images must have same dimensions");

            int width = b1.PixelWidth;
            int height = b1.PixelHeight;
            var format = b1.Format;
            double dpiX = b1.DpiX;
            double dpiY = b1.DpiY;

            int bytesPerPixel = format.BitsPerPixel / 8;
            int stride = width * bytesPerPixel;
            byte[] rowBuffer = new byte[width * bytesPerPixel];
            byte[] merged = new byte[height * stride];

            switch (direction)
            {
                case Direction.Up:
                    // Example with height 100 and percentage 0.3: the boundary is 70, so rows 0–69
                    // come from image1 and rows 70–99 from image2. Values outside [0, 1] are
                    // clamped to whole-image results.
                    int boundaryUp = (int)(height * (1.0 - percentage));
                    boundaryUp = Math.Max(0, Math.Min(boundaryUp, height));
                    if (boundaryUp > 0)
                        b1.CopyPixels(new Int32Rect(0, 0, width, boundaryUp), merged, stride, 0);
                    if (boundaryUp < height)
                    {
                        // Inside this branch the boundary is below height, so the Min leaves it
                        // unchanged and the copy covers the remaining rows at their own offset.
                        int src2y = Math.Min(boundaryUp, height - 1);
                        int remainUp = height - src2y;
                        int destOffsetUp = src2y * stride;
                        b2.CopyPixels(
                            new Int32Rect(0, src2y, width, remainUp),
                            merged,
                            stride,
                            destOffsetUp);
                    }
                    break;

                case Direction.Down:
                    // Example with height 100 and percentage 0.3: the boundary is 30, so rows 0–29
                    // come from image2 and rows 30–99 from image1.
                    int boundaryDown = (int)(height * percentage);
                    boundaryDown = Math.Max(0, Math.Min(boundaryDown, height));
                    if (boundaryDown > 0)
                        b2.CopyPixels(
                            new Int32Rect(0, 0, width, boundaryDown),
                            merged,
                            stride,
                            0);
                    if (boundaryDown < height)
                    {
                        int src1y = Math.Min(boundaryDown, height - 1);
                        int remainDown = height - src1y;
                        int destOffsetDown = src1y * stride;
                        b1.CopyPixels(
                            new Int32Rect(0, src1y, width, remainDown),
                            merged,
                            stride,
                            destOffsetDown);
                    }
                    break;

                case Direction.Left:
                    // Example with width 200 and percentage 0.25: the boundary is 150, so columns
                    // 0–149 come from image1 and columns 150–199 from image2, row by row.
                    int boundaryLeft = (int)(width * (1.0 - percentage));
                    boundaryLeft = Math.Max(0, Math.Min(boundaryLeft, width));

                    for (int y = 0; y < height; y++)
                    {
                        int rowOffset = y * stride;

                        if (boundaryLeft > 0)
                        {
                            // Each partial row is copied into the shared rowBuffer with a stride
                            // equal to that partial width, then block-copied into the matching
                            // slice of the merged row.
                            b1.CopyPixels(
                                new Int32Rect(0, y, boundaryLeft, 1),
                                rowBuffer,
                                boundaryLeft * bytesPerPixel,
                                0);
                            Buffer.BlockCopy(rowBuffer, 0, merged, rowOffset, boundaryLeft * bytesPerPixel);
                        }

                        if (boundaryLeft < width)
                        {
                            int remainW = width - boundaryLeft;
                            b2.CopyPixels(
                                new Int32Rect(boundaryLeft, y, remainW, 1),
                                rowBuffer,
                                remainW * bytesPerPixel,
                                0);
                            Buffer.BlockCopy(
                                rowBuffer,
                                0,
                                merged,
                                rowOffset + boundaryLeft * bytesPerPixel,
                                remainW * bytesPerPixel);
                        }
                    }
                    break;

                case Direction.Right:
                    // Example with width 200 and percentage 0.25: the boundary is 50, so columns
                    // 0–49 come from image2 and columns 50–199 from image1.
                    int boundaryRight = (int)(width * percentage);
                    boundaryRight = Math.Max(0, Math.Min(boundaryRight, width));

                    for (int y = 0; y < height; y++)
                    {
                        int rowOffset = y * stride;

                        if (boundaryRight > 0)
                        {
                            b2.CopyPixels(
                                new Int32Rect(0, y, boundaryRight, 1),
                                rowBuffer,
                                boundaryRight * bytesPerPixel,
                                0);
                            Buffer.BlockCopy(rowBuffer, 0, merged, rowOffset, boundaryRight * bytesPerPixel);
                        }

                        if (boundaryRight < width)
                        {
                            int remainW = width - boundaryRight;
                            b1.CopyPixels(
                                new Int32Rect(boundaryRight, y, remainW, 1),
                                rowBuffer,
                                remainW * bytesPerPixel,
                                0);
                            Buffer.BlockCopy(
                                rowBuffer,
                                0,
                                merged,
                                rowOffset + boundaryRight * bytesPerPixel,
                                remainW * bytesPerPixel);
                        }
                    }
                    break;

                default:
                    // Any direction value other than the four handled cases ends here.
                    throw new ArgumentException("Direction must be 1-4");
            }

            return new XImage(BitmapSource.Create(
                width, height, dpiX, dpiY,
                format, null,
                merged, stride));
        }

        /// <summary>
        /// The extension picks the encoder and is matched case-insensitively; an unsupported
        /// extension throws before the file is opened.
        /// </summary>
        public void Save(string path)
        { // 保存图像到文件

            string ext = Path.GetExtension(path).ToLower();
            BitmapEncoder encoder = ext switch
            {
                ".png"                 => new PngBitmapEncoder(),
                ".jpg" or ".jpeg"      => new JpegBitmapEncoder(),
                ".bmp"                 => new BmpBitmapEncoder(),
                ".gif"                 => new GifBitmapEncoder(),
                _                      => throw new NotSupportedException("Unsupported image format: " + ext)
            };

            // Exactly one frame from the held bitmap is written; GifRawBytes plays no part, so a
            // saved GIF is a single frame.
            encoder.Frames.Add(BitmapFrame.Create(_bitmapSource));
            
            // FileMode.Create replaces any existing file at the path.
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                encoder.Save(stream);
            }
        }

        /// <summary>
        /// Where one input landed on the packed sheet: Index is its position in the input list, and
        /// X and Y are its top-left pixel.
        /// </summary>
        public record PlacedImage(
            int Index,
            XImage Image,
            int X,
            int Y);

        public static (XImage, List<PlacedImage>) PackImages(List<XImage> images)
        {
            if (images == null || images.Count == 0)
                throw new ArgumentException("images 不能为空");

            // 将所有图像以Item3传入，以直接获得其可绘制的实例
            var sorted = images
                .Select((img, idx) => (image: img, index: idx, bmp: img.GetBitmapForPixelOperations()))
                .ToList()
                .OrderByDescending(x => x.bmp.PixelHeight)
                .ToList();

            // 目标宽度自动计算
            int targetWidth = sorted.Sum(x => x.bmp.PixelWidth);
            // The sort is by descending height, and LINQ's ordering is stable, so equal heights
            // keep their input order. Example with inputs 40×30, 20×50 and 10×10: they place at X
            // 0, 20 and 60 on Y 0, giving a 70×50 sheet.
            int maxWidth = 0, maxHeight = 0;

            int curX = 0, curY = 0;
            int rowHeight = 0;
            var placed = new List<PlacedImage>();

            // The cursor moves right by each width, and rowHeight tracks the tallest image in the
            // current row.
            foreach (var (image, index, bmp) in sorted)
            {
                 // 换行
                if (curX + bmp.PixelWidth > targetWidth && curX > 0)
                {
                    // On a wrap, the finished row's width counts toward the sheet width and the
                    // next row starts below its tallest image.
                    maxWidth = Math.Max(maxWidth, curX);
                    curY += rowHeight;
                    curX = 0;
                    rowHeight = 0;
                }

                placed.Add(new PlacedImage(
                    index,
                    image,
                    curX,
                    curY
                ));

                curX += bmp.PixelWidth;
                rowHeight = Math.Max(rowHeight, bmp.PixelHeight);
            }

            // 计算目标高度（包含最后一行）
            maxWidth = Math.Max(maxWidth, curX);
            // The last row is never closed inside the loop, so its width and height are added
            // here.
            maxHeight = curY + rowHeight;



            // 创建目标大图
            var writeBitmap = new WriteableBitmap(
                maxWidth,
                maxHeight,
                96, // DPI X
                96, // DPI Y
                PixelFormats.Bgra32, // 统一格式，避免转换
                null // 无调色板
            );

            // 逐个复制图像到目标位置
            foreach (var p in placed)
            {
                // Decoded again rather than reusing the sorted tuple; for a GIF this decodes the
                // raw bytes a second time.
                var bmp = p.Image.GetBitmapForPixelOperations();
                var sourceRect = new Int32Rect(0, 0, bmp.PixelWidth, bmp.PixelHeight);

                // 获取源图像的像素数据
                int stride = bmp.PixelWidth * (bmp.Format.BitsPerPixel / 8);
                byte[] pixels = new byte[bmp.PixelHeight * stride];
                bmp.CopyPixels(sourceRect, pixels, stride, 0);

                // 锁定目标位图，准备写入
                writeBitmap.Lock();
                // The back buffer may only be written between Lock and Unlock, and the dirty
                // rectangle must be added before Unlock; the finally block ensures Unlock runs
                // even if a copy throws.
                try
                {
                    // 计算目标地址
                    IntPtr targetPtr = writeBitmap.BackBuffer +
                                      p.Y * writeBitmap.BackBufferStride +
                                      p.X * 4;

                    // 逐行复制像素
                    for (int row = 0; row < bmp.PixelHeight; row++)
                    {
                        // BackBufferStride can be wider than the source row, so rows are copied
                        // one at a time to the right pointer offsets instead of as one block.
                        int srcOffset = row * stride;
                        IntPtr dstOffset = targetPtr + (row * writeBitmap.BackBufferStride);

                        // 手动复制每行像素
                        Marshal.Copy(pixels, srcOffset, dstOffset, stride);
                    }

                    // 标记区域为脏区域，确保系统会刷新
                    writeBitmap.AddDirtyRect(new Int32Rect(p.X, p.Y, bmp.PixelWidth, bmp.PixelHeight));
                }
                finally
                {
                    writeBitmap.Unlock();
                }
            }

            // 按 index 排序恢复原始顺序并输出
            var orderedPlaced = placed.OrderBy(p => p.Index).ToList();
            // The returned list is sorted by Index, so its i-th entry describes images[i].
            var packedImage = new XImage(writeBitmap);

            return (packedImage, orderedPlaced);
        }

        /// <summary>
        /// 拼接图片
        /// </summary>
        /// <param name="images">图片列表</param>
        /// <param name="spacing">相互距离</param>
        /// <param name="direction">0：排列为一列；1：排列为一行</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static XImage ConcatImages(List<XImage> images, int spacing, int direction)
        {
            // Every image must match the first one's size, so each tile occupies the same w × h
            // cell.
            if (images == null || images.Count == 0)
                throw new ArgumentException("images 不能为空");

            // 统一获取所有图像的可操作bitmap
            var bitmaps = images.Select(img => img.GetBitmapForPixelOperations()).ToList();

            // 所有图片必须尺寸一致
            int w = bitmaps[0].PixelWidth;
            int h = bitmaps[0].PixelHeight;
            foreach (var bmp in bitmaps)
            {
                if (bmp.PixelWidth != w || bmp.PixelHeight != h)
                    throw new ArgumentException("所有图片必须尺寸一致");
            }

            int n = images.Count;
            int totalW, totalH;

            // Example with three 100×40 images and spacing 5: direction 0 gives a 100×130 sheet
            // with tiles at y 0, 45 and 90, and direction 1 gives 310×40 with tiles at x 0, 105
            // and 210.
            if (direction == 0)
            {
                // 纵向拼接（排成一列，y方向依次叠放）
                totalW = w;
                totalH = h * n + spacing * (n - 1);
            }
            else if (direction == 1)
            {
                // 横向拼接（排成一行，x方向依次排开）
                totalW = w * n + spacing * (n - 1);
                totalH = h;
            }
            else
            {
                throw new ArgumentException("direction 只能为0(向下)或1(向右)");
            }

            var writeBitmap = new WriteableBitmap(
                totalW,
                totalH,
                96,
                96,
                PixelFormats.Bgra32,
                null
            );

            for (int i = 0; i < n; i++)
            {
                // Each tile's step is one tile size plus the spacing along the chosen axis; the
                // other coordinate stays 0.
                int x = direction == 1 ? i * (w + spacing) : 0;
                int y = direction == 0 ? i * (h + spacing) : 0;

                var bmp = bitmaps[i];
                var sourceRect = new Int32Rect(0, 0, w, h);
                int stride = w * (bmp.Format.BitsPerPixel / 8);
                byte[] pixels = new byte[h * stride];
                bmp.CopyPixels(sourceRect, pixels, stride, 0);

                writeBitmap.Lock();
                try
                {
                    IntPtr targetPtr = writeBitmap.BackBuffer + y * writeBitmap.BackBufferStride + x * 4;
                    for (int row = 0; row < h; row++)
                    {
                        // As in PackImages, rows are copied one at a time because the back
                        // buffer's stride can exceed the tile's row length.
                        Marshal.Copy(pixels, row * stride, targetPtr + row * writeBitmap.BackBufferStride, stride);
                    }
                    writeBitmap.AddDirtyRect(new Int32Rect(x, y, w, h));
                }
                finally
                {
                    writeBitmap.Unlock();
                }
            }

            return new XImage(writeBitmap);
        }

    }

}
