// Stand-in for the Windows Runtime Bluetooth LE API, which this machine does not have. The
// Bluetooth stack (radio and devices) is a device and is not rebuilt here: the devices are
// read from the text file that the environment variable BLUETOOTH_STANDIN names (its format is
// in the README), and that file is watched while the program runs. Only the members that
// src/Program.cs uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Media.Protection.PlayReady { }

namespace Windows.Devices.Background { }

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal class ByteBuffer : IBuffer
    {
        internal readonly byte[] bytes;
        internal ByteBuffer(byte[] bytes) { this.bytes = bytes; }
        public uint Length => (uint)bytes.Length;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static byte GetByte(this IBuffer source, uint byteOffset)
        {
            // Works only on buffers made by this stub: it casts to ByteBuffer and throws
            // InvalidCastException for any other IBuffer, whereas the Windows extension reads any
            // buffer.
            return ((ByteBuffer)source).bytes[byteOffset];
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind { Unknown, AssociationEndpoint }

    public enum DeviceAccessStatus { Unspecified, Allowed }

    public class DeviceInformationPairing
    {
        /// <summary>
        /// Always true in this stub, whereas Windows reports the device's actual pairing state.
        /// </summary>
        public bool IsPaired => true;
    }

    public class DeviceInformation
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public DeviceInformationPairing Pairing { get; } = new DeviceInformationPairing();
        public DeviceInformationKind Kind => DeviceInformationKind.AssociationEndpoint;

        public static Task<DeviceInformationCollection> FindAllAsync()
        {
            return Task.FromResult(BluetoothLEDevice.InRange(""));
        }

        public static Task<DeviceInformationCollection> FindAllAsync(string selector)
        {
            // The selector is matched here only as a plain prefix of device ids, whereas Windows
            // evaluates it as an AQS query; both overloads return a Task rather than an
            // IAsyncOperation.
            return Task.FromResult(BluetoothLEDevice.InRange(selector));
        }
    }

    public class DeviceInformationCollection : List<DeviceInformation> { }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Cached, Uncached }

    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public class BluetoothLEDevice : IDisposable
    {
        // the devices in range, in file order, and how many whole lines of the file were acted on
        private static readonly List<BluetoothLEDevice> devices = new List<BluetoothLEDevice>();
        private static int linesRead = 0;

        private readonly string id;
        private readonly string name;
        private readonly GattDeviceService service;

        public BluetoothConnectionStatus ConnectionStatus { get; private set; } = BluetoothConnectionStatus.Connected;
        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        static BluetoothLEDevice()
        {
            ReadFile();
            new Thread(() => { while (true) { Thread.Sleep(200); ReadFile(); } }) { IsBackground = true }.Start();
        }

        // device|<id>|<name>|<service uuid>|<characteristic uuid>|<properties>
        private BluetoothLEDevice(string[] fields)
        {
            id = fields[1];
            name = fields[2];
            service = new GattDeviceService(Guid.Parse(fields[3]), new GattCharacteristic(Guid.Parse(fields[4]), Enum.Parse<GattCharacteristicProperties>(fields[5])));
        }

        // One object stands for each device and FromIdAsync hands it out again, so there is no
        // handle of its own to release.
        public void Dispose()
        {
        }

        public static string GetDeviceSelector()
        {
            // A fixed id prefix in this stub, unlike Windows, which returns an AQS query string
            // for Bluetooth LE devices.
            return "BluetoothLE#";
        }

        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            lock (devices)
            {
                return Task.FromResult(devices.Find(d => d.id == deviceId));
            }
        }

        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
        {
            bool connected = ConnectionStatus == BluetoothConnectionStatus.Connected;
            return Task.FromResult(new GattDeviceServicesResult
            {
                Status = connected ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable,
                Services = connected && service.Uuid == serviceUuid ? new List<GattDeviceService> { service } : new List<GattDeviceService>(),
            });
        }

        internal static DeviceInformationCollection InRange(string selector)
        {
            DeviceInformationCollection list = new DeviceInformationCollection();
            lock (devices)
            {
                foreach (BluetoothLEDevice d in devices)
                {
                    if (d.id.StartsWith(selector))
                    {
                        list.Add(new DeviceInformation { Id = d.id, Name = d.name });
                    }
                }
            }
            return list;
        }

        // Acts once on each whole line that the file has gained since the last read.
        private static void ReadFile()
        {
            string path = Environment.GetEnvironmentVariable("BLUETOOTH_STANDIN");
            string[] lines;
            try
            {
                lines = File.ReadAllText(path).Split('\n');
            }
            catch (Exception)
            {
                return;
            }
            lock (devices)
            {
                // the last piece has no line end yet, so it may still be being written
                for (; linesRead < lines.Length - 1; linesRead++)
                {
                    string line = lines[linesRead].Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    try
                    {
                        Act(line.Split('|'));
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("BLUETOOTH_STANDIN line " + (linesRead + 1) + " skipped: " + ex.Message);
                    }
                }
            }
        }

        private static void Act(string[] fields)
        {
            BluetoothLEDevice device = devices.Find(d => d.id == fields[1]);
            if (fields[0] == "device" && device == null)
            {
                devices.Add(new BluetoothLEDevice(fields));
            }
            else if (fields[0] == "notify" && device != null)
            {
                device.service.characteristic.Notify(Convert.FromHexString(fields[2]));
            }
            else if (fields[0] == "status" && device != null)
            {
                device.ConnectionStatus = Enum.Parse<BluetoothConnectionStatus>(fields[2]);
                device.ConnectionStatusChanged?.Invoke(device, null);
            }
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify, Indicate }

    [Flags]
    public enum GattCharacteristicProperties { None = 0, Read = 2, Notify = 16, Indicate = 32 }

    public class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattDeviceService> Services { get; internal set; }
    }

    public class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }

    public class GattDeviceService
    {
        internal readonly GattCharacteristic characteristic;

        internal GattDeviceService(Guid uuid, GattCharacteristic characteristic)
        {
            Uuid = uuid;
            this.characteristic = characteristic;
        }

        public Guid Uuid { get; }

        public Task<DeviceAccessStatus> RequestAccessAsync()
        {
            // Always Allowed in this stub, while Windows can deny access.
            return Task.FromResult(DeviceAccessStatus.Allowed);
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            // Ignores cacheMode and always reports Success with the one characteristic from the
            // device line, whereas Windows can query the device and return other statuses.
            return Task.FromResult(new GattCharacteristicsResult { Status = GattCommunicationStatus.Success, Characteristics = new List<GattCharacteristic> { characteristic } });
        }
    }

    public class GattCharacteristic
    {
        // the value last written to the client characteristic configuration descriptor
        private GattClientCharacteristicConfigurationDescriptorValue configured = GattClientCharacteristicConfigurationDescriptorValue.None;

        internal GattCharacteristic(Guid uuid, GattCharacteristicProperties properties)
        {
            Uuid = uuid;
            CharacteristicProperties = properties;
        }

        public Guid Uuid { get; }
        public GattCharacteristicProperties CharacteristicProperties { get; }
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value)
        {
            if (value != GattClientCharacteristicConfigurationDescriptorValue.None && !CharacteristicProperties.HasFlag(Enum.Parse<GattCharacteristicProperties>(value.ToString())))
            {
                return Task.FromResult(GattCommunicationStatus.ProtocolError);
            }
            configured = value;
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        internal void Notify(byte[] value)
        {
            if (configured != GattClientCharacteristicConfigurationDescriptorValue.None)
            {
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs { CharacteristicValue = new ByteBuffer(value) });
            }
        }
    }
}
