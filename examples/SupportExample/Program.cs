// The libraries' example: writes a picture into a video processor's shared output texture, as
// the companion app does, and reads that frame back through FilterSupport, as the filter does.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using CamoSupport;
using CamoFilterSupport;

namespace SupportExample
{
    static unsafe class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SupportExample <picture> <output image> [shared handle]");
                return 2;
            }
            using (var device = new VideoDevice())
            using (var picture = new Bitmap(args[0]))
            using (var processor = device.CreateVideoProcessor(picture.Width, picture.Height))
            {
                Console.WriteLine($"Device: {device.DeviceDescription}");
                // From here on, sizes come from the processor's output rather than from the
                // picture. Both the locked rectangle and the frame buffer use them.
                int width = processor.OutputWidth, height = processor.OutputHeight;
                // Format32bppArgb stores each pixel as 4 bytes in B, G, R, A order. Stride is the
                // row pitch handed to UpdateSubresource.
                var pixels = picture.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                // Opens the processor's shared texture on this device, copies the locked pixels
                // into subresource 0 (a null box means the whole subresource), then drops the
                // reference that the open took.
                ID3D11Texture2D* texture;
                ((ID3D11Device*)device.DeviceHandle)->OpenSharedResource((void*)processor.SharedSurfaceHandle, &texture);
                ((ID3D11DeviceContext*)device.DeviceContextHandle)->UpdateSubresource(texture, 0, null, (void*)pixels.Scan0, (uint)pixels.Stride, 0);
                texture->Release();
                // Unlocked only after UpdateSubresource has read from Scan0.
                picture.UnlockBits(pixels);
                Console.WriteLine($"Wrote {width}x{height} into shared surface {processor.SharedSurfaceHandle}");

                // A third argument makes the read use another shared handle instead of this
                // processor's own, such as one another process printed.
                int handle = args.Length > 2 ? int.Parse(args[2]) : processor.SharedSurfaceHandle;
                // Room for one tightly packed frame at 3 bytes per pixel: 1280x720 needs 2764800
                // bytes.
                var frame = Marshal.AllocHGlobal(width * height * 3);
                try
                {
                    using (var support = new FilterSupport())
                    {
                        // FilterSupport is disposed right after the single copy. The frame buffer
                        // then holds rows of width*3 bytes with no padding.
                        support.CopyFrame(new IntPtr(handle), frame, width, height, false);
                    }
                    using (var output = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                    {
                        var bits = output.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                        // Bitmap rows are padded to Stride, a multiple of 4, so each packed row is
                        // copied separately. For width 1, a row has 3 source bytes but a Stride of
                        // 4.
                        for (int y = 0; y < height; y++)
                            Buffer.MemoryCopy((byte*)frame + y * width * 3, (byte*)bits.Scan0 + y * bits.Stride, width * 3, width * 3);
                        output.UnlockBits(bits);
                        output.Save(args[1], ImageFormat.Png);
                    }
                    Console.WriteLine($"Saved {args[1]}");
                }
                catch (FilterSupportException e)
                {
                    // InnerException may be null, and then nothing is printed after the second
                    // colon.
                    Console.Error.WriteLine($"FilterSupportException: {e.Message}: {e.InnerException?.Message}");
                    return 1;
                }
                finally
                {
                    // Runs on the error return as well, so the unmanaged frame buffer is freed
                    // either way.
                    Marshal.FreeHGlobal(frame);
                }
            }
            return 0;
        }
    }
}
