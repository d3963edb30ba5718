// The capture app's part: opens the virtual camera as a capture app does, prints the formats its
// pin offers, connects it to a renderer that saves each frame as a BMP, runs, and stops.
using System;
using System.IO;
using System.Threading;
using DirectShow;

namespace CaptureApp
{
    class Program : ISampleGrabberCB
    {
        readonly string Folder;
        readonly int Wanted;
        readonly BitmapInfoHeader Header;
        readonly ManualResetEvent Done = new ManualResetEvent(false);
        /// <summary>
        /// Frames written so far. It also numbers the next file name, so the first frame is saved
        /// as frame_000.bmp.
        /// </summary>
        int Saved;

        Program(string folder, int wanted, BitmapInfoHeader header)
        {
            Folder = folder;
            Wanted = wanted;
            Header = header;
        }

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: CaptureApp <output folder> [frames]");
                return 2;
            }
            Directory.CreateDirectory(args[0]);
            var filter = new Camo.CamoFilter();
            var renderer = new SampleGrabber();
            var graph = new FilterGraph();
            graph.AddFilter(filter, "Camo");
            graph.AddFilter(renderer, "Renderer");

            // Pins[0] is the filter's capture pin. The cast throws at run time if that pin does
            // not implement IAMStreamConfig.
            var config = (IAMStreamConfig)filter.Pins[0];
            config.GetNumberOfCapabilities(out int count, out _);
            for (int i = 0; i < count; i++)
            {
                config.GetStreamCaps(i, out var mt, out var caps);
                var bmi = (BitmapInfoHeader)mt;
                // MinFrameInterval is in 100-nanosecond units, so 10000000 divided by it gives
                // frames per second: an interval of 333333 prints 30.
                Console.WriteLine($"Format {i}: {bmi.Width}x{bmi.Height} RGB{bmi.BitCount}, {10000000 / caps.MinFrameInterval} fps");
                // Only the header was needed, so the format block of the type that GetStreamCaps
                // handed back is freed right away.
                mt.Free();
            }

            int hr = graph.Connect(filter.Pins[0], renderer.Pins[0]);
            if (hr < 0)
            {
                Console.Error.WriteLine($"Connect failed: 0x{hr:X8}");
                return 1;
            }
            // The header is read from the renderer pin's type after Connect, so it describes the
            // format actually agreed on. The frame count defaults to 5.
            var saver = new Program(args[0], args.Length > 1 ? int.Parse(args[1]) : 5, (BitmapInfoHeader)renderer.Pins[0].CurrentMediaType);
            // In the sample grabber's convention, 1 selects BufferCB, which receives a pointer to
            // each sample's bytes.
            renderer.SetCallback(saver, 1);
            graph.Run();
            // Blocks this thread until BufferCB has saved the wanted number of frames and set
            // Done, since the frames arrive on the pin's streaming thread.
            saver.Done.WaitOne();
            graph.Stop();
            return 0;
        }

        /// <summary>
        /// Writes each sample as one BMP file: a 14-byte file header and a 40-byte info header (54
        /// bytes in all), then the sample bytes unchanged.
        /// </summary>
        public int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
        {
            // Samples that arrive after the last wanted frame, before Stop ends streaming, are
            // ignored.
            if (Saved >= Wanted)
                return 0;
            var data = new byte[BufferLen];
            System.Runtime.InteropServices.Marshal.Copy(pBuffer, data, 0, BufferLen);
            string path = Path.Combine(Folder, $"frame_{Saved:D3}.bmp");
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write((byte)'B');
                writer.Write((byte)'M');
                // File size field: the 54 header bytes plus the pixel data. For example, 640x480
                // RGB24 gives 54 + 921600 = 921654.
                writer.Write(54 + BufferLen);
                // The two reserved 16-bit words, written together as one zero int.
                writer.Write(0);
                // Offset of the pixel data, which starts right after both headers.
                writer.Write(54);
                // Size of the info header that follows.
                writer.Write(40);
                writer.Write(Header.Width);
                writer.Write(Header.Height);
                writer.Write(Header.Planes);
                writer.Write(Header.BitCount);
                // Compression 0 is BI_RGB, meaning uncompressed pixels.
                writer.Write(0);
                // Image size field: exactly the sample's byte count.
                writer.Write(BufferLen);
                // The last four int fields: horizontal and vertical pixels per meter, colors used
                // and colors important, all zero.
                writer.Write(new byte[16]);
                writer.Write(data);
            }
            Console.WriteLine($"Saved {path} at {SampleTime:F2} s");
            // Done is set once, on the frame that brings the count to Wanted.
            if (++Saved == Wanted)
                Done.Set();
            return 0;
        }
    }
}
