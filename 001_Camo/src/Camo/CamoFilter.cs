/*
 * Implements a DirectShow source filter with one output pin that offers exactly one RGB24 format,
 * at a configured size and 30 fps, and fills each sample from frames pulled through a
 * ConnectionListener. When the pins are initialised, the size is read from a config file in the
 * per-user application data folder, and two SVG placeholders are rasterised to raw BMP pixel
 * arrays of that size. Format negotiation runs through GetMediaType and GetDefaultCaps, which
 * describe the single format, then CheckMediaType, then SetMediaType, which records the negotiated
 * width, height and bit count. The allocator methods size one buffer from
 * Pins[0].CurrentMediaType. FillBuffer copies a placeholder, a frame read through a pointer by
 * FilterSupport, or a raw byte frame into each sample. When sizes disagree it blanks the sample
 * and writes a report file once per run; Stop stops the listener and clears that report flag.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace Camo {
    /// <summary>
    /// A COM-visible source filter. It holds two resolutions. DefaultWidth/DefaultHeight is the
    /// single size it advertises, loaded from disk. m_nWidth/m_nHeight is the size actually
    /// negotiated in SetMediaType, and every incoming frame is checked against it.
    /// </summary>
    [ComVisible(true)]
    [DirectShow.BaseClasses.AMovieSetup(DirectShow.Merit.Normal, "860BB310-5D01-11d0-BD3B-00A0C911CE86")]
    [Guid("A8A87069-2FAE-4C55-9224-0F0AAE252D80")]
    public class CamoFilter : DirectShow.BaseClasses.BaseSourceFilter, DirectShow.IAMFilterMiscFlags {
        /// <summary>
        /// Filled in by LoadResolution inside OnInitializePins; until then it is 0. GetMediaType,
        /// GetDefaultCaps and LoadImage all read it.
        /// </summary>
        private int DefaultWidth;
        private int DefaultHeight;
        private const int c_nDefaultBitCount = 24;
        /// <summary>
        /// Only this subtype passes CheckMediaType, and GetMediaType stamps it on the one format it
        /// offers.
        /// </summary>
        private Guid c_MediaSubType = DirectShow.MediaSubType.RGB24;
        private const int c_iDefaultFPS = 30;
        private const int c_nMinFPS = 30;
        private const int c_nMaxFPS = 30;
        /// <summary>
        /// The value GetMiscFlags reports to mark this filter as a source. It matches the
        /// DirectShow AM_FILTER_MISC_FLAGS_IS_SOURCE flag.
        /// </summary>
        private const int AM_FILTER_MISC_FLAGS_IS_SOURCE = 2;

        protected int m_nBitCount = c_nDefaultBitCount;
        /// <summary>
        /// Frame duration in 100 ns units: 10,000,000 / 333,333 is about 30 frames per second.
        /// GetMediaType puts it in the offered format, and it equals the Min/MaxFrameInterval that
        /// CheckMediaType enforces.
        /// </summary>
        protected long m_nAvgTimePerFrame = 333333;

        /// <summary>
        /// Raw pixel bytes at the default resolution, produced by LoadImage. FillBuffer copies them
        /// into the sample when the listener reports that no source is set up.
        /// </summary>
        private byte[] ConfigureCamoImage;
        /// <summary>
        /// Pixel bytes shown when the listener reports that another client already holds the
        /// connection.
        /// </summary>
        private byte[] AlreadyConnectedImage;

        /// <summary>
        /// The negotiated size set by SetMediaType. FillBuffer requires every real frame to match
        /// it exactly.
        /// </summary>
        private int m_nWidth;
        private int m_nHeight;

        /// <summary>
        /// Computed once by the static constructor. Both the resolution config and the error report
        /// files live here.
        /// </summary>
        public static readonly string ApplicationDataPath;

        private const string CONFIGURE_CAMO_SVG = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?><!DOCTYPE svg PUBLIC \"-//W3C//DTD SVG 1.1//EN\" \"http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd\"><svg width=\"100%\" height=\"100%\" viewBox=\"0 0 1920 1080\" version=\"1.1\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" xml:space=\"preserve\" xmlns:serif=\"http://www.serif.com/\" style=\"fill-rule:evenodd;clip-rule:evenodd;stroke-linejoin:round;stroke-miterlimit:2;\">    <g id=\"Settings-overlay\" serif:id=\"Settings overlay\">        <rect id=\"Background\" x=\"0\" y=\"0\" width=\"1920\" height=\"1080\" style=\"fill:rgb(63,63,63);\"/>        <g transform=\"matrix(-3.03223,0,0,3.03223,3082.71,-485.061)\">            <text x=\"545.291px\" y=\"473.777px\" style=\"font-family:'Segoe UI';font-size:30px;fill:white;\">Configure Camo Studio</text>        </g>        <g transform=\"matrix(2.22049,0,0,2.22049,-1100.84,-233.562)\">            <text x=\"545.291px\" y=\"473.777px\" style=\"font-family:'Segoe UI';font-size:74px;fill:white;\">Configure Camo Studio</text>        </g>        <g id=\"Camo-logo\" serif:id=\"Camo logo\">            <path d=\"M959.95,156C1094.42,156 1203.6,265.176 1203.6,399.65C1203.6,534.124 1094.42,643.3 959.95,643.3C825.476,643.3 716.3,534.124 716.3,399.65C716.3,265.176 825.476,156 959.95,156ZM946.768,249.555C953.359,268.858 966.07,268.387 973.132,249.084C980.665,227.898 993.848,231.665 996.202,255.676C997.614,277.333 1007.5,280.157 1024.92,263.679C1037.16,251.909 1054.11,254.263 1049.4,267.446C1047.52,271.683 1044.69,281.099 1043.28,287.69C1039.99,301.344 1042.34,301.344 1074.83,291.457C1090.83,286.278 1095.07,301.344 1081.89,315.468C1067.29,331.004 1074.36,340.891 1096.95,336.654C1111.55,333.829 1114.84,334.771 1117.2,343.245C1119.08,351.249 1115.79,355.486 1105.43,361.136C1082.36,372.906 1088.48,387.971 1115.79,387.971C1122.85,387.971 1125.67,391.267 1125.67,400.212C1125.67,409.157 1122.85,412.453 1115.79,412.453C1088.48,412.453 1082.36,427.99 1105.43,439.76C1115.79,444.939 1119.08,449.647 1117.2,456.709C1114.84,464.712 1111.55,465.654 1097.42,463.3C1074.83,460.004 1067.29,469.891 1081.89,485.428C1095.07,499.552 1090.83,514.147 1074.83,509.439C1042.34,499.081 1039.99,499.552 1043.28,512.734C1044.69,519.796 1047.52,529.212 1049.4,533.45C1054.11,546.161 1037.16,548.515 1024.92,536.745C1007.5,520.738 997.614,523.092 996.202,544.749C993.848,570.643 980.195,572.526 972.191,548.986C964.658,526.388 954.771,526.388 947.238,548.986C939.705,572.526 925.581,570.643 923.698,544.749C921.815,523.092 912.399,520.738 894.979,536.745C882.267,548.515 865.319,546.161 870.497,533.45C871.91,529.212 874.735,519.796 876.618,512.734C879.913,499.552 877.559,499.081 845.074,509.439C829.067,514.147 824.829,499.552 838.012,485.428C852.136,469.891 845.074,460.004 822.475,463.3C807.881,465.654 804.585,464.712 802.702,456.709C800.818,449.647 804.114,444.939 814.472,439.76C837.07,427.99 830.95,412.453 803.643,412.453C797.052,412.453 794.227,409.157 794.227,400.212C794.227,391.267 797.052,387.971 803.643,387.971C830.95,387.971 837.07,372.906 814.472,361.136C803.643,355.486 800.818,351.249 802.702,343.245C805.056,334.771 807.881,333.829 822.475,336.654C845.074,340.891 852.136,331.004 838.012,315.468C824.829,301.344 829.067,286.278 845.074,291.457C877.559,301.344 879.913,301.344 876.618,287.69C874.735,281.099 871.91,271.683 870.497,267.446C865.319,254.263 882.267,251.909 894.979,263.679C911.928,279.687 922.757,277.333 922.757,257.559C922.757,230.252 938.293,225.073 946.768,249.555ZM970.778,413.866C966.541,417.161 953.83,436.464 942.53,456.709C918.99,498.61 920.403,504.26 956.184,503.789C990.552,503.789 1004.68,498.61 1026.8,478.366C1058.35,450.117 1071.06,417.632 1053.17,410.57C1039.05,405.391 979.253,407.745 970.778,413.866ZM871.439,344.657C855.902,371.493 851.194,400.212 858.256,426.106C863.906,448.234 885.092,476.953 894.979,476.953C900.629,476.953 942.53,409.157 942.53,400.212C942.53,397.858 933.114,379.968 921.344,360.194C908.632,337.595 897.333,323.942 892.154,323.942C887.446,323.942 878.03,332.887 871.439,344.657ZM938.293,297.577C932.173,298.989 926.052,302.756 924.64,306.052C922.286,312.643 959.008,377.614 968.895,384.205C975.957,388.442 1042.34,389.384 1053.17,385.147C1064.47,380.438 1063.06,368.198 1048.46,345.599C1023.04,306.993 983.019,289.103 938.293,297.577Z\" style=\"fill:white;\"/>        </g>    </g></svg>";
        private const string ALREADY_CONNECTED_SVG = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?><!DOCTYPE svg PUBLIC \"-//W3C//DTD SVG 1.1//EN\" \"http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd\"><svg width=\"100%\" height=\"100%\" viewBox=\"0 0 1920 1080\" version=\"1.1\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" xml:space=\"preserve\" xmlns:serif=\"http://www.serif.com/\" style=\"fill-rule:evenodd;clip-rule:evenodd;stroke-linejoin:round;stroke-miterlimit:2;\">    <g id=\"Settings-overlay\" serif:id=\"Settings overlay\">        <rect id=\"Background\" x=\"0\" y=\"0\" width=\"1920\" height=\"1080\" style=\"fill:rgb(63,63,63);\"/>        <g transform=\"matrix(-3.03223,0,0,3.03223,3082.71,-485.061)\">            <text x=\"522px\" y=\"473px\" style=\"font-family:'Segoe UI';font-size:19px;fill:white;\">Another app is already using Camo's video</text>        </g>        <g transform=\"matrix(2.22049,0,0,2.22049,-1100.84,-233.562)\">            <text x=\"532px\" y=\"473px\" style=\"font-family:'Segoe UI';font-size:42px;fill:white;\">Another app is already using Camo's video</text>        </g>        <g id=\"Camo-logo\" serif:id=\"Camo logo\">            <path d=\"M959.95,156C1094.42,156 1203.6,265.176 1203.6,399.65C1203.6,534.124 1094.42,643.3 959.95,643.3C825.476,643.3 716.3,534.124 716.3,399.65C716.3,265.176 825.476,156 959.95,156ZM946.768,249.555C953.359,268.858 966.07,268.387 973.132,249.084C980.665,227.898 993.848,231.665 996.202,255.676C997.614,277.333 1007.5,280.157 1024.92,263.679C1037.16,251.909 1054.11,254.263 1049.4,267.446C1047.52,271.683 1044.69,281.099 1043.28,287.69C1039.99,301.344 1042.34,301.344 1074.83,291.457C1090.83,286.278 1095.07,301.344 1081.89,315.468C1067.29,331.004 1074.36,340.891 1096.95,336.654C1111.55,333.829 1114.84,334.771 1117.2,343.245C1119.08,351.249 1115.79,355.486 1105.43,361.136C1082.36,372.906 1088.48,387.971 1115.79,387.971C1122.85,387.971 1125.67,391.267 1125.67,400.212C1125.67,409.157 1122.85,412.453 1115.79,412.453C1088.48,412.453 1082.36,427.99 1105.43,439.76C1115.79,444.939 1119.08,449.647 1117.2,456.709C1114.84,464.712 1111.55,465.654 1097.42,463.3C1074.83,460.004 1067.29,469.891 1081.89,485.428C1095.07,499.552 1090.83,514.147 1074.83,509.439C1042.34,499.081 1039.99,499.552 1043.28,512.734C1044.69,519.796 1047.52,529.212 1049.4,533.45C1054.11,546.161 1037.16,548.515 1024.92,536.745C1007.5,520.738 997.614,523.092 996.202,544.749C993.848,570.643 980.195,572.526 972.191,548.986C964.658,526.388 954.771,526.388 947.238,548.986C939.705,572.526 925.581,570.643 923.698,544.749C921.815,523.092 912.399,520.738 894.979,536.745C882.267,548.515 865.319,546.161 870.497,533.45C871.91,529.212 874.735,519.796 876.618,512.734C879.913,499.552 877.559,499.081 845.074,509.439C829.067,514.147 824.829,499.552 838.012,485.428C852.136,469.891 845.074,460.004 822.475,463.3C807.881,465.654 804.585,464.712 802.702,456.709C800.818,449.647 804.114,444.939 814.472,439.76C837.07,427.99 830.95,412.453 803.643,412.453C797.052,412.453 794.227,409.157 794.227,400.212C794.227,391.267 797.052,387.971 803.643,387.971C830.95,387.971 837.07,372.906 814.472,361.136C803.643,355.486 800.818,351.249 802.702,343.245C805.056,334.771 807.881,333.829 822.475,336.654C845.074,340.891 852.136,331.004 838.012,315.468C824.829,301.344 829.067,286.278 845.074,291.457C877.559,301.344 879.913,301.344 876.618,287.69C874.735,281.099 871.91,271.683 870.497,267.446C865.319,254.263 882.267,251.909 894.979,263.679C911.928,279.687 922.757,277.333 922.757,257.559C922.757,230.252 938.293,225.073 946.768,249.555ZM970.778,413.866C966.541,417.161 953.83,436.464 942.53,456.709C918.99,498.61 920.403,504.26 956.184,503.789C990.552,503.789 1004.68,498.61 1026.8,478.366C1058.35,450.117 1071.06,417.632 1053.17,410.57C1039.05,405.391 979.253,407.745 970.778,413.866ZM871.439,344.657C855.902,371.493 851.194,400.212 858.256,426.106C863.906,448.234 885.092,476.953 894.979,476.953C900.629,476.953 942.53,409.157 942.53,400.212C942.53,397.858 933.114,379.968 921.344,360.194C908.632,337.595 897.333,323.942 892.154,323.942C887.446,323.942 878.03,332.887 871.439,344.657ZM938.293,297.577C932.173,298.989 926.052,302.756 924.64,306.052C922.286,312.643 959.008,377.614 968.895,384.205C975.957,388.442 1042.34,389.384 1053.17,385.147C1064.47,380.438 1063.06,368.198 1048.46,345.599C1023.04,306.993 983.019,289.103 938.293,297.577Z\" style=\"fill:white;\"/>        </g>    </g></svg>";

        /// <summary>
        /// Created lazily, on the first 12-byte pointer frame, and then reused for all later
        /// frames.
        /// </summary>
        private CamoFilterSupport.FilterSupport FilterSupport;
        /// <summary>
        /// Registers the filter's single output pin. Pins[0], used by the allocator and latency
        /// methods, refers to this pin.
        /// </summary>
        public CamoFilter() : base("Camo") {
            AddPin(new CamoStream("Capture", this));
            Logger.Log("Camo Directshow filter version 0.1.1.0");
        }

        /// <summary>
        /// Runs once, before the class is first used. It builds the folder path under the roaming
        /// application data directory and makes sure the folder exists, so that later
        /// File.WriteAllText calls into it find a directory.
        /// </summary>
        static CamoFilter() {
            ApplicationDataPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Zallarex", "Camo");
            if (!System.IO.Directory.Exists(ApplicationDataPath)) {
                System.IO.Directory.CreateDirectory(ApplicationDataPath);
            }
        }

        /// <summary>
        /// Reads the first line of camo_resolution.config as WIDTHxHEIGHT, so "1920x1080" gives
        /// 1920 and 1080. If the file is absent it falls back to 1280x720. An empty file makes
        /// First() throw, a line without 'x' makes resolution[1] go out of range, and non-numeric
        /// parts make int.Parse throw.
        /// </summary>
        private void LoadResolution() {
            var resolutionFile = System.IO.Path.Combine(ApplicationDataPath, "camo_resolution.config");
            if (System.IO.File.Exists(resolutionFile)) {
                var resolution = System.IO.File.ReadLines(resolutionFile).First().Split('x');
                this.DefaultWidth = int.Parse(resolution[0]);
                this.DefaultHeight = int.Parse(resolution[1]);
                Logger.Log($"Loaded resolution {this.DefaultWidth}x{this.DefaultHeight}");
            } else {
                this.DefaultWidth = 1280;
                this.DefaultHeight = 720;
            }
        }

        /// <summary>
        /// Renders the SVG so it fits the default resolution while keeping a 16:9 ratio, centred on
        /// a solid background. The filled colour matches backColor, so the bars blend in. Returns
        /// only the BMP pixel bytes, which are laid out the way an RGB24 sample is copied.
        /// </summary>
        private byte[] LoadImage(string svg) {
            var backColor = Color.FromArgb(63, 63, 63);
            var config = Svg.SvgDocument.FromSvg<Svg.SvgDocument>(svg);
            var targetAspect = 16.0 / 9;
            var sourceAspect = (double)DefaultWidth / DefaultHeight;
            int configWidth, configHeight, left, top;
            // Exact equality works for true 16:9 sizes. For 1280x720, 1280.0/720 and 16.0/9 are
            // the same real quotient, so both divisions round to the same double.
            if (sourceAspect == targetAspect) {
                // Same aspect, fill whole
                configWidth = DefaultWidth;
                configHeight = DefaultHeight;
                left = top = 0;
            }  else {
                // Wider than 16:9 leads to bars left and right. For example, at 2560x1080 the SVG
                // is drawn 1920 wide (1.777…×1080 truncated), and left = (2560−1920)/2 = 320.
                if (sourceAspect > targetAspect) {
                    // Image x smaller
                    configWidth = (int)(targetAspect * DefaultHeight);
                    configHeight = DefaultHeight;
                    left = (DefaultWidth - configWidth) / 2;
                    top = 0;
                } else {
                    // Image y smaller
                    configWidth = DefaultWidth;
                    configHeight = (int)(DefaultWidth / targetAspect);
                    left = 0;
                    top = (DefaultHeight - configHeight) / 2;
                }
            }
            var configBmp = config.Draw(configWidth, configHeight);
            // The full-size canvas is 24bpp to match c_nDefaultBitCount, so the saved BMP has 3
            // bytes per pixel, like the negotiated RGB24 format.
            var bmp = new Bitmap(DefaultWidth, DefaultHeight, PixelFormat.Format24bppRgb);
            using (configBmp)
            using (var graphics = Graphics.FromImage(bmp))
            using (var brush = new SolidBrush(backColor)) {
                // Painting the whole canvas first gives the letterbox bars their colour. DrawImage
                // then covers only the centred region.
                graphics.FillRectangle(brush, 0, 0, bmp.Width, bmp.Height);
                graphics.DrawImage(configBmp, left, top);
            }
            using (bmp)
            using (var stream = new System.IO.MemoryStream()) {
                bmp.Save(stream, ImageFormat.Bmp);
                // Dropping 54 bytes removes the 14-byte BMP file header and the 40-byte info
                // header. What is left is the pixel array, whose rows run bottom to top, with each
                // row padded to a multiple of 4 bytes.
                return stream.ToArray().Skip(54).ToArray();
            }
        }

        /// <summary>
        /// The order matters: LoadResolution must run first, because both LoadImage calls size and
        /// letterbox their output from DefaultWidth/DefaultHeight.
        /// </summary>
        protected override int OnInitializePins() {
            Logger.Log("\n\nONINITIALISEPINS");

            LoadResolution();
            this.ConfigureCamoImage = LoadImage(CONFIGURE_CAMO_SVG);
            this.AlreadyConnectedImage = LoadImage(ALREADY_CONNECTED_SVG);

            return (int)Sonic.COMHelper.NOERROR;
        }

        public override int Pause() {
            return base.Pause();
        }

        /// <summary>
        /// The base class stops first, then the listener is shut down. Clearing
        /// ReportedResolutionMismatch lets the next run write res_error.txt again.
        /// </summary>
        public override int Stop() {
            var result = base.Stop();
            this.ConnectionListener.Stop();
            this.ReportedResolutionMismatch = false;
            return result;
        }

        /// <summary>
        /// Accepts only video, with the RGB24 subtype, a non-null format block, 24 bits per pixel
        /// and a frame duration of exactly 333333. Width and height are not compared with the
        /// defaults here, so SetMediaType can record any size the peer proposes.
        /// </summary>
        public int CheckMediaType(DirectShow.AMMediaType pmt) {
            Logger.Log("CheckMediaType");
            if (pmt == null) {
                return (int)Sonic.COMHelper.E_POINTER;
            } else if (pmt.formatPtr == IntPtr.Zero) {
                return (int)Sonic.COMHelper.VFW_E_INVALIDMEDIATYPE;
            }

            // we accept only video types right now
            if (pmt.majorType != DirectShow.MediaType.Video) {
                return (int)Sonic.COMHelper.VFW_E_INVALIDMEDIATYPE;
            }

            // we accept only certain subtypes (i.e. bitcounts)
            if (pmt.subType != c_MediaSubType) {
                return (int)Sonic.COMHelper.VFW_E_INVALIDMEDIATYPE;
            }

            DirectShow.BitmapInfoHeader pBitmapInfoHeader = (DirectShow.BitmapInfoHeader)pmt;
            if (pBitmapInfoHeader == null) {
                return (int)Sonic.COMHelper.E_UNEXPECTED;
            }

            Logger.Log($"CheckMediaType. {pmt.majorType} {pmt.subType} {pmt.formatType} ({pBitmapInfoHeader.Width}x{pBitmapInfoHeader.Height})");

            // we support only one bitcount
            if (pBitmapInfoHeader.BitCount != c_nDefaultBitCount) {
                return (int)Sonic.COMHelper.VFW_E_TYPE_NOT_ACCEPTED;
            }

            // only one frame rate
            DirectShow.VideoStreamConfigCaps pCaps;
            // GetDefaultCaps returns the same Min and Max frame interval, so this range test
            // passes only when AvgTimePerFrame is exactly 333333.
            GetDefaultCaps(0, out pCaps);
            long AvgTimePerFrame = 0;
            var hlp = (DirectShow.VideoInfoHeader)pmt;
            if (hlp != null) { AvgTimePerFrame = hlp.AvgTimePerFrame; }
            // When both casts yield a header, the VideoInfoHeader2 value wins, because it is read
            // last. A format where neither cast yields a header keeps 0 and fails the interval
            // test.
            var hlp2 = (DirectShow.VideoInfoHeader2)pmt;
            if (hlp2 != null) { AvgTimePerFrame = hlp2.AvgTimePerFrame; }
            if (AvgTimePerFrame < pCaps.MinFrameInterval || AvgTimePerFrame > pCaps.MaxFrameInterval) {
                return (int)Sonic.COMHelper.VFW_E_INVALIDMEDIATYPE;
            }

            // pass
            Logger.Log("CheckMediaType success!");
            return (int)Sonic.COMHelper.NOERROR;
        }

        /// <summary>
        /// Stores the negotiated dimensions under the base class's m_Lock. FillBuffer,
        /// HandleResolutionMismatch and the sample-size arithmetic all work from these values, not
        /// from the defaults.
        /// </summary>
        public int SetMediaType(DirectShow.AMMediaType pmt) {
            lock (m_Lock) {
                DirectShow.BitmapInfoHeader pbi = (DirectShow.BitmapInfoHeader)pmt;
                m_nWidth = pbi.Width;
                m_nHeight = pbi.Height;
                m_nBitCount = pbi.BitCount;
                Logger.Log($"SetMediaType {m_nWidth}x{pbi.Height}. bitcount: {m_nBitCount}");
            }

            return (int)Sonic.COMHelper.NOERROR;
        }

        /// <summary>
        /// Enumerates formats by position. Position 0 is the only entry, built from the default
        /// size. Any higher position returns VFW_S_NO_MORE_ITEMS, and negative positions return
        /// E_INVALIDARG.
        /// </summary>
        public int GetMediaType(int iPosition, ref DirectShow.AMMediaType pMediaType) {
            Logger.Log($"GetMediaType inner {iPosition}");
            if (iPosition < 0) {
                return (int)Sonic.COMHelper.E_INVALIDARG;
            }

            DirectShow.VideoStreamConfigCaps temp;
            GetDefaultCaps(0, out temp);

            int height, width;
            if (iPosition == 0) {
                width = DefaultWidth;
                height = DefaultHeight;
            }
            else
                return (int)Sonic.COMHelper.VFW_S_NO_MORE_ITEMS;

            pMediaType.majorType = DirectShow.MediaType.Video;
            pMediaType.formatType = DirectShow.FormatType.VideoInfo;

            DirectShow.VideoInfoHeader pvi = new DirectShow.VideoInfoHeader();
            pvi.AvgTimePerFrame = m_nAvgTimePerFrame;
            pvi.BmiHeader.BitCount = c_nDefaultBitCount;
            pvi.BmiHeader.Width = width;
            pvi.BmiHeader.Height = height;
            Logger.Log($"Get media height {height}");
            pvi.BmiHeader.Planes = 1;
            // For 24-bit images the size comes from the header itself. At 1280x720 this is
            // 1280×720×3 = 2,764,800 bytes, which also becomes the fixed sampleSize.
            pvi.BmiHeader.ImageSize = pvi.BmiHeader.GetBitmapSize();

            pMediaType.subType = c_MediaSubType;
            DirectShow.AMMediaType.SetFormat(ref pMediaType, ref pvi);
            pMediaType.fixedSizeSamples = true;
            pMediaType.sampleSize = pvi.BmiHeader.ImageSize;

            return (int)Sonic.COMHelper.NOERROR;
        }

        /// <summary>
        /// Requests a single unaligned buffer with no prefix, large enough for the larger of the
        /// header's computed size and its ImageSize field. The allocator's actual settings are
        /// returned into lReqAlloc, and only the HRESULT is passed back.
        /// </summary>
        public int DecideBufferSize(ref DirectShow.IMemAllocatorImpl pAlloc, ref DirectShow.AllocatorProperties prop) {
            DirectShow.AllocatorProperties lReqAlloc = new DirectShow.AllocatorProperties();
            DirectShow.BitmapInfoHeader pbmi = (DirectShow.BitmapInfoHeader)Pins[0].CurrentMediaType;
            prop.cbBuffer = pbmi.GetBitmapSize();
            if (prop.cbBuffer < pbmi.ImageSize)
                prop.cbBuffer = pbmi.ImageSize;
            prop.cBuffers = 1;
            prop.cbAlign = 1;
            prop.cbPrefix = 0;

            return pAlloc.SetProperties(prop, lReqAlloc);
        }

        /// <summary>
        /// Used by HandleResolutionMismatch to zero the whole sample buffer, which shows as black
        /// in RGB24.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlZeroMemory")]
        static extern void RtlZeroMemory(IntPtr dst, int length);

        /// <summary>
        /// Shared by FillBuffer, which starts it and pulls frames; by Stop; and by
        /// DisconnectAndShowPlaceholder, which stops it.
        /// </summary>
        private ConnectionListener ConnectionListener = new ConnectionListener();

        /// <summary>
        /// Starts the listener on every call, then branches on the frame. The two status results
        /// show a placeholder. A 12-byte payload is a descriptor read through FilterSupport. Any
        /// other payload is treated as raw RGB bytes. Every path returns NOERROR unless
        /// ShowPlaceholder returns otherwise.
        /// </summary>
        public int FillBuffer(ref DirectShow.IMediaSampleImpl _sample) {
            this.ConnectionListener.Start();
            var frame = this.ConnectionListener.GetNextFrame();
            if (frame.Result == ConnectionListener.FrameResult.ResultEnum.NotConfigured) {
                return this.ShowPlaceholder(ref _sample, this.ConfigureCamoImage);
            } else if (frame.Result == ConnectionListener.FrameResult.ResultEnum.AlreadyConnected) {
                return this.ShowPlaceholder(ref _sample, this.AlreadyConnectedImage);
            } else if (frame.Data.Length == 12) {
                var data = frame.Data;
                var sourceWidth = BitConverter.ToInt32(data, 0);
                var sourceHeight = BitConverter.ToInt32(data, 4);
                var pixelArrayPtr = new IntPtr(BitConverter.ToInt32(data, 8));
                // A size change on the source side does not renegotiate the format. The sample is
                // blanked, and a report is written once.
                if (sourceWidth != this.m_nWidth || sourceHeight != this.m_nHeight) {
                    return this.HandleResolutionMismatch(
                        _sample, "Resolution mismatch",
                        $"Expected {this.m_nWidth}x{this.m_nHeight}, got {sourceWidth}x{sourceHeight}");
                }
                try {
                    if (this.FilterSupport == null) {
                        this.FilterSupport = new CamoFilterSupport.FilterSupport();
                    }
                    _sample.GetPointer(out var samplePtr);
                    // FilterSupport writes directly into the sample memory and returns the byte
                    // count used. That count becomes the sample's actual data length.
                    var len = this.FilterSupport.CopyFrame(pixelArrayPtr, samplePtr, sourceWidth, sourceHeight, true);
                    _sample.SetActualDataLength(len);
                } catch (CamoFilterSupport.FilterSupportException e) {
                    System.IO.File.WriteAllText(
                        System.IO.Path.Combine(CamoFilter.ApplicationDataPath, "hw_error.txt"),
                        $"{e.Message}: {e.InnerException}");
                    return this.DisconnectAndShowPlaceholder(ref _sample, this.ConfigureCamoImage);
                }
            }
            else {
                var frameData = frame.Data;
                var mediaWidth = m_nWidth;
                var mediaHeight = m_nHeight;
                
                // Raw frames must be exactly 3 bytes per pixel at the negotiated size, with no row
                // padding. At 1280x720 that is 2,764,800 bytes; any other length blanks the
                // sample.
                if (frameData.Length != (mediaWidth * mediaHeight * 3)) {
                    return this.HandleResolutionMismatch(
                        _sample, "Invalid frame size",
                        $"Expected {mediaWidth} * {mediaHeight} * 3 = {mediaWidth * mediaHeight * 3}, got {frameData.Length}");
                }

                _sample.SetActualDataLength(frameData.Length);

                IntPtr sample;
                _sample.GetPointer(out sample);

                // Reverses row order. Frame row 0 lands in the last sample row, and despite its
                // name srcRow indexes the destination. At 1280 wide, each copy moves 3840 bytes.
                for (var row = 0; row < mediaHeight; ++row) {
                    var srcRow = mediaHeight - row - 1;
                    Marshal.Copy(frameData, row * mediaWidth * 3, sample + (srcRow * mediaWidth * 3), mediaWidth * 3);
                }
            }

            return (int)Sonic.COMHelper.NOERROR;
        }

        /// <summary>
        /// Used after a FilterSupport failure. Stopping the listener first means the next
        /// FillBuffer reconnects from scratch.
        /// </summary>
        public int DisconnectAndShowPlaceholder(ref DirectShow.IMediaSampleImpl _sample, byte[] placeholder) {
            this.ConnectionListener.Stop();
            return this.ShowPlaceholder(ref _sample, placeholder);
        }

        /// <summary>
        /// The placeholder was rendered at the default resolution. The copy is capped at the sample
        /// size, so a larger array is truncated. A smaller one leaves the remaining bytes of the
        /// sample as they were.
        /// </summary>
        public int ShowPlaceholder(ref DirectShow.IMediaSampleImpl _sample, byte[] placeholder) {
            _sample.GetPointer(out var samplePtr);

            Marshal.Copy(placeholder, 0, samplePtr, Math.Min(placeholder.Length, _sample.GetSize()));

            return (int)Sonic.COMHelper.NOERROR;
        }

        /// <summary>
        /// Limits res_error.txt to one write between Stop calls, since a persistent mismatch would
        /// otherwise rewrite it on every frame.
        /// </summary>
        private bool ReportedResolutionMismatch = false;

        /// <summary>
        /// Clears the entire sample buffer, not just the negotiated image size, and returns NOERROR
        /// so streaming continues with black frames until the sizes agree.
        /// </summary>
        public int HandleResolutionMismatch(DirectShow.IMediaSampleImpl _sample, string message, string details) {
            _sample.GetPointer(out var samplePtr);

            // Black
            RtlZeroMemory(samplePtr, _sample.GetSize());

            Logger.Log(message);
            if (!ReportedResolutionMismatch) {
                System.IO.File.WriteAllText(
                    System.IO.Path.Combine(CamoFilter.ApplicationDataPath, "res_error.txt"),
                    message + " - " + details);
                this.ReportedResolutionMismatch = true;
            }

            return (int)Sonic.COMHelper.NOERROR;
        }


        /// <summary>
        /// Defaults to one frame at 30 fps in 100 ns units. It is replaced by the pin's current
        /// AvgTimePerFrame when the format is video and a header cast succeeds, with
        /// VideoInfoHeader2 taking precedence.
        /// </summary>
        public int GetLatency(out long prtLatency) {
            prtLatency = 333333L;
            DirectShow.AMMediaType pmt = Pins[0].CurrentMediaType;
            if (pmt.majorType == DirectShow.MediaType.Video) {
                var hlp = (DirectShow.VideoInfoHeader)pmt;
                if (hlp != null) { prtLatency = hlp.AvgTimePerFrame; }
                var hlp2 = (DirectShow.VideoInfoHeader2)pmt;
                if (hlp2 != null) { prtLatency = hlp2.AvgTimePerFrame; }
            }

            return (int)Sonic.COMHelper.NOERROR;
        }

        /// <summary>
        /// Counts formats by calling GetMediaType until it stops returning S_OK. Since only
        /// position 0 succeeds, iCount ends at 1. The media type is freed after each successful
        /// call so its format block is not carried into the next one.
        /// </summary>
        public int GetNumberOfCapabilities(out int iCount, out int iSize) {
            iCount = 0;
            DirectShow.AMMediaType pmt = new DirectShow.AMMediaType();
            while (this.GetMediaType(iCount, ref pmt) == (int)Sonic.COMHelper.S_OK) {
                pmt.Free();
                iCount++;
            }
            iSize = Marshal.SizeOf(typeof(DirectShow.VideoStreamConfigCaps));
            Logger.Log($"GetNumberOfCapabilities: {iCount} {iSize}");

            return (int)Sonic.COMHelper.NOERROR;
        }

        /// <summary>
        /// Index 0 returns the single format and its caps. Higher indexes turn GetMediaType's
        /// VFW_S_NO_MORE_ITEMS into S_FALSE. GetDefaultCaps ignores the index and always describes
        /// the default size.
        /// </summary>
        public int GetStreamCaps(int iIndex, out DirectShow.AMMediaType ppmt, out DirectShow.VideoStreamConfigCaps _caps) {
            ppmt = null;
            _caps = null;

            if (iIndex < 0) {
                return (int)Sonic.COMHelper.E_INVALIDARG;
            }

            ppmt = new DirectShow.AMMediaType();
            Sonic.HRESULT hr = (Sonic.HRESULT)this.GetMediaType(iIndex, ref ppmt);
            if (Sonic.COMHelper.FAILED(hr)) {
                return (int)hr;
            }
            if (hr == Sonic.COMHelper.VFW_S_NO_MORE_ITEMS) {
                return (int)Sonic.COMHelper.S_FALSE;
            }

            hr = (Sonic.HRESULT)GetDefaultCaps(iIndex, out _caps);

            return (int)hr;
        }

        /// <summary>
        /// Checks a peer's suggestion without storing it. A field of -1 means no preference.
        /// Otherwise the buffer must be at least as big as GetAllocatorProperties computes,
        /// alignment must be 1, the prefix must be 0, and the buffer count at least 1.
        /// </summary>
        public int SuggestAllocatorProperties(DirectShow.AllocatorProperties pprop) {
            Logger.Log("SuggestAllocatorProperties");
            DirectShow.AllocatorProperties requestedProperties = new DirectShow.AllocatorProperties();
            Sonic.HRESULT hr = (Sonic.HRESULT)this.GetAllocatorProperties(requestedProperties);
            if (Sonic.COMHelper.FAILED(hr)) {
                return (int)hr;
            }

            if ((pprop.cbBuffer != -1) && (pprop.cbBuffer < requestedProperties.cbBuffer)) { return (int)Sonic.COMHelper.E_FAIL; }
            if ((pprop.cbAlign != -1) && (pprop.cbAlign != requestedProperties.cbAlign)) { return (int)Sonic.COMHelper.E_FAIL; }
            if ((pprop.cbPrefix != -1) && (pprop.cbPrefix != requestedProperties.cbPrefix)) { return (int)Sonic.COMHelper.E_FAIL; }
            if ((pprop.cBuffers != -1) && (pprop.cBuffers < 1)) { return (int)Sonic.COMHelper.E_FAIL; }

            return (int)Sonic.COMHelper.NOERROR;
        }

        /// <summary>
        /// Picks the largest of sampleSize, the header's computed bitmap size and its ImageSize. It
        /// fills in one buffer with alignment 1 and no prefix. For a non-video current type, pprop
        /// is left untouched and NOERROR is still returned.
        /// </summary>
        public int GetAllocatorProperties(DirectShow.AllocatorProperties pprop) {
            Logger.Log("GetAllocatorProperties");
            DirectShow.AMMediaType pmt = Pins[0].CurrentMediaType;
            if (pmt.majorType == DirectShow.MediaType.Video) {
                int imagesize = pmt.sampleSize;
                var hlp = (DirectShow.BitmapInfoHeader)pmt;
                if (hlp != null) {
                    if (imagesize < hlp.GetBitmapSize()) { imagesize = hlp.GetBitmapSize(); }
                    if (imagesize < hlp.ImageSize) { imagesize = hlp.ImageSize; }
                }
                pprop.cbBuffer = imagesize;
                pprop.cBuffers = 1;
                pprop.cbAlign = 1;
                pprop.cbPrefix = 0;
            }
            Logger.Log("GetAllocatorProperties done");

            return (int)Sonic.COMHelper.NOERROR;
        }

        /// <summary>
        /// Describes one fixed size, the default resolution, as input, crop and output size alike.
        /// Granularity is zero and the frame interval is fixed. DecideBufferSize does not read it,
        /// but CheckMediaType and GetStreamCaps do.
        /// </summary>
        public int GetDefaultCaps(int nIndex, out DirectShow.VideoStreamConfigCaps _caps) {
            _caps = new DirectShow.VideoStreamConfigCaps();
            _caps.guid = DirectShow.FormatType.VideoInfo;
            _caps.VideoStandard = DirectShow.AnalogVideoStandard.None;
            _caps.InputSize.Width = DefaultWidth;
            _caps.InputSize.Height = DefaultHeight;

            // same rect for cropping and "ideal" size
            _caps.MinCroppingSize.Width = DefaultWidth;
            _caps.MinCroppingSize.Height = DefaultHeight;
            _caps.MaxCroppingSize.Width = DefaultWidth;
            _caps.MaxCroppingSize.Height = DefaultHeight;
            _caps.CropGranularityX = 0;
            _caps.CropGranularityY = 0;
            _caps.CropAlignX = 0;
            _caps.CropAlignY = 0;

            _caps.MinOutputSize.Width = _caps.MinCroppingSize.Width;
            _caps.MinOutputSize.Height = _caps.MinCroppingSize.Height;
            _caps.MaxOutputSize.Width = _caps.MaxCroppingSize.Width;
            _caps.MaxOutputSize.Height = _caps.MaxCroppingSize.Height;
            _caps.OutputGranularityX = _caps.CropGranularityX;
            _caps.OutputGranularityY = _caps.CropGranularityY;
            _caps.StretchTapsX = 0;
            _caps.StretchTapsY = 0;
            _caps.ShrinkTapsX = 0;
            _caps.ShrinkTapsY = 0;
            _caps.MinFrameInterval = 333333;//30 fps
            _caps.MaxFrameInterval = 333333;
            // Bits per second = pixels × 24 × 30. At 1280x720 that is 921,600 × 720 = 663,552,000.
            // Min and max are equal, because the min and max sizes and fps constants are all
            // equal.
            _caps.MinBitsPerSecond = (_caps.MinOutputSize.Width * _caps.MinOutputSize.Height) * c_nDefaultBitCount * c_nMinFPS * 1;
            _caps.MaxBitsPerSecond = (_caps.MaxOutputSize.Width * _caps.MaxOutputSize.Height) * c_nDefaultBitCount * c_nMaxFPS * 1;
            return (int)Sonic.COMHelper.NOERROR;
        }

        public int GetMiscFlags() {
            return AM_FILTER_MISC_FLAGS_IS_SOURCE;
        }

        protected struct BitmapInfo {
            public DirectShow.BitmapInfoHeader bmiHeader;
            public int[] bmiColors;
        }

        private enum TernaryRasterOperations : uint {
            SRCCOPY = 0x00CC0020,
            SRCPAINT = 0x00EE0086,
            SRCAND = 0x008800C6,
            SRCINVERT = 0x00660046,
            SRCERASE = 0x00440328,
            NOTSRCCOPY = 0x00330008,
            NOTSRCERASE = 0x001100A6,
            MERGECOPY = 0x00C000CA,
            MERGEPAINT = 0x00BB0226,
            PATCOPY = 0x00F00021,
            PATPAINT = 0x00FB0A09,
            PATINVERT = 0x005A0049,
            DSTINVERT = 0x00550009,
            BLACKNESS = 0x00000042,
            WHITENESS = 0x00FF0062,
            CAPTUREBLT = 0x40000000
        }
    }

    [ComVisible(false)]
    public static class Logger {
        public static void Log(string value) {
        }


        static private object loggerLock = new object();
    }
}
