/*
 * Runs a background loop that reads a port number from a file, takes an exclusive hold on a second
 * file and connects to that port on the local machine. Once connected it sends its own name as a
 * length-prefixed UTF-8 string, then reads length-prefixed frames and publishes each one through
 * SetNextFrame. GetNextFrame blocks on an auto-reset event until something is published, and only
 * the latest result is kept, so results not yet read are overwritten. Any failure publishes
 * NotConfigured and the loop retries after the throttle delay until Stop cancels it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Camo
{
    class ConnectionListener
	{
		/// <summary>
		/// A null task means the listener is not running, so Start does nothing while one is
		/// active.
		/// </summary>
		private Task ListenTask;
		private CancellationTokenSource CancelSource;

		#region Public

		public void Start()
		{
			if (ListenTask == null)
			{
                Logger.Log("Starting Connection Listener...");
				CancelSource = new CancellationTokenSource();
				ListenTask = Task.Run(() =>
				{
					Listen(CancelSource.Token);
				});
			}
		}

		public void Stop()
		{
			if (ListenTask != null)
			{
				Logger.Log("Stopping Connection Listener...");

				// The loop checks the token only between reads or attempts, so Wait returns once
				// the current read, bounded by the 1000 ms receive timeout, or the throttle sleep
				// finishes.
				CancelSource.Cancel();
				ListenTask.Wait();

				CancelSource.Dispose();
				CancelSource = null;
				ListenTask.Dispose();
				ListenTask = null;

				Logger.Log("Stopped Connection Listener");
			}
		}

		public FrameResult GetNextFrame()
		{
			// An auto-reset event releases one waiter per Set. If several frames arrive before
			// this wait, the caller sees only the last one.
			FrameAvailable.WaitOne();

			lock (FrameAvailable)
				return CurrentFrame;
		}
		#endregion


		#region Private

		private static readonly string APP_DATA = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zallarex", "Camo");
		private static readonly string CONNECTION_PATH = Path.Combine(APP_DATA, "camo_connection");
		private static readonly string ACCESS_PATH = Path.Combine(APP_DATA, "camo_access");
		private static readonly TimeSpan ThrottleTime = TimeSpan.FromMilliseconds(1000);
		
		private AutoResetEvent FrameAvailable = new AutoResetEvent(false);
		private FrameResult CurrentFrame = FrameResult.NotConfigured;

		private void Listen(CancellationToken cancelToken)
		{
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    // Spaces out connection attempts to one per second. If the last attempt was
                    // 300 ms ago, the thread sleeps 700 ms.
                    var elapsed = DateTime.Now - LastTry;
                    if (elapsed < ThrottleTime)
                    {
                        Thread.Sleep(ThrottleTime - elapsed);
                    }
                    LastTry = DateTime.Now;

                    int port;
                    // Sharing read, write and delete lets the producing side keep or replace the
                    // file. A missing file throws an IOException, which reports NotConfigured and
                    // retries.
                    using (var portFile = new FileStream(CONNECTION_PATH, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        var portBytes = new byte[4];
                        portFile.Read(portBytes, 0, 4);
                        // The port is the file's first 4 bytes, read in the machine's byte order.
                        port = BitConverter.ToInt32(portBytes, 0);
                    }

                    FileStream accessFile;
                    try
                    {
                        // The default share mode allows others only to read. A second listener
                        // already holding the file therefore fails here with an IOException, which
                        // is reported as AlreadyConnected. The file stays open for the whole
                        // connection.
                        accessFile = new FileStream(ACCESS_PATH, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                    }
                    catch (IOException)
                    {
                        SetNextFrame(FrameResult.AlreadyConnected);
                        continue;
                    }

                    using (accessFile)
                    {
                        Logger.Log("Connecting");

                        using (var client = new TcpClient("127.0.0.1", port))
                        {   
                            using (var stream = client.GetStream())
                            {
                                // Lingering with a zero timeout makes closing the socket drop it
                                // at once instead of draining unsent data.
                                client.LingerState = new LingerOption(true, 0);
                                // A read that waits longer than one second throws an IOException,
                                // which ends the connection. The sender must therefore send frames
                                // or zero-length heartbeats at least once a second.
                                client.ReceiveTimeout = 1000;

                                Logger.Log("Connected");

                                string clientName;
                                try
                                {
                                    var currentProcess = Process.GetCurrentProcess();
                                    var moduleProcessName = FileVersionInfo.GetVersionInfo(currentProcess.MainModule.FileName).FileDescription;
                                    clientName = !string.IsNullOrWhiteSpace(moduleProcessName) ? moduleProcessName : currentProcess.ProcessName + ".exe";
                                }
                                catch
                                {
                                    clientName = "unknown";
                                }
                                byte[] clientData = Encoding.UTF8.GetBytes(clientName);
                                // Handshake: a 4-byte length followed by the name bytes, so
                                // "app.exe" is sent as 7 and then 7 bytes.
                                stream.Write(BitConverter.GetBytes(clientData.Length), 0, 4);
                                stream.Write(clientData, 0, clientData.Length);

                                while (!cancelToken.IsCancellationRequested)
                                {
                                    var lengthBytes = new byte[4];
                                    var length_read = 0;
                                    int headerRead;
                                    // Accumulates the 4-byte header across partial reads. A read
                                    // of 0 means the peer closed the connection, which leaves the
                                    // header short.
                                    while (length_read < lengthBytes.Length && (headerRead = stream.Read(lengthBytes, length_read, lengthBytes.Length - length_read)) > 0)
                                        length_read += headerRead;
                                    var length = BitConverter.ToUInt32(lengthBytes, 0);

                                    if (length_read != lengthBytes.Length)
                                    {
                                        // error. bad data
                                        Logger.Log("length data invalid length");
                                        SetNextFrame(FrameResult.NotConfigured);
                                        break;
                                    }

                                    // A zero length carries no payload and only keeps the
                                    // connection alive. Nothing is published, so waiting consumers
                                    // stay blocked.
                                    if (length == 0)
                                    {
                                        // special heartbeat frame
                                        Logger.Log("LEN ZERO");
                                        continue;
                                    }

                                    var data = new byte[length];
                                    int numRead = 0;
                                    // Keeps reading until the declared length has arrived, because
                                    // one read may return only part of the frame.
                                    while (numRead < length)
                                    {
                                        length_read = stream.Read(data, numRead, (int)length - numRead);
                                        if (length_read <= 0)
                                            break;
                                        numRead += length_read;
                                    }

                                    if (numRead != length)
                                    {
                                        // error, bad data
                                        Logger.Log(string.Format("frame data invalid lenght. Asked for {0} got {1}", length, numRead));
                                        SetNextFrame(FrameResult.NotConfigured);
                                        break;
                                    }

                                    SetNextFrame(FrameResult.Frame(data));
                                }
                            }
                        }
                    }
                }
                catch (IOException e)
                {
                    Logger.Log("IOException");
                    Logger.Log(e.Message);
                    SetNextFrame(FrameResult.NotConfigured);
                }
                catch (Exception e)
                {
                    Logger.Log(e.ToString());
                    Logger.Log(e.Message);
                    SetNextFrame(FrameResult.NotConfigured);
                }
            }

            // After cancellation this releases any thread blocked in GetNextFrame with a
            // NotConfigured result.
            SetNextFrame(FrameResult.NotConfigured);
        }

        /// <summary>
        /// Starts at MinValue so the first attempt does not sleep.
        /// </summary>
        private DateTime LastTry = DateTime.MinValue;

        private void SetNextFrame(FrameResult frame)
		{
			// The result is stored under the lock so a reader never gets it half-written. The
			// event is signalled afterwards so the woken reader finds the new value.
			lock (FrameAvailable)
				CurrentFrame = frame;
			FrameAvailable.Set();
		}
		#endregion

		public struct FrameResult
		{
			public enum ResultEnum
			{
				NotConfigured,
				AlreadyConnected,
				Frame
			}

            public ResultEnum Result;
			/// <summary>
			/// Set only for Frame results and null for the other kinds.
			/// </summary>
			public byte[] Data;

			public static FrameResult NotConfigured
			{
				get { return new FrameResult { Result = ResultEnum.NotConfigured }; }
			}

			public static FrameResult AlreadyConnected
			{
				get { return new FrameResult { Result = ResultEnum.AlreadyConnected }; }
			}

			public static FrameResult Frame(byte[] data)
			{
				return new FrameResult { Result = ResultEnum.Frame, Data = data };
			}
		}
	}
}
