// Stand-in for the companion desktop app, which can't be had here: it speaks the filter's TCP
// protocol (see ConnectionListener). It listens on 127.0.0.1, writes its port into
// camo_connection, reads the filter's client name, then sends a picture about 30 times a second:
// raw BGR frames, or with --gpu 12-byte frames naming a CamoSupport shared output texture.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CamoSupport;

namespace Companion
{
    static unsafe class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Companion <picture> [--gpu]");
                return 2;
            }
            bool gpu = args.Length > 1 && args[1] == "--gpu";
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zallarex", "Camo");
            string connectionPath = Path.Combine(folder, "camo_connection");
            Directory.CreateDirectory(folder);

            using (var picture = new Bitmap(args[0]))
            using (var device = gpu ? new VideoDevice() : null)
            using (var processor = device?.CreateVideoProcessor(picture.Width, picture.Height))
            {
                int width = picture.Width, height = picture.Height;
                byte[] frame;
                var pixels = picture.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, gpu ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb);
                if (gpu)
                {
                    ID3D11Texture2D* texture;
                    ((ID3D11Device*)device.DeviceHandle)->OpenSharedResource((void*)processor.SharedSurfaceHandle, &texture);
                    ((ID3D11DeviceContext*)device.DeviceContextHandle)->UpdateSubresource(texture, 0, null, (void*)pixels.Scan0, (uint)pixels.Stride, 0);
                    texture->Release();
                    frame = new byte[12];
                    BitConverter.GetBytes(width).CopyTo(frame, 0);
                    BitConverter.GetBytes(height).CopyTo(frame, 4);
                    BitConverter.GetBytes(processor.SharedSurfaceHandle).CopyTo(frame, 8);
                }
                else
                {
                    frame = new byte[width * height * 3];
                    for (int y = 0; y < height; y++)
                        System.Runtime.InteropServices.Marshal.Copy(pixels.Scan0 + y * pixels.Stride, frame, y * width * 3, width * 3);
                }
                picture.UnlockBits(pixels);

                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Console.CancelKeyPress += (sender, e) => File.Delete(connectionPath);
                try
                {
                    File.WriteAllBytes(connectionPath, BitConverter.GetBytes(port));
                    Console.WriteLine($"Listening on 127.0.0.1:{port}, sending {width}x{height} {(gpu ? "GPU" : "raw")} frames");
                    using (var client = listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        var reader = new BinaryReader(stream);
                        Console.WriteLine("Client: " + Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())));
                        int sent = 0;
                        try
                        {
                            while (true)
                            {
                                stream.Write(BitConverter.GetBytes(frame.Length), 0, 4);
                                stream.Write(frame, 0, frame.Length);
                                sent++;
                                Thread.Sleep(33);
                            }
                        }
                        catch (IOException)
                        {
                            Console.WriteLine($"Client left after {sent} frames");
                        }
                    }
                }
                finally
                {
                    listener.Stop();
                    File.Delete(connectionPath);
                }
            }
            return 0;
        }
    }
}
