/*
 * Runs the built BLEConnector program end to end through its standard input and output, with
 * Bluetooth devices supplied by a text file that the tests extend while it runs. Each Host starts
 * one process, writes that file, and for normal runs collects length-prefixed binary frames on a
 * background thread. A normal session has to open with the handshake, since any other opening
 * makes the program end without a reply. The tests then send commands and append device, notify
 * and status lines, checking the frames that come back; the version and diagnostic runs read plain
 * text lines instead.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using Xunit;

namespace BLEConnector.Tests
{
    // Starts the built program as the host does, with a stand-in device file in its own
    // temporary folder, and reads its frames with a timeout.
    internal sealed class Host : IDisposable
    {
        public const string Button = "BluetoothLE#BluetoothLEaa:bb:cc:dd:ee:ff-11:22:33:44:55:66";
        public const string Remote = "BluetoothLE#BluetoothLEe8:2a:44:ae:dc:3e-d1:57:93:07:ad:02";
        /// <summary>
        /// The name "Button \"One\"" checks URL encoding of quotes. The third id lacks the
        /// BluetoothLE# prefix, so the device-list test expects it left out, while the diagnostic
        /// run still prints it.
        /// </summary>
        public const string Devices =
            "device|" + Button + "|Button \"One\"|0000FFE0-0000-1000-8000-00805F9B34FB|0000FFE1-0000-1000-8000-00805F9B34FB|Notify\n" +
            "device|" + Remote + "|Remote|0000FFA0-0000-1000-8000-00805F9B34FB|0000FFA8-0000-1000-8000-00805F9B34FB|Indicate,Notify\n" +
            "device|Bluetooth#Bluetooth00:11:22:33:44:55-66:77:88:99:aa:bb|Headset|0000110B-0000-1000-8000-00805F9B34FB|0000110C-0000-1000-8000-00805F9B34FB|Read\n";

        private readonly string folder = Directory.CreateTempSubdirectory("bleconnector").FullName;
        private readonly string devicesFile;
        private readonly BlockingCollection<byte[]> frames = new BlockingCollection<byte[]>();
        public readonly Process Process;

        public Host(string devices = Devices, string argument = "")
        {
            devicesFile = Path.Combine(folder, "devices.txt");
            File.WriteAllText(devicesFile, devices);
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "BLEConnector.dll " + argument)
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.Environment["BLUETOOTH_STANDIN"] = devicesFile;
            // HOME also points at the temporary folder, so anything the program keeps under HOME
            // lands in the folder that Dispose deletes.
            start.Environment["HOME"] = folder;
            Process = Process.Start(start);
            // Runs with an argument read stdout as text lines themselves, so no frame reader is
            // started; a second reader would take their bytes.
            if (argument == "")
            {
                new System.Threading.Thread(ReadFrames) { IsBackground = true }.Start();
            }
        }

        private void ReadFrames()
        {
            Stream stdout = Process.StandardOutput.BaseStream;
            try
            {
                while (true)
                {
                    byte[] header = new byte[4];
                    stdout.ReadExactly(header);
                    // Bytes 2 and 3 of the header give the body length, high byte first; for
                    // example 0x01 and 0x2C give 256 + 44 = 300 body bytes and a 304-byte frame.
                    byte[] frame = new byte[4 + header[2] * 256 + header[3]];
                    header.CopyTo(frame, 0);
                    stdout.ReadExactly(frame, 4, frame.Length - 4);
                    frames.Add(frame);
                }
            }
            catch (EndOfStreamException)
            {
                // Marks the queue complete so that Frame returns null at once instead of waiting
                // out its timeout once the program has closed its output.
                frames.CompleteAdding();
            }
        }

        public void Send(byte command, byte index, string content = "")
        {
            byte[] body = Encoding.UTF8.GetBytes(content);
            Stream stdin = Process.StandardInput.BaseStream;
            // The length takes two bytes, high byte first, so content has to stay within 65535
            // UTF-8 bytes.
            stdin.Write(new byte[] { command, index, (byte)(body.Length / 256), (byte)(body.Length % 256) });
            stdin.Write(body);
            stdin.Flush();
        }

        // The next frame, or null when none comes in time or the program closed its output.
        public byte[] Frame(int milliseconds = 10000)
        {
            frames.TryTake(out byte[] frame, milliseconds);
            return frame;
        }

        public void Append(string line)
        {
            File.AppendAllText(devicesFile, line + "\n");
        }

        public Host Handshake()
        {
            Process.StandardInput.BaseStream.Write(new byte[] { 0xC2, 0x2C, 0x07, 0xA2 });
            Process.StandardInput.BaseStream.Flush();
            Assert.Equal(new byte[] { 0xB2, 0x2B, 0, 0 }, Frame());
            return this;
        }

        public void Connect(byte index, string id, string type = "")
        {
            // The id is URL-encoded inside the JSON, and an empty type leaves the choice of
            // service to the program.
            Send(0xA2, index, "{\"id\":\"" + WebUtility.UrlEncode(id) + "\",\"type\":\"" + type + "\"}");
        }

        public void Dispose()
        {
            if (!Process.HasExited)
            {
                Process.Kill();
            }
            // Waits for the process to end before the folder, which still holds the device file,
            // is deleted.
            Process.WaitForExit();
            Directory.Delete(folder, true);
        }
    }

    public class ConnectorTests
    {
        private static readonly byte[] A2 = { 0xA2, 0, 0, 0 };
        private static readonly byte[] A9 = { 0xA9, 0, 0, 0 };

        [Fact]
        public void VersionPrintsTheVersionLineAndEnds()
        {
            using Host host = new Host(argument: "-v");
            Assert.Matches(@"^.* BLE Connector v\d+\.\d+\.\d+$", host.Process.StandardOutput.ReadLine());
            Assert.True(host.Process.WaitForExit(10000));
        }

        [Fact]
        public void HandshakeIsAnsweredAndAnyOtherOpeningEndsWithoutReply()
        {
            using (Host host = new Host())
            {
                host.Handshake();
            }
            using (Host host = new Host())
            {
                host.Send(0xC2, 0x2C, "");
                // Only the first two bytes match the handshake, and the program ends without
                // sending any frame.
                Assert.Null(host.Frame());
                Assert.True(host.Process.WaitForExit(10000));
            }
        }

        [Fact]
        public void DeviceListHoldsTheLowEnergyDevicesUrlEncoded()
        {
            // A 200-character name pushes the JSON body past 255 bytes, so the frame[2] > 0 check
            // below proves the high length byte is used.
            string longName = new string('x', 200);
            using Host host = new Host(Host.Devices + "device|BluetoothLE#Long|" + longName + "|0000FFE0-0000-1000-8000-00805F9B34FB|0000FFE1-0000-1000-8000-00805F9B34FB|Notify\n").Handshake();
            host.Send(0x1A, 0);
            byte[] frame = host.Frame();
            Assert.Equal(frame.Length - 4, frame[2] * 256 + frame[3]);
            Assert.True(frame[2] > 0);
            string json = Encoding.UTF8.GetString(frame, 4, frame.Length - 4);
            Assert.Contains("Button+%22One%22", json);
            JsonElement[] devices = JsonDocument.Parse(json).RootElement.GetProperty("devices").EnumerateArray().ToArray();
            // Devices come back in file order, with the non-LE headset filtered out.
            Assert.Equal(new[] { Host.Button, Host.Remote, "BluetoothLE#Long" }, devices.Select(d => WebUtility.UrlDecode(d.GetProperty("id").GetString())));
            Assert.Equal(new[] { "Button \"One\"", "Remote", longName }, devices.Select(d => WebUtility.UrlDecode(d.GetProperty("name").GetString())));
        }

        [Fact]
        public void ConnectToTheStandardServiceForwardsPressesAndConnectionChanges()
        {
            using Host host = new Host().Handshake();
            host.Connect(0, Host.Button);
            Assert.Equal(A2, host.Frame());
            // A notify line is picked up by the stub's file watcher within about 200 ms; the value
            // 01 is expected to give a D1 frame and 02 a D9 frame.
            host.Append("notify|" + Host.Button + "|01");
            Assert.Equal(new byte[] { 0xD1, 0, 0, 0 }, host.Frame());
            host.Append("notify|" + Host.Button + "|02");
            Assert.Equal(new byte[] { 0xD9, 0, 0, 0 }, host.Frame());
            host.Append("status|" + Host.Button + "|Disconnected");
            Assert.Equal(A9, host.Frame());
            // After reconnecting, the program again reports an A2 frame, just as it did after the
            // first connect.
            host.Append("status|" + Host.Button + "|Connected");
            Assert.Equal(A2, host.Frame());
        }

        [Fact]
        public void ConnectWithATypeFromTheIniFileLeavesTheEarlierDevice()
        {
            using Host host = new Host().Handshake();
            host.Connect(0, Host.Button);
            Assert.Equal(A2, host.Frame());
            // The Remote advertises the FFA0 service rather than the Button's FFE0, so it connects
            // only through the named type.
            host.Connect(1, Host.Remote, "Remote");
            Assert.Equal(A2, host.Frame());
            host.Append("status|" + Host.Button + "|Disconnected");
            // The next frame is the Remote's press, so the Button's disconnect produced no A9
            // frame: the second connect has left the first device.
            host.Append("notify|" + Host.Remote + "|01");
            Assert.Equal(new byte[] { 0xD1, 0, 0, 0 }, host.Frame());
        }

        [Theory]
        [InlineData(Host.Remote, "Unknown")]
        [InlineData("", "Remote")]
        public void ConnectWithAnUnknownTypeOrNoIdIsRejectedAlone(string id, string type)
        {
            using Host host = new Host().Handshake();
            host.Connect(1, id, type);
            // A rejected connect sends nothing back within 500 ms, yet the next valid connect on
            // the same index still succeeds.
            Assert.Null(host.Frame(500));
            host.Connect(1, Host.Remote, "Remote");
            Assert.Equal(A2, host.Frame());
        }

        [Fact]
        public void ConnectRetriesUntilTheDeviceIsInRange()
        {
            using Host host = new Host().Handshake();
            host.Connect(0, "BluetoothLE#Later");
            // The device is not yet in the file, so nothing arrives within a second; once it is
            // appended, the program's retry finds it and connects.
            Assert.Null(host.Frame(1000));
            host.Append("device|BluetoothLE#Later|Later|0000FFE0-0000-1000-8000-00805F9B34FB|0000FFE1-0000-1000-8000-00805F9B34FB|Indicate");
            Assert.Equal(A2, host.Frame());
        }

        [Fact]
        public void DisconnectStopsPressesAndAllowsTheSameConnectAgain()
        {
            using Host host = new Host().Handshake();
            host.Connect(0, Host.Button);
            Assert.Equal(A2, host.Frame());
            // Command A9 disconnects and is answered with an A9 frame, after which presses are no
            // longer forwarded.
            host.Send(0xA9, 0);
            Assert.Equal(A9, host.Frame());
            host.Append("notify|" + Host.Button + "|01");
            Assert.Null(host.Frame(1000));
            host.Connect(0, Host.Button);
            Assert.Equal(A2, host.Frame());
            host.Append("status|" + Host.Button + "|Disconnected");
            Assert.Equal(A9, host.Frame());
            // Only one A9 frame follows the device's disconnect, with nothing after it.
            Assert.Null(host.Frame(1000));
        }

        [Fact]
        public void ExitOrClosedInputEndsTheProgram()
        {
            using (Host host = new Host().Handshake())
            {
                host.Connect(0, "BluetoothLE#NotInRange");
                // Command 2D ends the program with exit code 0, even while a connect is still
                // waiting for a device that never comes into range.
                host.Send(0x2D, 0);
                Assert.True(host.Process.WaitForExit(10000));
                Assert.Equal(0, host.Process.ExitCode);
            }
            using (Host host = new Host().Handshake())
            {
                // Closing standard input has to end the program as well.
                host.Process.StandardInput.Close();
                Assert.True(host.Process.WaitForExit(10000));
            }
        }

        [Fact]
        public void DiagnosticRunListsDevicesAndSubscribesToItsTestDevice()
        {
            using Host host = new Host(argument: "-d");
            StringBuilder output = new StringBuilder();
            string line;
            // Collects the output until the subscription message; a null line means the output
            // ended before the message appeared.
            while ((line = host.Process.StandardOutput.ReadLine()) != null && line != "Successfully subscribed for value changes")
            {
                output.AppendLine(line);
            }
            Assert.NotNull(line);
            Assert.Contains("Found device: Bluetooth#Bluetooth00:11:22:33:44:55-66:77:88:99:aa:bb, Headset", output.ToString());
            Assert.Contains("deviceList='{\"devices\":[", output.ToString());
        }
    }
}
