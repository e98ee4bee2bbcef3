/*
 * Runs the self-hosted web service end to end. HostFixture writes a pen-input file, picks a free
 * loopback port, points SIGNPAD_INPUT at the file and starts the host through Program.Start.
 * ServiceTests then calls the service's operations over HTTP, as a GET or, when a body is given,
 * as a POST. Most replies are JSON, which Json.NET reads back. Every test first calls
 * InitialDevice with a 400 by 200 canvas, and tests that save files under the user's Personal
 * folder delete them at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Web;
using System.Text;
using Newtonsoft.Json;
using Xunit;

namespace SelfHostComponent.Tests
{
    /// <summary>
    /// The program's host, opened as Program opens it on a free localhost port, with the pad's stand-in
    /// reading the pen input below.
    /// </summary>
    public class HostFixture : IDisposable
    {
        /// <summary>
        /// LogPath receives the host's trace output and InputPath holds the pen input;
        /// GetTempFileName creates each of them as an empty file straight away.
        /// </summary>
        public readonly string BaseAddress, LogPath = Path.GetTempFileName(), InputPath = Path.GetTempFileName();
        public readonly WebServiceHost Host;

        public HostFixture()
        {
            // Each packet line reads x y pressure stroke-end time, as GetPointerListsEveryPacket
            // checks for 30 40 200 1 t2. A flag of 1 ends a stroke, so the ink forms the strokes
            // 10,20 30,40 and 50,60; the OK and CANCEL lines follow as key presses.
            File.WriteAllText(InputPath, "10 20 100 0 t1\n30 40 200 1 t2\n50 60 300 1 t3\nOK\nCANCEL\n");
            // The variable is set before Program.Start, so it is already in place when the host
            // starts and when each test calls InitialDevice.
            Environment.SetEnvironmentVariable("SIGNPAD_INPUT", InputPath);
            // Binding to port 0 lets the system choose a free loopback port; the listener is
            // stopped before Start so that the host can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseAddress = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/SelfHostComponent/";
            probe.Stop();
            Host = Program.Start(new Uri(BaseAddress), LogPath);
        }

        public void Dispose()
        {
            // Closing the host frees the port once every test of the class has run.
            Host.Close();
        }
    }

    public class ServiceTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture host;
        /// <summary>
        /// Expected save paths are built as this folder, a backslash and the file name, to match
        /// the full paths the service reports.
        /// </summary>
        private static readonly string Personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        /// <summary>
        /// xUnit builds a new ServiceTests for each test but shares one HostFixture, so
        /// InitialDevice runs again before every test on the same host; the tests rely on this to
        /// get their ink back after UninitialDevice or Clear.
        /// </summary>
        public ServiceTests(HostFixture host)
        {
            this.host = host;
            Assert.True(Call<bool>("InitialDevice?id=4&width=400&height=200"));
        }

        /// <summary>
        /// Sends a GET, or a POST of body as text/plain when a body is given, and returns the raw
        /// reply; Proxy is null so the loopback call goes straight to the host.
        /// </summary>
        private string Get(string operation, string body = null)
        {
            using (WebClient client = new WebClient { Proxy = null })
            {
                client.Headers[HttpRequestHeader.ContentType] = "text/plain";
                return body == null ? client.DownloadString(host.BaseAddress + operation)
                    : client.UploadString(host.BaseAddress + operation, "POST", body);
            }
        }

        /// <summary>
        /// Parses the reply as JSON, so a string result arrives quoted and comes back unquoted, and
        /// a JSON null comes back as null.
        /// </summary>
        private T Call<T>(string operation, string body = null)
        {
            return JsonConvert.DeserializeObject<T>(Get(operation, body));
        }

        private static string Unbase64(string text)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }

        /// <summary>
        /// The 32 hex digits of a new Guid keep file names from different tests and runs apart.
        /// </summary>
        private static string Unique(string extension)
        {
            return "selfhost-test-" + Guid.NewGuid().ToString("N") + extension;
        }

        [Fact]
        public void StartListensAndDebugWriterLinesLandInTheLog()
        {
            Get("GetInks");
            string log = File.ReadAllText(host.LogPath);
            Assert.Contains("Listening at " + host.BaseAddress, log);
            Assert.Contains("GetInks() : enter...", log);
        }

        [Fact]
        public void InitialDeviceLoadsThePenInputAndUninitialDeviceDropsIt()
        {
            // 3 is the number of packet lines in the input file; after UninitialDevice no packets
            // are left.
            Assert.Equal(3, Call<int>("GetSize"));
            Assert.True(Call<bool>("UninitialDevice"));
            Assert.Equal(0, Call<int>("GetSize"));
        }

        [Fact]
        public void DeviceInformationIsReadFromThePad()
        {
            Assert.True(Call<bool>("IsValid"));
            Assert.Equal("true", Call<string>("GetDeviceInfo?type=1"));
            Assert.Equal("0,10000", Call<string>("GetDeviceInfo?type=2"));
            Assert.Equal("0,6000", Call<string>("GetDeviceInfo?type=3"));
            Assert.Equal("0,1024", Call<string>("GetDeviceInfo?type=4"));
            Assert.Equal("Signature pad stand-in", Call<string>("GetDeviceInfo?type=5"));
            Assert.Equal("STUB-0001", Call<string>("GetDeviceInfo?type=6"));
            Assert.Equal("1.0", Call<string>("GetDeviceInfo?type=7"));
            Assert.Equal("0", Call<string>("GetDeviceInfo?type=8"));
            Assert.Equal(0, Call<int>("GetSize"));
            Assert.Equal("PADSTUB001", Call<string>("PadID"));
            // About returns nothing, so the raw reply is empty rather than JSON.
            Assert.Equal("", Get("About"));
            Call<bool>("UninitialDevice");
            // After UninitialDevice the pad reports itself as invalid and its id as empty.
            Assert.False(Call<bool>("IsValid"));
            Assert.Equal("", Call<string>("PadID"));
        }

        [Fact]
        public void PenSettingsAndClipShapeTheImage()
        {
            Get("SetPenWidth?width=7");
            Get("SetPenStyle?style=2");
            Get("SetPenColor?R=1&G=2&B=3");
            Get("SetClip?width=10&height=5");
            string svg = Unbase64(Call<string>("GetSVGImageBase64Data"));
            // The expected box is the ink's bounds, x 10 to 50 and y 20 to 60, widened by the clip
            // on each side: 10-10=0, 20-5=15, width 40+2*10=60, height 40+2*5=50.
            Assert.Contains("viewBox=\"0 15 60 50\"", svg);
            Assert.Contains("stroke=\"rgb(1,2,3)\" stroke-width=\"7\" stroke-dasharray=\"8,4\"", svg);
            // A 0 by 0 clip and style 0 bring back the full 400 by 200 canvas given to
            // InitialDevice and a solid line.
            Get("SetClip?width=0&height=0");
            Get("SetPenStyle?style=0");
            svg = Unbase64(Call<string>("GetSVGImageBase64Data"));
            Assert.Contains("viewBox=\"0 0 400 200\"", svg);
            Assert.DoesNotContain("dasharray", svg);
        }

        [Fact]
        public void GetPointerListsEveryPacket()
        {
            // GetPointer returns a JSON array as text, so it is parsed a second time; the second
            // packet carries the values from the second line of the input file.
            List<Ink> inks = JsonConvert.DeserializeObject<List<Ink>>(Call<string>("GetPointer"));
            Assert.Equal(3, inks.Count);
            Assert.Equal(new object[] { 30, 40, 200, true, "t2" }, new object[] { inks[1].x, inks[1].y, inks[1].pressure, inks[1].bStrokeEnd, inks[1].Time });
        }

        [Fact]
        public void GetInksSendsTheImageAndClearDropsTheInk()
        {
            // Clear empties the ink, and InitialDevice then reloads it, so GetInks has a changed
            // image to send: one INK event whose SVG holds the first stroke.
            Get("Clear");
            Assert.Equal(0, Call<int>("GetSize"));
            Call<bool>("InitialDevice?id=4&width=400&height=200");
            List<PPSignEvent> events = JsonConvert.DeserializeObject<List<PPSignEvent>>(Call<string>("GetInks"));
            Assert.Equal(EventType.INK, Assert.Single(events).type);
            Assert.Contains("points=\"10,20 30,40\"", Unbase64(events[0].base64Image));
        }

        [Fact]
        public void KeyPressesAreReportedOnceEach()
        {
            // The test expects 1 and then 0 for the two key lines in file order, and -1 once no
            // key remains, so each press is read only once.
            Assert.Equal(1, Call<int>("GetDeviceConfirmOrCancelKeyStatus"));
            Assert.Equal(0, Call<int>("GetDeviceConfirmOrCancelKeyStatus"));
            Assert.Equal(-1, Call<int>("GetDeviceConfirmOrCancelKeyStatus"));
        }

        [Fact]
        public void EncodedPacketsDecodeAndOtherFormatsAreSavedToAFile()
        {
            // Encode's type 6 text is posted back to Decode with the same type and yields the
            // three packets without pressure; this type does not use the path.
            List<NoPressureInk> inks = JsonConvert.DeserializeObject<List<NoPressureInk>>(
                Call<string>("Decode?type=6&path=unused", Call<string>("Encode?type=6")));
            Assert.Equal(3, inks.Count);
            Assert.Equal(new object[] { 50, 60, true }, new object[] { inks[2].x, inks[2].y, inks[2].bStrokeEnd });

            // Type 1 writes the decoded bytes to the named file under Personal and returns null;
            // GetDecodeFilePath then reports that full path.
            string name = Unique(".bin");
            Assert.Null(Call<string>("Decode?type=1&path=" + name, Convert.ToBase64String(Encoding.UTF8.GetBytes("pad"))));
            Assert.Equal(Personal + "\\" + name, Call<string>("GetDecodeFilePath"));
            Assert.Equal("pad", File.ReadAllText(Path.Combine(Personal, name)));
            File.Delete(Path.Combine(Personal, name));
        }

        [Fact]
        public void SaveDrawImageWritesTheImageUnderThePersonalFolder()
        {
            string name = Unique(".svg");
            // The file receives the image's SVG, which is checked here by its last stroke, and its
            // full path under Personal comes back.
            Assert.Equal(Personal + "\\" + name, Call<string>("SaveDrawImage?type=1&dpi=96&path=" + name));
            Assert.Contains("points=\"50,60\"", File.ReadAllText(Path.Combine(Personal, name)));
            File.Delete(Path.Combine(Personal, name));
        }

        [Fact]
        public void VideoIsSavedOnlyWhileRecording()
        {
            string name = Unique(".svg");
            // While recording is off, SaveDrawVideo answers 2 and writes no file.
            Assert.Equal("true", Call<string>("EnableSaveVideoData?bEnable=false"));
            Assert.Equal("2", Call<string>("SaveDrawVideo?type=1&fpsIndex=0&path=" + name));
            Assert.False(File.Exists(Path.Combine(Personal, name)));
            Assert.Equal("true", Call<string>("EnableSaveVideoData?bEnable=true"));
            Assert.Equal(Personal + "\\" + name, Call<string>("SaveDrawVideo?type=1&fpsIndex=0&path=" + name));
            // %5C is a backslash, so the path ..\name would leave Personal; it is refused with
            // null and nothing lands in the parent folder.
            Assert.Null(Call<string>("SaveDrawVideo?type=1&fpsIndex=0&path=..%5C" + name));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Personal), name)));
            // The single video event carries the saved SVG as Base64 together with its length.
            PPSignEvent video = Assert.Single(JsonConvert.DeserializeObject<List<PPSignEvent>>(Call<string>("GetDrawingVideoBase64Data")));
            Assert.Equal(video.base64Image.Length, video.base64ImageLength);
            Assert.Equal(File.ReadAllText(Path.Combine(Personal, name)), Unbase64(video.base64Image));
            File.Delete(Path.Combine(Personal, name));
        }

        [Fact]
        public void SvgImageHoldsOneLinePerStroke()
        {
            // Following the input's end flags, the first two packets share one polyline and the
            // third stands alone.
            string svg = Unbase64(Call<string>("GetSVGImageBase64Data"));
            Assert.Contains("points=\"10,20 30,40\"/>", svg);
            Assert.Contains("points=\"50,60\"/>", svg);
        }

        [Fact]
        public void DecodeRefusesAPathThatLeavesThePersonalFolder()
        {
            // A refused Decode must leave the recorded decode path as it was.
            string before = Call<string>("GetDecodeFilePath");
            string name = Unique(".bin");
            Assert.Null(Call<string>("Decode?type=1&path=..%5C" + name, "cGFk"));
            Assert.Equal(before, Call<string>("GetDecodeFilePath"));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Personal), name)));
        }

        [Fact]
        public void GetInksSendsAnImageOnlyWhenItChanged()
        {
            // The first GetInks takes any pending image, so a second call with no change gives an
            // empty array until Clear changes the ink again.
            Get("GetInks");
            Assert.Equal("[]", Call<string>("GetInks"));
            Get("Clear");
            Assert.Single(JsonConvert.DeserializeObject<List<PPSignEvent>>(Call<string>("GetInks")));
            Assert.Equal("[]", Call<string>("GetInks"));
        }

        [Fact]
        public void SaveDrawImageKeepsItsFileInThePersonalFolderAndGivesBackTheErrorCode()
        {
            string name = Unique(".svg"), outside = Path.Combine(Path.GetTempPath(), name);
            // An absolute path inside Personal, written with backslashes and a leading backslash,
            // is accepted and echoed back.
            string inside = "\\" + Path.Combine(Personal, name).Replace('/', '\\');
            Assert.Equal(inside, Call<string>("SaveDrawImage?type=1&dpi=96&path=" + Uri.EscapeDataString(inside)));
            Assert.True(File.Exists(Path.Combine(Personal, name)));
            File.Delete(Path.Combine(Personal, name));
            // Paths into the temp folder or up out of Personal are refused with null and leave no
            // file behind.
            Assert.Null(Call<string>("SaveDrawImage?type=1&dpi=96&path=" + Uri.EscapeDataString("\\" + outside.Replace('/', '\\'))));
            Assert.Null(Call<string>("SaveDrawImage?type=1&dpi=96&path=..%5C" + name));
            Assert.False(File.Exists(outside) || File.Exists(Path.Combine(Path.GetDirectoryName(Personal), name)));
            // A folder that does not exist gives the error code 1 instead of a path.
            Assert.Equal("1", Call<string>("SaveDrawImage?type=1&dpi=96&path=" + Uri.EscapeDataString("no-such-folder\\x.svg")));
        }
    }
}
