/*
 * Checks the native support layer against the in-memory Direct3D objects. FilterSupport.CopyFrame
 * reads a processor's shared texture into a BGR buffer, upright or flipped, and throws
 * FilterSupportException on a bad handle or size. The dispose tests call Dispose twice, then check
 * through reflection that the native pointers were cleared. Planted objects made by Native.Object
 * with a count of 2 must end at 1, which means exactly one release.
 */
using System;
using System.Runtime.InteropServices;
using CamoFilterSupport;
using CamoSupport;
using Xunit;

namespace Camo.Tests
{
    public unsafe class SupportTests
    {
        [Fact]
        public void CopyFrameWritesTheSharedTextureAsBgrAndFlips()
        {
            using (var device = new VideoDevice())
            using (var processor = device.CreateVideoProcessor(5, 3))
            using (var support = new FilterSupport())
            {
                Assert.False(string.IsNullOrWhiteSpace(device.DeviceDescription));
                Assert.Equal(new[] { 5, 3 }, new[] { processor.OutputWidth, processor.OutputHeight });
                var bgra = Gpu.Pattern(5, 3);
                Gpu.Write(device, processor, bgra);
                var frame = new byte[5 * 3 * 3];
                fixed (byte* destination = frame)
                {
                    // 45 = 5 * 3 * 3, the bytes of one BGR frame of the 5x3 texture.
                    Assert.Equal(45, support.CopyFrame(new IntPtr(processor.SharedSurfaceHandle), (IntPtr)destination, 5, 3, false));
                    Assert.Equal(Gpu.Bgr(bgra, 5, 3, false), frame);
                    // Reversing the whole array also reverses the byte order inside each pixel, so
                    // the flipped copy works on a different picture.
                    Array.Reverse(bgra);
                    Gpu.Write(device, processor, bgra);
                    support.CopyFrame(new IntPtr(processor.SharedSurfaceHandle), (IntPtr)destination, 5, 3, true);
                    Assert.Equal(Gpu.Bgr(bgra, 5, 3, true), frame);
                }
            }
        }

        [Fact]
        public void CopyFrameFailuresThrowFilterSupportException()
        {
            using (var device = new VideoDevice())
            using (var processor = device.CreateVideoProcessor(5, 3))
            using (var support = new FilterSupport())
            {
                // 72 bytes, room for a 6x4 BGR frame, so the size mismatch below is the only fault
                // in that call.
                var frame = Marshal.AllocHGlobal(6 * 4 * 3);
                // Handle + 1 opens no texture, and the exception must wrap the underlying failure.
                var unknown = Assert.Throws<FilterSupportException>(() => support.CopyFrame(new IntPtr(processor.SharedSurfaceHandle + 1), frame, 5, 3, false));
                Assert.NotNull(unknown.InnerException);
                Assert.Throws<FilterSupportException>(() => support.CopyFrame(new IntPtr(processor.SharedSurfaceHandle), frame, 6, 4, false));
                Marshal.FreeHGlobal(frame);
            }
        }

        [Fact]
        public void DisposeReleasesDevicesSurfacesAndTheSharedTextureOnce()
        {
            var device = new VideoDevice();
            var processor = device.CreateVideoProcessor(5, 3);
            int handle = processor.SharedSurfaceHandle;
            var support = new FilterSupport();
            var frame = Marshal.AllocHGlobal(5 * 3 * 3);
            // One copy first, so the support object holds a device, a context and surfaces before
            // it is disposed.
            support.CopyFrame(new IntPtr(handle), frame, 5, 3, false);
            support.Dispose();
            support.Dispose();
            foreach (var name in new[] { "Device", "DeviceContext", "CurrentSurface", "CurrentMemorySurface" })
            {
                // Each named field holds an object whose private ptr field must be null after
                // Dispose.
                var holder = typeof(FilterSupport).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(support);
                Assert.True(Native.Field(holder, "ptr") == null, name);
            }

            processor.Dispose();
            processor.Dispose();
            Assert.Equal(0, processor.SharedSurfaceHandle);
            using (var other = new FilterSupport())
                Assert.Throws<FilterSupportException>(() => other.CopyFrame(new IntPtr(handle), frame, 5, 3, false));
            Marshal.FreeHGlobal(frame);
            device.Dispose();
            device.Dispose();
            Assert.Equal(IntPtr.Zero, device.DeviceHandle);
            Assert.Equal(IntPtr.Zero, device.DeviceContextHandle);
        }

        [Fact]
        public void PreviewDisposeReleasesTheSwapChainOnce()
        {
            var preview = new VideoPreview();
            Assert.Equal(IntPtr.Zero, preview.WindowHandle);
            // With no window, moving the preview must not throw.
            preview.MovePreview(0, 0, 320, 180);
            // A fake swap chain with a count of 2: ending at 1 shows that it was released once and
            // not twice.
            int* swapChain = Native.Object(2);
            Native.SetField(preview, "SwapChain", swapChain);
            preview.Dispose();
            preview.Dispose();
            Assert.Equal(1, *swapChain);
            Assert.True(Native.Field(preview, "SwapChain") == null);
            Marshal.FreeHGlobal((IntPtr)swapChain);
        }

        [Fact]
        public void AudioSinkDisposeStopsAndClosesPinDriverAndBufferOnce()
        {
            var sink = new AudioSink();
            // Called before the sink runs, this must return rather than block.
            sink.WaitForWriteTime();
            // Marks the sink as running without starting it, so Dispose has something to stop.
            typeof(AudioSink).GetField("_running", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(sink, true);
            int* pin = Native.Object(2), driver = Native.Object(2);
            Native.SetField(sink, "_pin", pin);
            Native.SetField(sink, "_driver", driver);
            Native.SetField(sink, "_buffer", (void*)Marshal.AllocHGlobal(64));
            Assert.True(sink.Running);
            sink.Dispose();
            sink.Dispose();
            Assert.False(sink.Running);
            Assert.Equal(new[] { 1, 1 }, new[] { *pin, *driver });
            Assert.True(Native.Field(sink, "_buffer") == null);
            // The test owns the fake pin and driver, whose counts stay above zero, so it frees
            // them itself.
            Marshal.FreeHGlobal((IntPtr)pin);
            Marshal.FreeHGlobal((IntPtr)driver);
        }
    }
}
