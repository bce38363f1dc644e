/*
 * Runs as a helper process that talks to its caller in a framed binary protocol over standard
 * input and output, and connects to one Bluetooth LE device on the caller's behalf. Each incoming
 * frame starts with a 4-byte header: the first byte is the command and the last two bytes give a
 * big-endian content length. Main answers a handshake and then loops over frames that list
 * devices, start or stop a connection, or exit. A connect starts a retry thread that calls
 * ConnectToTargetDevice until a GATT characteristic is subscribed. From then on, the ValueChanged
 * and ConnectionStatusChanged handlers push their own 4-byte frames. Every writer shares stdout
 * under a lock, and static fields carry the target, the selected device and the subscription state
 * between these threads.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Media.Protection.PlayReady;

using Windows.Devices.Enumeration;
using Windows.Devices.Background;

using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Web;
using System.Runtime.InteropServices;
using System.Collections;

using System.Threading;
using static System.Char;

namespace BLEConnector
{
    partial class Program
    {
        // Guid for standard service
        private static readonly Guid STANDARD_SERVICEUUID = new Guid("0000FFE0-0000-1000-8000-00805F9B34FB");
        /// <summary>
        /// Together with the service UUID above, this is the target pair for device type index 0
        /// and the starting value of the target fields.
        /// </summary>
        private static readonly Guid STANDARD_CHARACUUID = new Guid("0000FFE1-0000-1000-8000-00805F9B34FB");

        // standard i/o setting
        private static Stream stdin = null;
        /// <summary>
        /// stdout is written by the main loop, the retry thread and the Bluetooth event handlers,
        /// so each frame write takes a lock on it. Both streams stay null in -d mode, which never
        /// opens them.
        /// </summary>
        private static Stream stdout = null;

        // option variables
        private static string targetDeviceID = "";
        private static string targetDeviceType = "";
        /// <summary>
        /// Replaced on each accepted connect: the standard pair for index 0, or the pair from
        /// BLETypes.ini for index 1.
        /// </summary>
        private static Guid targetServiceUUID = STANDARD_SERVICEUUID;
        private static Guid targetCharacteristicUUID = STANDARD_CHARACUUID;
        /// <summary>
        /// Device type index of the connect being served. 0xFF means no target, and the connect
        /// branch in Main compares against it to decide whether a request is new.
        /// </summary>
        private static byte targetDevice = 0xFF;
        /// <summary>
        /// When set, messages go to the console instead of the log file, and the two event handlers
        /// write no frames to stdout.
        /// </summary>
        private static bool bDebug = false;

        //BLE Handling
        private static BluetoothLEDevice selectedBluetoothLeDevice = null;
        /// <summary>
        /// The latest characteristic that matched targetCharacteristicUUID.
        /// </summary>
        private static GattCharacteristic selectedCharacteristic = null;
        /// <summary>
        /// The characteristic that currently has Characteristic_ValueChanged attached.
        /// Unsubscribing goes through this field, because selectedCharacteristic may already point
        /// at a newer match.
        /// </summary>
        private static GattCharacteristic registeredCharacteristic = null;
        /// <summary>
        /// True while a ValueChanged handler is attached. The retry thread reads it as its success
        /// signal, and the status handler reports only while it is true.
        /// </summary>
        private static bool subscribedForNotifications = false;
        /// <summary>
        /// Loop condition of the retry thread. Main clears it and then joins, so the thread stops
        /// after the attempt it is running.
        /// </summary>
        private static bool bThreadState = false;
        /// <summary>
        /// The retry thread, or null. ConnectToDevice sets it back to null when its loop ends.
        /// </summary>
        private static Thread connector = null;

        // Bluetooth LE device types
        private static Hashtable hsBLETypes = new Hashtable();
        /// <summary>
        /// Holds UUIDs as the strings read from the INI file. They are parsed into Guids only when
        /// a connect uses the type, so a malformed value surfaces then.
        /// </summary>
        private class BLEType
        {
            public string name;
            public string serviceUUID;
            public string characUUID;
        }


        /// <summary>
        /// Win32 INI reader: it copies the value of key in section of filePath into retVal, or def
        /// when the key is missing.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        
        // parsed json result
        private static string parsedID = "";
        private static string parsedType = "";

        //Read data from stdin
        private static int readData(byte[] buffer, int length)
        {
            // Stream.Read may return fewer bytes than asked for, so this keeps reading until
            // length bytes have arrived. With length 4 and reads of 1 then 3 bytes, the loop runs
            // twice and returns 4.
            int read = 0;
            while (read < length)
            {
                int received = stdin.Read(buffer, read, length - read);
                // At end of stream this returns 0 even after a partial read, so every caller's
                // length check fails and the command loop ends.
                if (received <= 0) return 0;
                read += received;
            }
            return read;
        }

        //add ValueChanged Handler
        private static async void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Empty notifications are dropped. Only the first byte of a value is looked at.
            if (args.CharacteristicValue.Length > 0)
            {
                byte cmd = args.CharacteristicValue.GetByte(0);

                if (bDebug == true)
                {
                    Console.Out.WriteLine("Characteristic_ValueChanged: cmd=" + cmd);
                }
                else
                {
                    // Forwards the notification as a 4-byte frame with zero content length: 0xD1
                    // when the first byte is 0x01, and 0xD9 for any other value.
                    byte[] buffer = new byte[4];
                    if (cmd == 0x01)
                    {
                        buffer[0] = 0xD1;
                    }
                    else
                    {
                        buffer[0] = 0xD9;
                    }

                    buffer[1] = 0;
                    buffer[2] = 0;
                    buffer[3] = 0;

                    // This runs on a Bluetooth callback thread, so the lock keeps its 4 bytes from
                    // interleaving with frames written by Main or the retry thread.
                    lock (stdout)
                    {
                        stdout.Write(buffer, 0, buffer.Length);
                    }

                    writeLog("Characteristic_ValueChanged: cmd=" + cmd);
                }
            }
        }

        //
        // Statu Change
        //
        private static async void Device_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            if (bDebug == true)
            {
                Console.Out.WriteLine("Device_ConnectionStatusChanged: " + sender.ConnectionStatus);
            }
            else
            {
                writeLog("Device_ConnectionStatusChanged: " + sender.ConnectionStatus + ", subscribedForNotifications:" + subscribedForNotifications);
                // Status changes are reported only while subscribed, so status flips during the
                // retry loop's connection attempts produce no frames.
                if (subscribedForNotifications)
                {
                    byte[] buffer = new byte[4];
                    // Connected becomes a 0xA2 frame, the same byte the retry thread sends on
                    // success, and any other status becomes 0xA9.
                    if (sender.ConnectionStatus == BluetoothConnectionStatus.Connected)
                    {
                        buffer[0] = 0xA2;
                    }
                    else
                    {
                        buffer[0] = 0xA9;
                    }
                    buffer[1] = 0;
                    buffer[2] = 0;
                    buffer[3] = 0;
                    lock (stdout)
                    {
                        stdout.Write(buffer, 0, buffer.Length);
                    }

                    writeLog("Device_ConnectionStatusChanged: cmd=" + buffer[0]);
                }
            }
        }

        //
        // ClearBluetoothLEDeviceAsync
        //
        private static async Task<bool> ClearBluetoothLEDeviceAsync()
        {
            // Writing None to the client characteristic configuration descriptor asks the device
            // to stop sending values. The handler is detached and the flag cleared only when that
            // write succeeds; otherwise the subscription state is left as it was.
            if (subscribedForNotifications)
            {
                try
                {
                    var result = await registeredCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
                    if (result == GattCommunicationStatus.Success)
                    {
                        registeredCharacteristic.ValueChanged -= Characteristic_ValueChanged;
                        subscribedForNotifications = false;
                    }
                }
                catch (Exception ex)
                {
                    if (bDebug == true)
                    {
                        Console.Out.WriteLine(ex.Message);
                    }
                    else
                    {
                        // Errors are logged and not thrown, and the method returns true on every
                        // path.
                        writeLog(ex.Message);
                    }
                }
            }

            return true;
        }

        //
        // Add value Changed Handler
        //
        static private void AddValueChangedHandler()
        {
            // The guard prevents attaching the handler twice, which would produce every frame
            // twice.
            if (!subscribedForNotifications)
            {
                // Remembers which characteristic received the handler, so that
                // RemoveValueChangedHandler and ClearBluetoothLEDeviceAsync detach from that same
                // object later.
                registeredCharacteristic = selectedCharacteristic;
                registeredCharacteristic.ValueChanged += Characteristic_ValueChanged;
                subscribedForNotifications = true;
            }
        }

        //
        // Remove value Changed Handler
        //
        static private void RemoveValueChangedHandler()
        {
            // Counterpart of AddValueChangedHandler: detaches from the characteristic that was
            // subscribed, so the next subscribe starts clean.
            if (subscribedForNotifications)
            {
                registeredCharacteristic.ValueChanged -= Characteristic_ValueChanged;
                subscribedForNotifications = false;
            }
        }

        /// <summary>
        /// Builds the JSON text sent back for command 0x1A. Two devices give {"devices":[{"id":"…",
        /// "name":"…"},{"id":"…", "name":"…"}]}. A failure part way through keeps the entries
        /// appended so far, and the closing brackets are still added.
        /// </summary>
        public static async Task<string> GetBLEDevices(bool bSearch) {

            StringBuilder sb = new StringBuilder();
            sb.Append("{\"devices\":[");

            try
            {
                if (bDebug == true)
                {
                    Console.Out.WriteLine("Searching Bluetooth devices for list...");
                }
                else
                {
                    writeLog("Searching Bluetooth devices for list...");
                }

                DeviceInformationCollection devices = null;
                // bSearch true enumerates devices of every kind, which only the -d test uses.
                // false restricts the query to Bluetooth LE devices with the library's selector.
                if (bSearch)
                {
                    devices = await DeviceInformation.FindAllAsync();
                }
                else
                {
                    devices = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelector());
                }
                if (bDebug == true)
                {
                    Console.Out.WriteLine("Found devices: " + devices);
                }
                else
                {
                    writeLog("Found devices: " + ((devices == null) ? 0 : devices.Count));
                }

                bool bFirst = true;
                foreach (var device in devices)
                {
                    if (bDebug == true)
                    {
                        Console.Out.WriteLine("Found device: " + device.Id + ", " + device.Name + ", " + device.Pairing.IsPaired + "," + device.Kind);
                    }
                    else
                    {
                        writeLog("Found device: " + device.Id + ", " + device.Name + ", " + device.Pairing.IsPaired + "," + device.Kind);
                    }

                    // The comma goes before every entry except the first, so the array has no
                    // leading or trailing separator.
                    if (!bFirst)
                    {
                        sb.Append(",");
                    }
                    // Id and name are URL-encoded, so quotes or backslashes in them cannot break
                    // the JSON string. The connect branch in Main URL-decodes the id it receives
                    // back.
                    sb.Append("{\"id\":\"" + HttpUtility.UrlEncode(device.Id, Encoding.UTF8) + "\", \"name\":\"" + HttpUtility.UrlEncode(device.Name, Encoding.UTF8) + "\"}");
                    bFirst = false;
                }
            }
            catch (Exception)
            {
            }
            sb.Append("]}");
            return sb.ToString();
        }

        //
        // connect target device
        //
        private static async Task ConnectToTargetDevice()
        {
            // One connection attempt. It drops any old subscription, opens the device by
            // targetDeviceID, asks for the target service from cache, keeps the device on success,
            // and subscribes to the first characteristic whose UUID matches. The result is not
            // returned; the caller reads subscribedForNotifications afterwards.
            try
            {
                if (bDebug == true)
                {
                    Console.Out.WriteLine("ClearBluetoothLEDeviceAsync");
                }
                else
                {
                    writeLog("ClearBluetoothLEDeviceAsync");
                }

                // ClearBluetoothLEDeviceAsync is awaited so that an earlier subscription is
                // switched off on the device before a new one is set up.
                if (!await ClearBluetoothLEDeviceAsync())
                {
                    if (bDebug == true)
                    {
                        Console.Out.WriteLine("Error: Unable to reset state, try again.");
                    }
                    else
                    {
                        writeLog("Error: Unable to reset state, try again.");
                    }
                    return;
                }

                if (bDebug == true)
                {
                    Console.Out.WriteLine("Searching device: [" + targetDeviceID + "]");
                }
                else
                {
                    writeLog("Searching device: [" + targetDeviceID + "]");
                }

                // A null result, for an unknown id, skips the service search and leaves the
                // subscription flag unchanged.
                BluetoothLEDevice bluetoothLeDevice = await BluetoothLEDevice.FromIdAsync(targetDeviceID);

                if (bDebug == true)
                {
                    Console.Out.WriteLine("Searched device: " + bluetoothLeDevice);
                }
                else
                {
                    writeLog("Searched device: " + bluetoothLeDevice);
                }

                if (bluetoothLeDevice != null)
                {
                    try
                    {
                        if (bDebug == true)
                        {
                            Console.Out.WriteLine("Searching Bluetooth services...");
                        }
                        else
                        {
                            writeLog("Searching Bluetooth services...");
                        }

                        // Cached mode lets the service lookup be answered from the system cache
                        // instead of querying the device each time.
                        GattDeviceServicesResult result = await bluetoothLeDevice.GetGattServicesForUuidAsync(targetServiceUUID, BluetoothCacheMode.Cached);
                        if (result.Status == GattCommunicationStatus.Success)
                        {
                            // The device and its status handler are set only after the service
                            // query succeeds. A device selected before is detached and released
                            // first, so that its status is no longer reported.
                            if (selectedBluetoothLeDevice != null && selectedBluetoothLeDevice != bluetoothLeDevice)
                            {
                                Program.RemoveValueChangedHandler();
                                selectedBluetoothLeDevice.ConnectionStatusChanged -= Device_ConnectionStatusChanged;
                                selectedBluetoothLeDevice.Dispose();
                            }
                            selectedBluetoothLeDevice = bluetoothLeDevice;
                            // Detached first, so that a reconnect or a retry does not attach it twice.
                            selectedBluetoothLeDevice.ConnectionStatusChanged -= Device_ConnectionStatusChanged;
                            selectedBluetoothLeDevice.ConnectionStatusChanged += Device_ConnectionStatusChanged;

                            var services = result.Services;
                            // Only the first returned service is processed, because the break at
                            // the end of the loop body leaves after one pass.
                            IEnumerator<GattDeviceService> sEnum = services.GetEnumerator();
                            while (sEnum.MoveNext())
                            {
                                var service = sEnum.Current;
                                if (bDebug == true)
                                {
                                    Console.Out.WriteLine("Found service: " + service.Uuid);
                                }
                                else
                                {
                                    writeLog("Found service: " + service.Uuid);
                                }
                                // Detaches any handler from the earlier characteristic before a
                                // new one is chosen, so at most one characteristic is registered.
                                Program.RemoveValueChangedHandler();

                                IReadOnlyList<GattCharacteristic> characteristics = null;
                                try
                                {
                                    // Access is requested before the characteristics are read. A
                                    // refusal is treated like an empty characteristic list.
                                    var accessStatus = await service.RequestAccessAsync();
                                    if (accessStatus == DeviceAccessStatus.Allowed)
                                    {
                                        var characteristicResult = await service.GetCharacteristicsAsync(BluetoothCacheMode.Cached);
                                        if (characteristicResult.Status == GattCommunicationStatus.Success)
                                        {
                                            characteristics = characteristicResult.Characteristics;
                                            if (bDebug == true)
                                            {
                                                Console.Out.WriteLine("Found characteristics: " + characteristics.Count);
                                            }
                                            else
                                            {
                                                writeLog("Found characteristics: " + characteristics.Count);
                                            }
                                        }
                                        else
                                        {
                                            if (bDebug == true)
                                            {
                                                Console.Out.WriteLine("Error accessing service1.");
                                            }
                                            else
                                            {
                                                writeLog("Error accessing service1.");
                                            }
                                            // On error, act as if there are no characteristics.
                                            characteristics = new List<GattCharacteristic>();
                                        }
                                    }
                                    else
                                    {
                                        if (bDebug == true)
                                        {
                                            Console.Out.WriteLine("Error accessing service2.");
                                        }
                                        else
                                        {
                                            writeLog("Error accessing service2.");
                                        }
                                        // Not granted access
                                        characteristics = new List<GattCharacteristic>();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (bDebug == true)
                                    {
                                        Console.Out.WriteLine("Restricted service. Can't read characteristics: " + ex.Message);
                                    }
                                    else
                                    {
                                        writeLog("Restricted service. Can't read characteristics: " + ex.Message);
                                    }
                                    // On error, act as if there are no characteristics.
                                    characteristics = new List<GattCharacteristic>();
                                }

                                // All three failure branches above set an empty list, so this loop
                                // finds nothing and the subscription flag stays false for the
                                // caller's retry check.
                                IEnumerator<GattCharacteristic> cEnum = characteristics.GetEnumerator();
                                while (cEnum.MoveNext())
                                {
                                    GattCharacteristic c = cEnum.Current;
                                    if (bDebug == true)
                                    {
                                        Console.Out.WriteLine("Found GattCharacteristic: " + c.Uuid);
                                    }
                                    else
                                    {
                                        writeLog("Found GattCharacteristic: " + c.Uuid);
                                    }
                                    // UUID equality picks the first matching characteristic, and
                                    // the break after it ignores any later duplicates.
                                    if (c.Uuid == targetCharacteristicUUID)
                                    {
                                        selectedCharacteristic = c;
                                        
                                        GattClientCharacteristicConfigurationDescriptorValue cccdValue = GattClientCharacteristicConfigurationDescriptorValue.None;
                                        // Indicate is preferred when the characteristic offers
                                        // both kinds; Notify is used only when Indicate is absent.
                                        if (selectedCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate))
                                        {
                                            cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Indicate;
                                        }
                                        else if (selectedCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                                        {
                                            cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Notify;
                                        }
                                        if (bDebug == true)
                                        {
                                            Console.Out.WriteLine("cccdValue: " + cccdValue);
                                        }
                                        else
                                        {
                                            writeLog("cccdValue: " + cccdValue);
                                        }

                                        try
                                        {
                                            // BT_Code: Must write the CCCD in order for server to send indications.
                                            // We receive them in the ValueChanged event handler.
                                            var status = await selectedCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(cccdValue);

                                            if (status == GattCommunicationStatus.Success)
                                            {
                                                // The handler is attached only after the descriptor
                                                // write succeeds, so subscribedForNotifications
                                                // becoming true means the device accepted the
                                                // subscription.
                                                AddValueChangedHandler();
                                                if (bDebug == true)
                                                {
                                                    Console.Out.WriteLine("Successfully subscribed for value changes");
                                                }
                                                else
                                                {
                                                    writeLog("Successfully subscribed for value changes");
                                                }
                                            }
                                            else
                                            {
                                                if (bDebug == true)
                                                {
                                                    Console.Out.WriteLine($"Error registering for value changes: {status}");
                                                }
                                                else
                                                {
                                                    writeLog($"Error registering for value changes: {status}");
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            if (bDebug == true)
                                            {
                                                Console.Out.WriteLine(ex.Message);
                                            }
                                            else
                                            {
                                                writeLog(ex.Message);
                                            }
                                        }
                                        // Stops after the first match whether or not the
                                        // subscription succeeded. A failed match is retried on the
                                        // retry thread's next attempt.
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                        else
                        {
                            if (bDebug == true)
                            {
                                Console.Out.WriteLine("Device unreachable");
                            }
                            else
                            {
                                writeLog("Device unreachable");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (bDebug == true)
                        {
                            Console.Out.WriteLine("Bluetooth radio is not on." + ex.Message);
                        }
                        else
                        {
                            writeLog("Bluetooth radio is not on." + ex.Message);
                        }
                    }
                    // A device that was not selected is released here.
                    if (bluetoothLeDevice != selectedBluetoothLeDevice)
                    {
                        // Releases a device object that failed the service query or threw, so each
                        // retry does not leave one open.
                        bluetoothLeDevice.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                if (bDebug == true)
                {
                    Console.Out.WriteLine("Error searching device: " + ex.Message);
                }
                else
                {
                    writeLog("Error searching device: " + ex.Message);
                }
            }
        }


        //
        // discover BLE device and connecting process
        //
        private static void ConnectToDevice()
        {
            // Chooses the pause between attempts in the tiers below.
            int waitTime = 1;

            // Runs on the connector thread until an attempt subscribes or Main clears
            // bThreadState. A cleared flag is seen only after the current attempt and sleep end,
            // which Main's Join waits for.
            while (bThreadState)
            {
                writeLog("ConnectToDevice check start");

                // try to discover ble service and charasteristic
                ConnectToTargetDevice().GetAwaiter().GetResult();

                // Get from binding
                bool bConnected = subscribedForNotifications;

                writeLog("ConnectToDevice check result=" + bConnected);

                // if success, then send Connect notify
                if (bConnected)
                {
                    // Tells the caller the connection is up with a 0xA2 frame of zero content
                    // length, the same command byte the caller used to ask for it.
                    byte[] response = new byte[4];
                    response[0] = 0xA2;
                    response[1] = 0;
                    response[2] = 0;
                    response[3] = 0;

                    lock (stdout)
                    {
                        stdout.Write(response, 0, response.Length);
                    }

                    break;
                }
                else
                {
                    // different wait time for before retry
                    int intervalMS = 100;
                    // Larger waitTime values pick longer pauses. Below 100 the pause is 100 ms,
                    // from 100 it is 1000 ms, from 500 it is 10000 ms, from 700 it is 100000 ms
                    // and from 1000 it is 1000000 ms.
                    if (waitTime >= 1000)
                    {
                        intervalMS = 100 * 10000;
                    }
                    else if (waitTime >= 700)
                    {
                        intervalMS = 100 * 1000;
                    }
                    else if (waitTime >= 500)
                    {
                        intervalMS = 100 * 100;
                    }
                    else if (waitTime >= 100)
                    {
                        intervalMS = 100 * 10;
                    }

                    Thread.Sleep(intervalMS);
                } 
            }

            // Clears the shared reference as the thread ends. Main therefore reads connector again
            // before joining and may find it already null.
            connector = null;
        }

        //
        // disconnect process
        //
        private static async Task DisconnectFromDevice()
        {
            // Only switches off the value subscription. The selected device and its status handler
            // stay attached.
            if (await ClearBluetoothLEDeviceAsync() != true)
            {
                if (bDebug == true)
                {
                    Console.Out.WriteLine("Error: Unable to reset state.");
                }
                else
                {
                    writeLog("Error: Unable to reset state.");
                }
                return;
            }
        }

        /// <summary>
        /// Loads the device types for connect index 1 from BLETypes.ini beside the executable.
        /// [Types] Names lists section names separated by commas, and each section supplies
        /// SERVICEUUID and CHARACUUID. Any error ends loading, and the types already added are
        /// kept.
        /// </summary>
        public static void loadBLETypes()
        {
            // load ble types from ini
            try
            {
                // CodeBase is a file URI, so its path is unescaped (for example %20 back to a
                // space) before the directory is taken from it.
                UriBuilder uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase); 
                 string myDir = System.IO.Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
                 if (bDebug == true)
                 {
                     Console.Out.WriteLine("path=" + myDir);
                 }
                 writeLog("BLETypes filepath=" + myDir + "\\BLETypes.ini");
                 // A missing file or key returns the empty default. Split then yields one empty
                 // name, which the trim check skips, so no types load.
                 string names = IniReadValue(myDir + "\\BLETypes.ini", "Types", "Names");
                 if (bDebug == true)
                 {
                     Console.Out.WriteLine("names=" + names);
                 }

                 // "A, B" splits into "A" and " B". The trimmed names become the table keys, but
                 // the untrimmed names are used to look up the INI sections.
                 string[] nArray = names.Split(',');
                 foreach (string name in nArray)
                 {
                     if (bDebug == true)
                     {
                         Console.WriteLine("<" + name + ">");
                     }
                     if (name.Trim().Length > 0)
                     {
                         // A missing key comes back empty and is stored as empty. It fails only
                         // later, when the connect branch parses it into a Guid.
                         string serviceUUID = IniReadValue(myDir + "\\BLETypes.ini", name, "SERVICEUUID");
                         string characUUID = IniReadValue(myDir + "\\BLETypes.ini", name, "CHARACUUID");
                         if (bDebug == true)
                         {
                             Console.WriteLine("<" + serviceUUID + ">");
                         }
                         if (bDebug == true)
                         {
                             Console.WriteLine("<" + characUUID + ">");
                         }

                         BLEType type = new BLEType();

                         type.name = name.Trim();
                         type.serviceUUID = serviceUUID.Trim();
                         type.characUUID = characUUID.Trim();

                         // Hashtable.Add throws on a key that is already present, so a repeated
                         // name lands in the catch below and the names after it are not loaded.
                         hsBLETypes.Add(type.name, type);
                         writeLog("BLEType loaded type.name=" + type.name + ", serviceUUID=" + type.serviceUUID + ", characUUID=" + type.characUUID);
                     }
                 }
            }
            catch (Exception ex)
            {
                writeLog("Load BLETypes.ini e=" + ex.Message);
            }
        }

        /// <summary>
        /// This is a minimal scanner for one flat object of quoted string values. Only the keys
        /// "id" and "type" are kept, in the parsedID and parsedType fields. Both start empty on each
        /// call, so a missing key is empty and not the previous request's. A pair is applied when
        /// its comma or the closing brace is reached, so the last pair counts only once the '}' is
        /// seen. Characters between quotes before the colon form the name. Characters between
        /// quotes after it form the value. Anything outside quotes is dropped.
        /// </summary>
        private static void parseJson(string jsonContent)
        {
            // Input before the first '{' is skipped until bStarted is set. A second '{' later is
            // treated as ordinary text.
            bool bStarted = false;
            bool nameStarted = false;
            bool valueStarted = false;
            bool bColonChecked = false;
            string name = "";
            string value = "";
            parsedID = "";
            parsedType = "";

            for (int i = 0; i < jsonContent.Length; i++)
            {
                Char chr = jsonContent[i];
                if ((chr == '{') && (bStarted == false))
                {
                    bStarted = true;
                }
                else if (bStarted == true)
                {
                    // Before the colon, characters build the name. After it, they build the value
                    // until a ',' or '}' ends the pair.
                    if (bColonChecked == false)
                    {
                        if ((chr == '\"') && (nameStarted == false))
                        {
                            nameStarted = true;
                        }
                        else if ((chr == '\"') & (nameStarted == true))
                        {
                            nameStarted = false;
                        }
                        else if (chr == ':')
                        {
                            // Once set, the remaining characters belong to the value side until
                            // the pair ends, so a ':' inside a quoted value is kept as text.
                            bColonChecked = true;
                        }
                        else if (nameStarted == true)
                        {
                            name += chr;
                        }
                    }
                    else if (bColonChecked == true)
                    {
                        if ((chr == '\"') && (valueStarted == false))
                        {
                            valueStarted = true;
                        }
                        else if ((chr == '\"') & (valueStarted == true))
                        {
                            valueStarted = false;
                        }
                        else if (chr == ',')
                        {
                            // Ends a pair. Given {"id":"X","type":"Y"}, the comma stores X in
                            // parsedID and clears name and value for "type".
                            bColonChecked = false;

                            if (name.Equals("id") == true)
                            {
                                parsedID = value;
                            }
                            else if (name.Equals("type") == true)
                            {
                                parsedType = value;
                            }

                            name = "";
                            value = "";
                        }
                        else if (chr == '}')
                        {
                            // The closing brace applies the last pair and stops scanning. Trailing
                            // text is ignored, and without a '}' the last pair is never stored.
                            if (name.Equals("id") == true)
                            {
                                parsedID = value;
                            }
                            else if (name.Equals("type") == true)
                            {
                                parsedType = value;
                            }
                            break;
                        }
                        else
                        {
                            // Unquoted characters after the colon, such as spaces or bare numbers,
                            // are dropped.
                            if (valueStarted == true)
                            {
                                value += chr;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// -v prints a version line and exits. -d runs a console test without the protocol.
        /// Otherwise the process serves framed commands on stdin and stdout until the stream ends,
        /// a read fails, or command 0x2D arrives.
        /// </summary>
        static void Main(string[] args)
        {
            // Nothing sets this, so the -d branch below sleeps until the process is ended.
            bool bEnd = false;
            //バージョンを表示
            if (args != null && args.Length > 0 && args[0] == "-v")
            {
                 Console.Out.WriteLine("ProPTT2 BLE Connector v2.0.2");
                return;
            }
            //デバッグモードを確認
            else if (args != null && args.Length > 0 && args[0] == "-d")
            {
                bDebug = true;  

                // load ble types from ini
                loadBLETypes();

                //for get List
                Console.WriteLine("Searching all Bluetooth list >>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
                // The result of this call is discarded; in debug mode the method prints each
                // device it finds to the console.
                GetBLEDevices(true).GetAwaiter().GetResult();

                Console.WriteLine("Searching only BLE list >>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
                string devicesList = GetBLEDevices(false).GetAwaiter().GetResult();
                Console.WriteLine("deviceList='" + devicesList + "'");

                //for connection test
                targetDevice = 0x01;
                // A fixed id and UUID pair, set directly instead of through the connect command,
                // for a single attempt without the retry thread.
                targetDeviceID = "BluetoothLE#BluetoothLEe8:2a:44:ae:dc:3e-d1:57:93:07:ad:02";

                 targetServiceUUID = new System.Guid("0000FFA0-0000-1000-8000-00805F9B34FB");
                 targetCharacteristicUUID = new System.Guid("0000FFA8-0000-1000-8000-00805F9B34FB"); 
                ConnectToTargetDevice().GetAwaiter().GetResult();

                while (!bEnd)
                {
                    Thread.Sleep(100);
                }
                return;
            }

            // active stdin stream and stdout stream
            stdin = Console.OpenStandardInput();
            stdout = Console.OpenStandardOutput();

            // write log
            writeLog("Connector started =====================" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));

            try
            {
                // load ble types from ini
                loadBLETypes();

                // command loop
                byte[] header = new byte[4];

                //provisioning
                int readBytes = readData(header, header.Length);
                // Handshake: the first 4 bytes must arrive in full, or the process ends without
                // writing anything.
                if (readBytes != header.Length)
                {
                    return;
                }

                // Bytes 0, 1 and 3 must match and byte 2 is not checked. Any mismatch ends the
                // process silently.
                if (header[0] != 0xC2 | header[1] != 0x2C | header[3] != 0xA2)
                {
                    return;
                }
                // The handshake reply reuses the header buffer. No lock is needed here because no
                // other thread writes yet.
                header[0] = 0xB2;
                header[1] = 0x2B;
                header[2] = 0;
                header[3] = 0;
                stdout.Write(header, 0, header.Length);

                writeLog("Connector provisioned");

                while (true)
                {
                    // The header is read in full on every pass, so a short read means the caller
                    // closed the pipe or broke framing, and the loop ends.
                    readBytes = readData(header, header.Length);
                    if (readBytes != header.Length)
                    {
                        writeLog("Receive header error requested = 4, received = " + readBytes);
                        return;
                    }

                    // read content if not empty
                    byte[] content = null;
                    // Bytes 2 and 3 form a big-endian length, for example 0x01 and 0x2C give 1 *
                    // 256 + 44 = 300 bytes. The content is always consumed, so unknown commands
                    // leave the stream aligned on the next header.
                    int contentLength = header[2] * 256 + header[3];
                    if (contentLength > 0)
                    {
                        content = new byte[contentLength];
                        readBytes = readData(content, contentLength);
                        if (readBytes != contentLength)
                        {
                            writeLog("Receive content error requested = " + contentLength +", received = " + readBytes);
                            return;
                        }
                    }

                    // Dispatch on byte 0: 0x1A lists devices, 0xA2 connects, 0xA9 disconnects and
                    // 0x2D exits. Any other value is ignored after its content has been read.
                    if (header[0] == 0x1A)   //Get the device list
                    {
                        writeLog("Get paired list called");
                       
                        // paired devices
                        string aList = GetBLEDevices(false).Result;   //return paried dvice

                        byte[] list = Encoding.UTF8.GetBytes(aList);
                        header[0] = 0x1A;    
                        header[1] = 0x00;
                        // Length encoded like incoming frames: a 300-byte list gives header bytes
                        // 0x01 and 0x2C.
                        header[2] = (byte)((list.Length / 256) & 0xFF); 
                        header[3] = (byte)((list.Length % 256) & 0xFF); 

                        // PPT App handler received response bug is existing. So adjust sending operation
                        // The lock keeps frames from other threads out from between the two writes.
                        lock (stdout)
                        {
                            stdout.Write(header, 0, header.Length);
                            stdout.Flush();
                            stdout.Write(list, 0, list.Length);
                        }
                    }

                    //CONNECT
                    else if (header[0] == 0xA2)
                    {
                        writeLog("Connector connect deviceTypeIndex=" + header[1]);

                        // A connect is acted on only when the device type index differs from the
                        // current one. A second connect with the same index is ignored, even with
                        // a different id. 0xFF means no target, so after a disconnect or a
                        // rejected connect any index goes through.
                        if (targetDevice != header[1])
                        {
                            // Set before validation. Each rejection below puts 0xFF back, so that
                            // a retry with the same index is not mistaken for a duplicate.
                            targetDevice = header[1];

                            // A connect needs JSON content carrying the id, and for index 1 also
                            // the type.
                            if (content == null)
                            {
                                writeLog("There is no target device id and name");
                                targetDevice = 0xFF;
                                continue;
                            }

                            string json = Encoding.UTF8.GetString(content);

                            //get device address and name from content
                            targetDeviceID = "";
                            targetDeviceType = "";
                            try
                            {
                                parseJson(json);
                                // Ids are URL-encoded in the list reply, and decoding here turns
                                // them back into the form BluetoothLEDevice.FromIdAsync expects.
                                targetDeviceID = HttpUtility.UrlDecode(parsedID, Encoding.UTF8);
                                targetDeviceType = HttpUtility.UrlDecode(parsedType, Encoding.UTF8);
                            }
                            catch (Exception ex)
                            {
                                writeLog("Connector connect json message=\"" + json + "\"");
                                writeLog("Connector connect json error e=" + ex.Message);
                                // A parse exception ends the whole process, unlike the validation
                                // failures that continue with the next frame.
                                return;
                            }

                            //Check some information
                            if (targetDeviceID.Length == 0)
                            {
                                // Without an id there is nothing to open. The target is reset so a
                                // later connect with this index is accepted.
                                writeLog("There is no target device id");
                                targetDevice = 0xFF;
                                continue;
                            }

                            //change target service and charac
                            if (header[1] == 0x00)
                            {
                                // Index 0 uses the standard UUID pair, and the type field is not
                                // required.
                                targetServiceUUID = STANDARD_SERVICEUUID;
                                targetCharacteristicUUID = STANDARD_CHARACUUID;
                            }
                            else if (header[1] == 0x01)
                            {
                                // Index 1 needs the type name as the key into the table loaded
                                // from BLETypes.ini.
                                if (targetDeviceType.Length == 0)
                                {
                                    writeLog("There is no target device type");
                                    targetDevice = 0xFF;
                                    continue;
                                }

                                writeLog("Connector connect targetDeviceType=" + targetDeviceType);
                                // Hashtable returns null for a missing key, which the next check
                                // handles. The match is case-sensitive on the trimmed INI name.
                                BLEType type = (BLEType)hsBLETypes[targetDeviceType];
                                if (type == null)
                                {
                                    writeLog("There is no target device type(" + targetDeviceType + ") in BLETypes");
                                    targetDevice = 0xFF;
                                    continue;
                                }

                                if (bDebug == true)
                                {
                                    Console.Out.WriteLine("Connector type.serviceUUID=[" + type.serviceUUID +"]");
                                }
                                else
                                {
                                    writeLog("Connector type.serviceUUID=[" + type.serviceUUID + "]");
                                }
                                if (bDebug == true)
                                {
                                    Console.Out.WriteLine("Connector type.characUUID=[" + type.characUUID + "]");
                                }
                                else
                                {
                                    writeLog("Connector type.characUUID=[" + type.characUUID + "]");
                                }

                                try
                                {
                                    // Parsing here catches malformed or empty INI values. A
                                    // failure sets the target to 0xFF, and no thread is started.
                                    targetServiceUUID = new System.Guid(type.serviceUUID);
                                    targetCharacteristicUUID = new System.Guid(type.characUUID);
                                }
                                catch (Exception ex)
                                {
                                    if (bDebug == true)
                                    {
                                        Console.Out.WriteLine("Connector ex=" + ex.Message);
                                    }
                                    else
                                    {
                                        writeLog("Connector ex=" + ex.Message);
                                    }
                                    targetDevice = 0xFF;
                                }
                            }
                            else
                            {
                                // Indexes other than 0 and 1 are rejected, and no thread is
                                // started.
                                targetDevice = 0xFF;
                            }

                            writeLog("Connector connect called. targetDeviceID=" + targetDeviceID);

                            // Reached with 0xFF only when a check above failed after logging.
                            // Otherwise any running retry thread is stopped before the new one
                            // starts.
                            if (targetDevice != 0xFF)
                            {
                                //first - kill thread
                                if (connector != null)
                                {
                                    // Clearing the flag lets the old loop stop after its current
                                    // attempt and sleep, and Join waits for that. This keeps two
                                    // threads from changing the shared BLE fields at once.
                                    bThreadState = false;
                                    // Read again here, as the retry thread clears connector when it ends.
                                    connector?.Join();
                                }

                                //go! go! go!
                                bThreadState = true;
                                // The retry loop runs on its own thread so the command loop keeps
                                // reading frames, including a disconnect, while attempts repeat.
                                connector = new Thread(new ThreadStart(ConnectToDevice));
                                // A background thread, so that exit (2D) ends the helper while it still retries.
                                connector.IsBackground = true;
                                connector.Start();
                            }
                        }
                    }

                    //DISCONNECT
                    else if (header[0] == 0xA9)
                    {
                        writeLog("Connector disconnect called.");

                        // Stops the retry loop first, so an attempt still running cannot subscribe
                        // again after the unsubscribe below.
                        if (connector != null)
                        {
                            bThreadState = false;
                            // Read again here, as the retry thread clears connector when it ends.
                            connector?.Join();
                        }

                        DisconnectFromDevice().GetAwaiter().GetResult();
                        // Resetting the target lets the next connect with any index through,
                        // including the one just disconnected.
                        targetDevice = 0xFF;

                        byte[] response = new byte[4];
                        // The disconnect is acknowledged with a 0xA9 frame of zero length after
                        // the unsubscribe attempt, whatever its result.
                        response[0] = 0xA9;
                        response[1] = 0;
                        response[2] = 0;
                        response[3] = 0;

                        lock (stdout)
                        {
                            stdout.Write(response, 0, response.Length);
                        }
                    }
                    else if (header[0] == 0x2D)
                    {
                        // Exit leaves the loop normally. The background connector thread does not
                        // keep the process alive.
                        break;
                    }
                }

                writeLog("Connector exit called.");
            }
            catch (Exception ex)
            {
                if (bDebug == true)
                {
                    Console.Out.WriteLine("Connector ex=" + ex.Message);
                }
                else
                {
                    writeLog("Connector ex=" + ex.Message);
                }
            }

            // Logged on every exit path except a return inside the try block, such as a failed
            // handshake or a short read.
            writeLog("Connector ended =====================" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
        }


        //
        //log writer 
        //
        private static void writeLog(string message) {
            // One log file in the user's Personal (Documents) folder. Every call opens and closes
            // it, so lines from different threads are written one call at a time.
            string filename = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\proptt2-ble.log";

            //per file 10Mbyte
            try
            {
                FileInfo fi = new FileInfo(filename);
                // Once the file exceeds 10485760 bytes (10 MiB), it is deleted and this message
                // starts a new file. Older lines are not kept.
                if ((fi.Exists) && (fi.Length > 10485760))
                {
                    fi.Delete();
                }
            }
            catch (Exception) { }

            try {
                // Any failure to open or write is swallowed, so logging problems never stop the
                // protocol loop.
                FileStream fs = new FileStream(filename, FileMode.Append, FileAccess.Write);
                if (fs != null) {
                    // Each line starts with a local timestamp and a comma, for example "2024-05-01
                    // 13:02:07,Connector provisioned".
                    string dataStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,")+ message;

                    StreamWriter w = new StreamWriter(fs);
                    w.WriteLine(dataStr);
                    w.Close();
                    w.Dispose();
                    fs.Close();
                }
            }
            catch (Exception) { }
        }

        private static string IniReadValue(string Path, string Section, string Key)
        {
            // Values longer than the 255-character buffer are cut short by
            // GetPrivateProfileString.
            StringBuilder temp = new StringBuilder(255);
            // The empty default makes a missing file, section or key come back as "", which the
            // callers check for.
            GetPrivateProfileString(Section, Key, "", temp, temp.Capacity, Path);
            return temp.ToString();
        }
    }
}
