/*
 * Test helpers that play both ends of the filter. AppData points the configuration folder at a
 * fresh temporary folder. Capture builds a graph in which the filter feeds a sample grabber and
 * queues a copy of every buffer it receives. Companion plays the companion app over a loopback TCP
 * socket whose port it writes to the connection file. Gpu builds BGRA pictures, their expected BGR
 * bytes and 12-byte GPU frames, and writes pictures into shared textures; Native reads and writes
 * private pointer fields so tests can plant counted objects.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using CamoSupport;
using DirectShow;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Camo.Tests
{
    /// <summary>Points the application-data folder at a new temporary folder before the filter reads it.</summary>
    static class AppData
    {
        public static readonly string Folder;

        static AppData()
        {
            // A new GUID for each run keeps runs from reading each other's files; XDG_CONFIG_HOME
            // is set to the new root, and Folder is the subfolder under it where the tests put the
            // filter's files.
            string root = Path.Combine(Path.GetTempPath(), "camo-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            Folder = Path.Combine(root, "Zallarex", "Camo");
            Directory.CreateDirectory(Folder);
        }

        public static string PathOf(string name) => Path.Combine(Folder, name);
    }

    /// <summary>What a capture app does: the filter in a graph, its pin connected to a renderer that keeps each sample.</summary>
    sealed class Capture : ISampleGrabberCB
    {
        public readonly CamoFilter Filter;
        public readonly SampleGrabber Renderer = new SampleGrabber();
        public readonly FilterGraph Graph = new FilterGraph();
        readonly BlockingCollection<byte[]> Frames = new BlockingCollection<byte[]>();

        public Capture(string resolution = null)
        {
            string config = AppData.PathOf("camo_resolution.config");
            // Without a resolution no file is written, so the filter uses its default size.
            if (resolution != null)
                File.WriteAllText(config, resolution + "\n");
            Filter = new CamoFilter();
            Graph.AddFilter(Filter, "Camo");
            Graph.AddFilter(Renderer, "Renderer");
            // Deleted once the filter is in the graph, so the next Capture that is given no
            // resolution finds no leftover file.
            File.Delete(config);
            Assert.Equal(0, Graph.Connect(Filter.Pins[0], Renderer.Pins[0]));
            // For the DirectShow sample grabber, 1 selects BufferCB rather than SampleCB.
            Renderer.SetCallback(this, 1);
        }

        public BitmapInfoHeader Format => (BitmapInfoHeader)Renderer.Pins[0].CurrentMediaType;

        /// <summary>
        /// Copies the buffer before returning, because it belongs to the sample and is valid only
        /// during the call; Frames queues the copies for Next.
        /// </summary>
        public int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
        {
            var frame = new byte[BufferLen];
            Marshal.Copy(pBuffer, frame, 0, BufferLen);
            Frames.Add(frame);
            return 0;
        }

        public byte[] Next()
        {
            // Waits up to 15000 ms for the oldest queued frame and fails the test if none comes.
            Assert.True(Frames.TryTake(out var frame, 15000), "no frame arrived");
            return frame;
        }
    }

    /// <summary>The companion app's side of the filter's protocol.</summary>
    sealed class Companion : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which the constructor writes to
        /// camo_connection as a 4-byte integer in machine byte order.
        /// </summary>
        readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
        TcpClient Client;
        public string ClientName;

        public Companion()
        {
            Listener.Start();
            File.WriteAllBytes(AppData.PathOf("camo_connection"), BitConverter.GetBytes(((IPEndPoint)Listener.LocalEndpoint).Port));
        }

        public void Accept()
        {
            // Any earlier connection is closed before waiting for the filter's next one.
            Client?.Close();
            var accept = Listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(15000), "the filter did not connect");
            Client = accept.Result;
            var reader = new BinaryReader(Client.GetStream());
            // The filter first sends its name: a 4-byte length, then that many UTF-8 bytes.
            ClientName = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
        }

        /// <summary>Sends a frame; when the filter has left this connection, waits for its next one.</summary>
        public void Send(byte[] frame)
        {
            // Each frame goes out as a 4-byte length followed by its bytes; an IOException on the
            // length means the filter dropped this connection, so the length is sent again on the
            // next one.
            try
            {
                Client.GetStream().Write(BitConverter.GetBytes(frame.Length), 0, 4);
            }
            catch (IOException)
            {
                Accept();
                Client.GetStream().Write(BitConverter.GetBytes(frame.Length), 0, 4);
            }
            Client.GetStream().Write(frame, 0, frame.Length);
        }

        public void Dispose()
        {
            // The connection file goes first, so no later Capture finds the port of a listener
            // that is closing.
            File.Delete(AppData.PathOf("camo_connection"));
            Client?.Close();
            Listener.Stop();
        }
    }

    static unsafe class Gpu
    {
        /// <summary>Writes BGRA rows, top row first, into the processor's shared output texture.</summary>
        public static void Write(VideoDevice device, VideoProcessorDevice processor, byte[] bgra)
        {
            ID3D11Texture2D* texture;
            // The processor's handle opens its shared texture; a row pitch of width * 4 bytes
            // matches the tightly packed BGRA array.
            Assert.Equal(0, ((ID3D11Device*)device.DeviceHandle)->OpenSharedResource((void*)processor.SharedSurfaceHandle, &texture));
            fixed (byte* pixels = bgra)
                ((ID3D11DeviceContext*)device.DeviceContextHandle)->UpdateSubresource(texture, 0, null, pixels, (uint)processor.OutputWidth * 4, 0);
            texture->Release();
        }

        /// <summary>A BGRA picture whose bytes tell their row, column and channel apart.</summary>
        public static byte[] Pattern(int width, int height)
        {
            var bgra = new byte[width * height * 4];
            for (int i = 0; i < bgra.Length; i++)
                bgra[i] = (byte)(i % 4 == 3 ? 255 : (i / 4 / width) * 16 + (i / 4 % width) * 3 + i % 4);
            return bgra;
        }

        /// <summary>The BGR (RGB24) bytes of a BGRA picture, rows bottom-up when flip is true.</summary>
        public static byte[] Bgr(byte[] bgra, int width, int height, bool flip)
        {
            var bgr = new byte[width * height * 3];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    for (int c = 0; c < 3; c++)
                        bgr[(((flip ? height - 1 - y : y) * width) + x) * 3 + c] = bgra[(y * width + x) * 4 + c];
            return bgr;
        }

        /// <summary>The companion's 12-byte frame: width, height and shared texture handle.</summary>
        public static byte[] Frame(int width, int height, int handle)
        {
            var frame = new byte[12];
            // Three 4-byte integers in machine byte order: width at 0, height at 4, handle at 8.
            BitConverter.GetBytes(width).CopyTo(frame, 0);
            BitConverter.GetBytes(height).CopyTo(frame, 4);
            BitConverter.GetBytes(handle).CopyTo(frame, 8);
            return frame;
        }
    }

    static unsafe class Native
    {
        public static void* Field(object owner, string name)
        {
            // Finds a non-public instance field by name and unboxes its pointer from the Pointer
            // object that reflection returns.
            var field = owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            return Pointer.Unbox(field.GetValue(owner));
        }

        public static void SetField(object owner, string name, void* value)
        {
            var field = owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            // The emitted method skips visibility checks, loads the owner and the address, and
            // stores the address into the pointer field with Stfld.
            var setter = new System.Reflection.Emit.DynamicMethod("Set" + name, null, new[] { typeof(object), typeof(IntPtr) }, owner.GetType(), true);
            var il = setter.GetILGenerator();
            il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
            il.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);
            il.Emit(System.Reflection.Emit.OpCodes.Stfld, field);
            il.Emit(System.Reflection.Emit.OpCodes.Ret);
            setter.Invoke(null, new object[] { owner, (IntPtr)value });
        }

        /// <summary>A native object as the stand-in lays it out: its reference count first.</summary>
        public static int* Object(int references)
        {
            // 16 bytes with the reference count in the first int, where Com.AddRef and Com.Release
            // read it; the caller frees the memory.
            var p = (int*)Marshal.AllocHGlobal(16);
            *p = references;
            return p;
        }
    }
}
