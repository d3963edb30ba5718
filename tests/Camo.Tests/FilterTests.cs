/*
 * Drives the capture filter the way an application would, through the Capture and Companion
 * helpers. It checks what the filter offers, which media types and allocator settings it refuses,
 * and which picture it delivers in each case: no companion, the access file held elsewhere, raw
 * frames, shared GPU textures and frames of the wrong size. The tests share the resolution and
 * connection files in the temporary folder that AppData sets up, so they run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using CamoSupport;
using DirectShow;
using Sonic;
using Xunit;

namespace Camo.Tests
{
    public class FilterTests
    {
        /// <summary>
        /// Touching AppData.Folder runs its static constructor, which points the configuration
        /// folder at a temporary one before any filter is created.
        /// </summary>
        public FilterTests()
        {
            Assert.NotNull(AppData.Folder);
        }

        [Fact]
        public void OffersOneRgb24FormatAt30FpsSizedByTheConfigFile()
        {
            // No resolution is written, so this capture checks the defaults: 1280x720 RGB24.
            var capture = new Capture();
            var pin = (CamoStream)capture.Filter.Pins[0];
            var format = (VideoInfoHeader)pin.CurrentMediaType;
            Assert.Equal(MediaSubType.RGB24, pin.CurrentMediaType.subType);
            Assert.Equal(new[] { 1280, 720, 24 }, new[] { format.BmiHeader.Width, format.BmiHeader.Height, format.BmiHeader.BitCount });
            // 333333 is the frame interval in 100-nanosecond units: 10,000,000 / 30 rounded down,
            // that is 30 frames per second.
            Assert.Equal(333333, format.AvgTimePerFrame);
            Assert.Equal(0, pin.GetNumberOfCapabilities(out int count, out int size));
            // One capability, described by a 128-byte caps structure, so index 1 below is past the
            // end and gives S_FALSE.
            Assert.Equal(new[] { 1, 128 }, new[] { count, size });
            Assert.Equal(0, pin.GetStreamCaps(0, out var offered, out var caps));
            Assert.Equal(1280, caps.MaxOutputSize.Width);
            Assert.Equal(333333, caps.MaxFrameInterval);
            Assert.Equal((int)COMHelper.S_FALSE, pin.GetStreamCaps(1, out offered, out caps));
            Assert.Equal(0, pin.GetLatency(out long latency));
            Assert.Equal(333333, latency);
            var properties = new AllocatorProperties();
            pin.GetAllocatorProperties(properties);
            // One RGB24 frame: 1280 * 720 * 3 = 2,764,800 bytes.
            Assert.Equal(1280 * 720 * 3, properties.cbBuffer);
            // 2 is the DirectShow misc flag that marks a filter as a source.
            Assert.Equal(2, capture.Filter.GetMiscFlags());

            // A resolution written to the config file before the filter is created replaces the
            // default.
            var configured = new Capture("640x480").Format;
            Assert.Equal(new[] { 640, 480 }, new[] { configured.Width, configured.Height });
        }

        [Fact]
        public void RefusesOtherTypesSubtypesIntervalsAndAllocators()
        {
            var filter = new Capture("64x36").Filter;
            // Fetches a fresh copy of the only offered type, so each case below starts from a type
            // the filter accepts and changes one thing.
            Func<AMMediaType> offered = () => { var type = new AMMediaType(); filter.GetMediaType(0, ref type); return type; };
            Assert.Equal(0, filter.CheckMediaType(offered()));
            Assert.Equal((int)COMHelper.E_POINTER, filter.CheckMediaType(null));
            var mt = offered();
            mt.majorType = Guid.Empty;
            Assert.Equal((int)COMHelper.VFW_E_INVALIDMEDIATYPE, filter.CheckMediaType(mt));
            mt = offered();
            mt.subType = Guid.Empty;
            Assert.Equal((int)COMHelper.VFW_E_INVALIDMEDIATYPE, filter.CheckMediaType(mt));
            // The same type, now also without its format block, stays invalid.
            mt.Free();
            Assert.Equal((int)COMHelper.VFW_E_INVALIDMEDIATYPE, filter.CheckMediaType(mt));
            var header = (VideoInfoHeader)offered();
            // 666666 is twice the offered interval (15 frames per second) and is refused as an
            // invalid type; the same header with 32 bits per pixel is refused as not accepted
            // instead.
            header.AvgTimePerFrame = 666666;
            mt = offered();
            AMMediaType.SetFormat(ref mt, ref header);
            Assert.Equal((int)COMHelper.VFW_E_INVALIDMEDIATYPE, filter.CheckMediaType(mt));
            header.BmiHeader.BitCount = 32;
            AMMediaType.SetFormat(ref mt, ref header);
            Assert.Equal((int)COMHelper.VFW_E_TYPE_NOT_ACCEPTED, filter.CheckMediaType(mt));
            Assert.Equal((int)COMHelper.VFW_S_NO_MORE_ITEMS, filter.GetMediaType(1, ref mt));

            // 6911 is one byte short of a 64x36 RGB24 frame (6912), so this suggestion fails; -1
            // leaves a field unspecified, and with every field at -1 the suggestion is accepted.
            var suggested = new AllocatorProperties { cbBuffer = 64 * 36 * 3 - 1, cbAlign = -1, cbPrefix = -1, cBuffers = -1 };
            Assert.Equal((int)COMHelper.E_FAIL, filter.SuggestAllocatorProperties(suggested));
            suggested.cbBuffer = -1;
            Assert.Equal(0, filter.SuggestAllocatorProperties(suggested));
        }

        [Fact]
        public void ShowsTheConfigurePictureWithoutCompanion()
        {
            var capture = new Capture("320x180");
            // No Companion runs and no connection file exists, so the expected picture is the
            // configure one: first pixel 63,63,63, with some 255 bytes elsewhere.
            capture.Graph.Run();
            var frame = capture.Next();
            capture.Graph.Stop();
            Assert.Equal(320 * 180 * 3, frame.Length);
            Assert.Equal(new byte[] { 63, 63, 63 }, frame.Take(3));
            Assert.Contains((byte)255, frame);
        }

        [Fact]
        public void ShowsTheAlreadyUsingPictureWhileAnotherHoldsTheAccessFile()
        {
            var capture = new Capture("320x180");
            capture.Graph.Run();
            var configure = capture.Next();
            // The connection file names port 1 while this process holds camo_access open; the
            // picture expected then shares its first pixel with the configure picture but differs
            // elsewhere.
            File.WriteAllBytes(AppData.PathOf("camo_connection"), BitConverter.GetBytes(1));
            try
            {
                using (new FileStream(AppData.PathOf("camo_access"), FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    var inUse = capture.Next();
                    Assert.Equal(configure.Take(3), inUse.Take(3));
                    Assert.NotEqual(configure, inUse);
                    capture.Graph.Stop();
                }
            }
            finally
            {
                // Deleted in finally, so no later test finds this connection file.
                File.Delete(AppData.PathOf("camo_connection"));
            }
        }

        [Fact]
        public void RawFramesLandBottomUp()
        {
            using (var companion = new Companion())
            {
                var capture = new Capture("64x36");
                capture.Graph.Run();
                // The filter connects once the graph runs, and Accept reads the name it sends
                // first.
                companion.Accept();
                Assert.False(string.IsNullOrWhiteSpace(companion.ClientName));
                var bgra = Gpu.Pattern(64, 36);
                // An empty frame goes out first; the frame taken next must still be the full
                // picture.
                companion.Send(new byte[0]);
                // The picture goes out top row first, and the captured frame must hold the same
                // rows bottom-up.
                companion.Send(Gpu.Bgr(bgra, 64, 36, false));
                var frame = capture.Next();
                capture.Graph.Stop();
                Assert.Equal(Gpu.Bgr(bgra, 64, 36, true), frame);
            }
        }

        [Fact]
        public void GpuFramesAreCopiedFromTheSharedTextureAndFailuresShowConfigure()
        {
            string report = AppData.PathOf("hw_error.txt");
            // Deleted first, so the assertion below reads only this test's report.
            File.Delete(report);
            using (var companion = new Companion())
            using (var device = new VideoDevice())
            using (var processor = device.CreateVideoProcessor(64, 36))
            {
                var bgra = Gpu.Pattern(64, 36);
                Gpu.Write(device, processor, bgra);
                var capture = new Capture("64x36");
                capture.Graph.Run();
                companion.Accept();
                // A 12-byte frame names the shared texture instead of carrying pixels; the filter
                // must copy it out as flipped BGR.
                companion.Send(Gpu.Frame(64, 36, processor.SharedSurfaceHandle));
                Assert.Equal(Gpu.Bgr(bgra, 64, 36, true), capture.Next());

                // Handle + 1 names no texture, so the filter shows the configure picture and
                // writes the hw_error report.
                companion.Send(Gpu.Frame(64, 36, processor.SharedSurfaceHandle + 1));
                var configure = capture.Next();
                capture.Graph.Stop();
                Assert.Equal(new byte[] { 63, 63, 63 }, configure.Take(3));
                Assert.StartsWith("Could not open the shared surface", File.ReadAllText(report));
            }
        }

        [Fact]
        public void AFrameOfAnotherSizeIsBlackAndReportedOncePerRun()
        {
            string report = AppData.PathOf("res_error.txt");
            File.Delete(report);
            using (var companion = new Companion())
            {
                var capture = new Capture("64x36");
                capture.Graph.Run();
                companion.Accept();
                // An all-255 RGB24 frame of the right size comes through without any black bytes.
                companion.Send(Enumerable.Repeat((byte)255, 64 * 36 * 3).ToArray());
                Assert.DoesNotContain((byte)0, capture.Next());
                // A 32x18 raw frame is 1728 bytes instead of 6912, so the filter sends a black
                // frame and writes the res_error report.
                companion.Send(new byte[32 * 18 * 3]);
                Assert.Equal(new byte[64 * 36 * 3], capture.Next());
                Assert.StartsWith("Invalid frame size", File.ReadAllText(report));
                File.Delete(report);
                // A second wrong-size frame, this time a GPU frame, is black too but must write no
                // report, because the report is written once per run.
                companion.Send(Gpu.Frame(32, 18, 1));
                Assert.Equal(new byte[64 * 36 * 3], capture.Next());
                Assert.False(File.Exists(report));

                capture.Graph.Stop();
                // Restarting the graph makes the filter connect again, so Accept takes the new
                // connection before sending.
                capture.Graph.Run();
                companion.Accept();
                companion.Send(Gpu.Frame(32, 18, 1));
                // Takes up to three frames until a black one arrives, since frames from before the
                // mismatch may come first; the new run must write its own report.
                for (int i = 0; i < 3 && capture.Next().Any(b => b != 0); i++) { }
                capture.Graph.Stop();
                Assert.StartsWith("Resolution mismatch", File.ReadAllText(report));
            }
        }

        [Fact]
        public void FilePlaybackOpensExistingFilesOnly()
        {
            string file = Path.GetTempFileName();
            var playback = new DSFilePlayback();
            playback.FileName = file;
            Assert.Equal(file, playback.FileName);
            // Open returns S_OK for an existing file and E_POINTER for an empty name, but a
            // missing file throws an exception whose HResult is VFW_E_NOT_FOUND.
            Assert.Equal(COMHelper.S_OK, new DSFilePlayback().Open(file, false));
            Assert.Equal(COMHelper.E_POINTER, playback.Open("", true));
            var error = Assert.ThrowsAny<Exception>(() => new DSFilePlayback().Open(file + ".missing"));
            Assert.Equal((int)COMHelper.VFW_E_NOT_FOUND, error.HResult);
        }
    }
}
