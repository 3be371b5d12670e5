/*
 * Drives a USB HID display device through two handles opened for one model. After Init checks both
 * handles' product strings, a background thread reads framed replies from the input handle into a
 * queue capped at ten strings and signals an auto-reset event after each one. Each command is
 * built as HTTP-like text: a request line, SeqNumber, ContentType, and optionally ContentLength
 * plus a JSON body. The text is framed by ProtocolFormat into a 1025-byte report with a leading
 * zero byte and written through P13_Write, which first empties the queue. WaitForResponse then
 * scans the queue for the reply carrying AckNumber = SeqNumber + 1, and P13ResponsePacket.Parse
 * splits that reply into header fields and a typed JSON body. Static helpers run driver and device
 * tools found next to the assembly and return their standard output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization; // 需要添加 System.Web.Extensions 參考

namespace FenmeNia
{
    /// <summary>
    /// Each instance owns one pair of native handles and at most one reader thread; Init must
    /// succeed before any command, and CloseDevice (also run by the finalizer) releases both.
    /// </summary>
    internal class Class_P13_Coreliquid
    {
        // 1. 靜態唯讀欄位 (Fields)
        // 存放具型別的靜態資源
        public static readonly Dictionary<string, VIDPID> Dictionary_SupportVidPid = new Dictionary<string, VIDPID>()
        {
            { ModelName._P13, new VIDPID( VID,PID) },
            { ModelName._7GZZ, new VIDPID( 0x0DB0, 0x7885) },
            { ModelName._E15, new VIDPID( VID, 0x0E01) },
        };


        // 2. 實例欄位 (Instance Fields)
        // 通常放在 static 欄位下方，用於物件層級的狀態
        public nint device = IntPtr.Zero;
        /// <summary>
        /// Second handle for the same device; only the background reader reads from it, while
        /// commands are written through device.
        /// </summary>
        public nint device_Input = IntPtr.Zero;
        /// <summary>
        /// Serializes GetFileBuffer calls made on the same instance.
        /// </summary>
        private object Lock_FileBuffer = new object();
        /// <summary>
        /// The constructor argument is only an initial capacity; AddInputDataToBuffer enforces the
        /// limit of ten by dropping the oldest entry.
        /// </summary>
        private readonly Queue<string> _inputDataBuffer = new Queue<string>(10);
        /// <summary>
        /// Guards _inputDataBuffer, which is shared by the reader thread, P13_Write (clear) and
        /// WaitForResponse (snapshot).
        /// </summary>
        private readonly object _inputDataBufferLock = new object();
        /// <summary>
        /// Set by ReadInput after every enqueue and consumed by WaitForResponse; being auto-reset,
        /// one Set releases a single wait and the event then closes again.
        /// </summary>
        AutoResetEvent OnInputReceived2 = new AutoResetEvent(false);

        // 3. 常數 (Constants)
        public const UInt16 VID = 0x33C3;
        /// <summary>
        /// Used by the P13 entry; the E15 entry shares VID but uses its own PID.
        /// </summary>
        public const UInt16 PID = 0x0E02;
        /// <summary>
        /// Milliseconds slept after every HID write and read, and between polling passes in
        /// WaitForResponse.
        /// </summary>
        const int DelayEachCommand = 10;

        /// <summary>
        /// Null means no reader is running; Start creates a thread only while this is null, and
        /// Stop sets it back to null.
        /// </summary>
        public Thread Thread_ReadInput;

        // 析構函數：對應 C# 的 ~Class_P13_Coreliquid() { CloseDevice(); }
        ~Class_P13_Coreliquid()
        {
            // Runs CloseDevice on finalization, which stops the reader and releases whichever
            // handles are still open.
            CloseDevice();
        }

        // Init
        public bool Init(int index = 0, string modelName = ModelName._P13)
        {
            // 安全檢查：確認型號存在於字典中
            if (!Dictionary_SupportVidPid.ContainsKey(modelName))
            {
                // Unknown model names fail before any handle is opened.
                return false;
            }

            // Safe lookup: the key was checked just above.
            var vidpid = Dictionary_SupportVidPid[modelName];
            // Both values come from the table, so 7GZZ opens 0x0DB0/0x7885 while P13 opens
            // VID/PID.
            UInt16 vid = vidpid.VID; UInt16 pid = vidpid.PID;

            // Open device
            device = EldeVel.HID_Basic.openMyDevice_Read(vid, pid, 1, 0, (ushort)index);
            // index is cast to ushort, so a negative value wraps (for example -1 becomes 65535).
            if (device != IntPtr.Zero)
            {
                // Open device (read)
                device_Input = EldeVel.HID_Basic.openMyDevice_Read(vid, pid, 1, 0, (ushort)index);
                // The second handle is opened with the same arguments; if it fails, the first
                // handle is closed below.
                if (device_Input != IntPtr.Zero)
                {
                    // 64 bytes decoded as UTF-16 hold at most 32 characters; trailing NUL padding
                    // is trimmed.
                    byte[] wstring = new byte[64];
                    EldeVel.HID_Basic.GetProductString(device, wstring, 64);
                    string readString1 = (Encoding.Unicode.GetString(wstring)).TrimEnd('\0');

                    // Cleared so characters left from the first name cannot appear in the second
                    // one.
                    Array.Clear(wstring, 0, wstring.Length);
                    EldeVel.HID_Basic.GetProductString(device_Input, wstring, 64);
                    string readString2 = (Encoding.Unicode.GetString(wstring)).TrimEnd('\0');

                    // Both handles must report the model name itself; for 7GZZ, both reporting
                    // "MAG VIEW XPANDER 12" is accepted as well.
                    if ((readString1 == modelName && readString2 == modelName) ||
                        (readString1 == "MAG VIEW XPANDER 12" && readString2 == "MAG VIEW XPANDER 12" && modelName == ModelName._7GZZ))
                    {
                        // The reader starts only after verification, so WaitForResponse has a
                        // source of replies only on a verified device.
                        Thread_ReadInput_Start();
                        return true;
                    }
                    else
                    {
                        // A name mismatch releases both handles, leaving the instance as it was
                        // before Init.
                        CloseDevice();
                        return false;
                    }
                }
                // Reached when the input handle failed to open; releases the main handle.
                CloseDevice();
            }
            return false;
        }

        /// <summary>
        /// Returns true only when every close call that ran returned 1; because handles are zeroed
        /// afterwards, a second call closes nothing and returns true.
        /// </summary>
        public bool CloseDevice()
        {
            // Close results are combined with bitwise AND: one close returning 0 turns ret to 0
            // for good.
            int ret = 1;

            // The reader is stopped before device is closed; Thread_ReadInput_Stop writes three
            // conn requests through device, and protocol_format_write skips writing once device is
            // zero.
            if (device_Input != IntPtr.Zero)
            {
                // 關閉讀取執行緒
                Thread_ReadInput_Stop();

                ret &= BrisaRen._HID_Basic.CloseDevice(device_Input);
                // Zeroed so later calls and the reader loop treat the handle as closed.
                device_Input = IntPtr.Zero;
            }

            if (device != IntPtr.Zero)
            {
                ret &= BrisaRen._HID_Basic.CloseDevice(device);
                device = IntPtr.Zero;
            }

            return ret == 1;
        }

        /// <summary>
        /// Sends without waiting for a reply, so the result only reports whether the HID write
        /// succeeded. For level 30 the body is {"value":30} and ContentLength is 12.
        /// </summary>
        public bool Set_Brightness(int level)
        {
            // packet.Length counts characters; with digits and ASCII punctuation that equals the
            // byte count.
            string packet = $"{{\"value\":{level}}}"; // 組裝 JSON
            // SeqNumber is fixed at 100 here rather than taken from P13CommandSeqNumber.
            string httpRequest = $"POST brightness 1\r\n" +
                                   $"SeqNumber=100\r\n" +
                                   $"ContentType=json\r\n" +
                                   $"ContentLength={packet.Length}\r\n\r\n" +
                                   $"{packet}";

            return protocol_format_write(httpRequest);
        }

        /// <summary>
        /// Same send-only pattern as Set_Brightness; for degree 90 the body is {"degree":90} with
        /// ContentLength 13.
        /// </summary>
        public bool Set_Rotate(int degree)
        {
            string packet = $"{{\"degree\":{degree}}}"; // 組裝 JSON
            string httpRequest = $"POST rotate 1\r\n" +
                                   $"SeqNumber=100\r\n" +
                                   $"ContentType=json\r\n" +
                                   $"ContentLength={packet.Length}\r\n\r\n" +
                                   $"{packet}";

            return protocol_format_write(httpRequest);
        }

        /// <summary>
        /// Send-only: no reply is awaited, so success means only that the framed request was
        /// written.
        /// </summary>
        public bool Set_Reboot()
        {
            bool ret = true;
            // enable = true serializes to {"enable":true}, so ToString emits a body with
            // ContentLength 15.
            var rebootRequest = new P13RequestPacket
            {
                cmd = "reboot",
                SeqNumber = (int)P13CommandSeqNumber.Reboot,
                body = new RebootRequest { enable = true }
            };
            string packet = rebootRequest.ToString();
            ret &= protocol_format_write(packet);
            return ret;
        }

        /// <summary>
        /// Sends conn (SeqNumber 100) and waits up to 3 s for a reply containing AckNumber=101,
        /// parsing its body as ConnResponse. On failure packet stays an empty instance whose Header
        /// is null.
        /// </summary>
        public bool Get_Conn(out P13ResponsePacket packet)
        {
            packet = new P13ResponsePacket();

            string responsePacket = "";

            bool ret = true;
            var connRequest = new P13RequestPacket
            {
                cmd = "conn",
                SeqNumber = (int)P13CommandSeqNumber.Conn,
            };
            string packetStr = connRequest.ToString();

            ret &= protocol_format_write(packetStr);
            // &= on bool does not short-circuit, so the wait still runs, and times out, when the
            // write failed.
            ret &= WaitForResponse(connRequest.SeqNumber + 1, out responsePacket);

            if (ret)
            {
                // Parse throws FormatException when the reply lacks a blank line; nothing here
                // catches it.
                var response = P13ResponsePacket.Parse<ConnResponse>(responsePacket);
                packet = response;
                // A reply that parses but carries any status other than 200 makes the call fail
                // while packet still holds the parsed reply.
                ret &= (packet.Header.httpStatusCode == 200);
            }

            return ret;
        }

        /// <summary>
        /// Same exchange as the other overload, but hands back only the JSON text of the reply.
        /// </summary>
        public bool Get_Conn(out string packetStr)
        {
            var response = new P13ResponsePacket();
            string responsePacket = "";
            packetStr = "";

            bool ret = true;
            var connRequest = new P13RequestPacket
            {
                cmd = "conn",
                SeqNumber = (int)P13CommandSeqNumber.Conn,
            };
            string requestStr = connRequest.ToString();

            ret &= protocol_format_write(requestStr);
            ret &= WaitForResponse(connRequest.SeqNumber + 1, out responsePacket);

            if (ret)
            {
                response = P13ResponsePacket.Parse<ConnResponse>(responsePacket);
                ret &= (response.Header.httpStatusCode == 200);
            }

            if (ret)
            {
                // JsonText is the body after non-printable characters are stripped and it is cut
                // to ContentLength.
                packetStr = response.JsonText;
            }

            return ret;
        }

        /// <summary>
        /// Writes the same upgrade request twice, 1 ms apart, then waits for AckNumber=109 and
        /// parses the body as TransportResponse.
        /// </summary>
        public bool Set_ForceUpgrade(out P13ResponsePacket packet)
        {
            packet = new P13ResponsePacket();

            string responsePacket = "";

            bool ret = true;
            var forceUpgradeRequest = new P13RequestPacket
            {
                cmd = "upgrade",
                SeqNumber = (int)P13CommandSeqNumber.ForceUpgrade,
                body = new
                {
                    enable = true
                }
            };
            string packetStr = forceUpgradeRequest.ToString();

            ret &= protocol_format_write(packetStr);

            Thread.Sleep(1);

            // P13_Write empties the queue before this second write, so a reply queued before that
            // point is no longer in the queue.
            ret &= protocol_format_write(packetStr);

            ret &= WaitForResponse(forceUpgradeRequest.SeqNumber + 1, out responsePacket);

            if (ret)
            {
                var response = P13ResponsePacket.Parse<TransportResponse>(responsePacket);
                packet = response;
                ret &= (packet.Header.httpStatusCode == 200);
            }
            // Runs on success and failure alike, so every call takes at least three seconds.
            Thread.Sleep(3000); // 給予裝置時間處理升級命令

            return ret;
        }

        /// <summary>
        /// Reuses RebootRequest only for its body shape {"enable":...}; SeqNumber 110, so the reply
        /// must carry AckNumber 111.
        /// </summary>
        public bool Set_ExtendedDisplay(bool ExtendedDisplayEnable, out P13ResponsePacket packet)
        {
            var requestBody = new RebootRequest { enable = ExtendedDisplayEnable };
            var request = new P13RequestPacket
            {
                cmd = "extendedDisplay",
                SeqNumber = (int)P13CommandSeqNumber.ExtendedDisplay,
                body = requestBody
            };

            return SetCmdAndGetCmd(request, out packet);
        }

        /// <summary>
        /// Same body shape with SeqNumber 112; the reply must carry AckNumber 113.
        /// </summary>
        public bool Set_RealtimeDisplay(bool ExtendedDisplayEnable, out P13ResponsePacket packet)
        {
            var requestBody = new RebootRequest { enable = ExtendedDisplayEnable };
            var request = new P13RequestPacket
            {
                cmd = "realtimeDisplay",
                SeqNumber = (int)P13CommandSeqNumber.RealtimeDisplay,
                body = requestBody
            };

            return SetCmdAndGetCmd(request, out packet);
        }

        /// <summary>
        /// Announces an upload with type, display name and size; SeqNumber 102, so the reply must
        /// contain AckNumber=103.
        /// </summary>
        public bool Set_Transport(TransportRequest transportRequest, out P13ResponsePacket packet)
        {
            packet = new P13ResponsePacket();
            string responsePacket = "";

            bool ret = true;
            var transportPack = new P13RequestPacket
            {
                cmd = "transport",
                SeqNumber = (int)P13CommandSeqNumber.Transport,
                body = transportRequest
            };
            string packetStr = transportPack.ToString();

            ret &= protocol_format_write(packetStr);

            ret &= WaitForResponse(transportPack.SeqNumber + 1, out responsePacket);

            if (ret)
            {
                var response = P13ResponsePacket.Parse<TransportResponse>(responsePacket);
                packet = response;
                ret &= (packet.Header.httpStatusCode == 200);
            }

            return ret;
        }

       
        /// <summary>
        /// Queries the outcome of an upload; SeqNumber 104, so the reply must contain
        /// AckNumber=105, and its body is parsed as TransportedResponse.
        /// </summary>
        public bool Get_Transported(TransportedRequest transportedRequest, out P13ResponsePacket packet)
        {
            packet = new P13ResponsePacket();
            string responsePacket = "";

            bool ret = true;
            var transportedPack = new P13RequestPacket
            {
                cmd = "transported",
                SeqNumber = (int)P13CommandSeqNumber.Transported,
                body = transportedRequest
            };
            string packetStr = transportedPack.ToString();

            ret &= protocol_format_write(packetStr);

            ret &= WaitForResponse(transportedPack.SeqNumber + 1, out responsePacket);

            if (ret)
            {
                var response = P13ResponsePacket.Parse<TransportedResponse>(responsePacket);
                packet = response;
                ret &= (packet.Header.httpStatusCode == 200);
            }

            return ret;
        }

        // 檔案類別：Upg, Md5, Node, File, Gif, Wifi, Model, Reset
        public bool GetFileBuffer(string fileName, out byte[] fileBuffer, out int fileLength)
        {
            // Reads the whole file into memory. On any exception it returns false with a one-byte
            // buffer and length 0; a file longer than int.MaxValue makes Convert.ToInt32 throw and
            // lands there too.
            bool ret = true;
            fileLength = 0;
            fileBuffer = new byte[1];
            try
            {
                // Only this instance's readers are serialized; FileShare.Read still lets other
                // processes read the file.
                lock (Lock_FileBuffer)
                {
                    // 打开文件

                    using (FileStream fs = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (BinaryReader brReader = new BinaryReader(fs))
                    {
                        // fileLength always equals fileBuffer.Length on success, since ReadBytes
                        // is asked for the full length.
                        fileLength = Convert.ToInt32(fs.Length);
                        fileBuffer = brReader.ReadBytes(Convert.ToInt32(fs.Length));
                    }
                }
            }
            catch
            {
                ret = false;
            }

            return ret;
        }

        // 使用新寫法(transport_format)
        public bool TransferFileBuffer(byte[] fileBuffer, int fileLength)
        {
            // Splits the data into blocks of at most 1000 bytes, each formatted by
            // transport_format with its zero-based block id and the total size. For 2500 bytes it
            // sends blocks 0, 1 and 2 of 1000, 1000 and 500 bytes; a zero length sends nothing and
            // returns true.
            try
            {
                int fileBlockID = 0;
                int bytesSent = 0;
                int chunkSize = 1000;
                // Receives transport_format's output for every block; it is reused and not cleared
                // between blocks.
                byte[] buffer = new byte[1024];

                while (bytesSent < fileLength)
                {
                    // 每次调用最多处理1000字节
                    int length = Math.Min(chunkSize, fileLength - bytesSent);
                    
                // A fresh 1024-byte payload per block; buf_len carries the real byte count of this
                // block and id stays 0.
                ProtocolFormat.ProtocolTransport protocolTransport = new ProtocolFormat.ProtocolTransport
                {
                    buffer = new ProtocolFormat.ProtocolBuffer
                    {
                        buf = new byte[1024],
                        buf_len = (UInt16)length
                    },
                    id = 0,
                    file_size = (uint)fileLength,
                    file_block_id = (uint)fileBlockID
                };

                    // 拷贝数据到缓冲区
                    Array.Copy(fileBuffer, bytesSent, protocolTransport.buffer.buf, 0, length);
                    
                    // 格式化数据
                    UInt32 transportLen = ProtocolFormat.transport_format(ref protocolTransport, buffer, (UInt32)buffer.Length);
                    
                    // One byte longer than the formatted output; index 0 stays zero and the data
                    // moves to index 1, the same report layout protocol_format_write uses.
                    byte[] buffer2 = new byte[buffer.Length + 1];
                    //====================== 補 1 byte的0 =========================
                    Array.Copy(buffer, 0, buffer2, 1, buffer.Length);


                    // A formatted length of zero is treated as failure and aborts the whole
                    // transfer without retrying the block.
                    if (transportLen > 0)
                    {
                        // 寫入設備
                        if (!P13_Write(buffer2, (ulong)buffer2.Length)) { return false; }
                        // 短暫延遲以防過快傳送
                        Thread.Sleep(1);
                    }
                    else
                    {
                        // Failure is reported only on the console and through the false result.
                        ConsoleWriteLine("Format failed");
                        return false;
                    }

                    // Advanced only after a successful write, so block ids stay consecutive.
                    fileBlockID++;
                    bytesSent += length;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions, such as a fileLength larger than fileBuffer causing Array.Copy to
                // throw, are logged to the console and reported as false.
                ConsoleWriteLine("Error during file transfer: " + ex.Message);
                return false;
            }
        }

        // 使用舊格式(transport_format)
        public bool TransferFileBuffer2(byte[] fileBuffer, int fileLength)
        {
            try
            {
                // Builds each report by hand instead of using transport_format: byte 0 is the zero
                // report byte, bytes 2-3 and 5-8 are big-endian, bytes 10-24 stay zero and the
                // payload starts at index 25.
                int fileBlockID = 0;
                int bytesSent = 0;
                int chunkSize = 1000;
                // 1025 bytes: index 0 plus 1024; a full 1000-byte payload at index 25 ends exactly
                // at index 1024.
                byte[] buffer = new byte[1024 + 1];
                while (bytesSent < fileLength)
                {
                    int length = Math.Min(chunkSize, fileLength - bytesSent);

                    //協議格式
                    buffer[0] = 0x00;
                    buffer[1] = 0x5c;
                    // Length field = payload + 21; a last block of 500 bytes gives 521 = 0x0209,
                    // so bytes 0x02, 0x09.
                    buffer[2] = (byte)((length + 21) >> 8 & 0xFF);
                    buffer[3] = (byte)((length + 21) & 0xFF);
                    buffer[4] = 0x01;
                    // Block count field computed as fileLength / 1000 + 1; for 2500 bytes that is
                    // 3, sent as 0x00, 0x03.
                    buffer[5] = (byte)(((fileLength / chunkSize) + 1) >> 8 & 0xFF);
                    buffer[6] = (byte)(((fileLength / chunkSize) + 1) & 0xFF);
                    // Current block id, zero-based, high byte first.
                    buffer[7] = (byte)(fileBlockID >> 8 & 0xFF);
                    buffer[8] = (byte)(fileBlockID & 0xFF);
                    buffer[9] = 0x01;

                    // Copies this block's payload to index 25.
                    Array.Copy(fileBuffer, bytesSent, buffer, 25, length);

                    // Any failed write aborts the transfer; the remaining blocks are not sent.
                    if (!P13_Write(buffer, (ulong)buffer.Length)) { return false; }
                    Thread.Sleep(1);
                    fileBlockID++;
                    bytesSent += length;

                    // Cleared so a short final block does not carry payload bytes from the
                    // previous block.
                    Array.Clear(buffer, 0, buffer.Length);
                }

                return true;
            }
            catch (Exception ex)
            {
                ConsoleWriteLine("Error during file transfer: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Full upload sequence: load the file, announce it with Set_Transport, pause, stream the
        /// blocks, then wait up to 20 s for any reply and require status 200. NodeName becomes the
        /// request's fileName and type its type field.
        /// </summary>
        internal bool UpdateFile(string fileName, string NodeName, string type)
        {
            // ret
            var response = new P13ResponsePacket();
            string responsePacket = "";

            // step 1
            // 1. RW Transport
            // Info: 秀訊息給前端

            // step 2
            // 1. 打開file to fileBuffer
            byte[] fileBuffer;
            int fileLength;
            // A missing or unreadable file fails before anything is sent to the device.
            if (!GetFileBuffer(fileName, out fileBuffer, out fileLength))
            {
                return false;
            }

            TransportRequest transportRequest = new TransportRequest
            {
                type = type,
                fileName = NodeName,
                fileSize = fileLength
            };

            // Set_Transport already requires status 200; the second check repeats it on the parsed
            // header.
            if (!Set_Transport(transportRequest, out response) || response.Header.httpStatusCode != 200)
            {
                return false;
            }

            // step 3
            // 1. 結合WIN機det檔
            // 2. 透過transportLen_B按組包大小逐個大小封包傳輸
            Thread.Sleep(300);

            // Uses the transport_format path; TransferFileBuffer2 takes the same arguments.
            if (!TransferFileBuffer(fileBuffer, fileLength)) //可以使用舊的或新的格式
            {
                return false;
            }

            // 255 matches P13CommandSeqNumber.NoAckRequired; WaitForResponse then returns the
            // oldest queued reply, whatever its AckNumber.
            int receiveAckNumber = 255; //MCU回來的AckNumber
            // Each block write empties the queue, so only replies that arrive after the last block
            // can be returned here.
            if (!WaitForResponse(receiveAckNumber, out responsePacket, timeoutMs: 20000))
            {
                return false;
            }

            // Parse throws if the reply lacks a blank line; that exception is not caught here.
            if (P13ResponsePacket.Parse<TransportedResponse>(responsePacket).Header.httpStatusCode != 200)
            {
                // mcu沒接受到正確封包
                return false;
            }

            Thread.Sleep(300);

            return true;
        }

        /// <summary>
        /// Anonymous body serializes to {"index":n}; with SeqNumber 112 the reply must carry
        /// AckNumber 113.
        /// </summary>
        public bool Set_PresetThemeId(int index, out P13ResponsePacket packet)
        {
            var requestBody = new { index = index };
            var request = new P13RequestPacket
            {
                cmd = "presetThemeId",
                SeqNumber = 112,
                body = requestBody
            };

            return SetCmdAndGetCmd(request, out packet);
        }

        // **** write/read ****
        public bool P13_Write(byte[] Data, ulong length)
        {
            // Writes through the main handle and succeeds only when the native call returns
            // exactly 1.
            bool ret;
            ClearDataBuffer(); // 寫入前清掉舊回應，寫入後到的回應才不會被清掉
            ret = BrisaRen._HID_Basic.WriteDeviceOutput(device, Data, length) == 1;
            // Always sleeps, whether the write succeeded or not.
            Thread.Sleep(DelayEachCommand);
            return ret;
        }

        public bool P13_Read(byte[] Data, ulong length)
        {
            // Synchronous read on the main handle, used by protocol_format_read; the background
            // reader uses device_Input instead.
            bool ret;
            ret = BrisaRen._HID_Basic.ReadDeviceInput(device, Data, length) == 1;
            Thread.Sleep(DelayEachCommand);
            return ret;
        }

        public bool P13_Read_background(byte[] Data, ulong length)
        {
            bool ret;
            // Read by the background thread only; each call sleeps DelayEachCommand afterwards,
            // which also paces the reader loop.
            ret = BrisaRen._HID_Basic.ReadDeviceInput(device_Input, Data, length) == 1;

            Thread.Sleep(DelayEachCommand);
            return ret;
        }

        public bool protocol_format_write(string requestBuf)
        {
            // UTF-8 encodes the request, copies it into a 1024-byte ProtocolBuffer and frames it
            // with protocol_format into a 2048-byte output. A request longer than 1024 bytes makes
            // Array.Copy throw, which is not caught here.
            bool ret = false;
            byte[] requestBytes = Encoding.UTF8.GetBytes(requestBuf);
            ProtocolFormat.ProtocolBuffer requestBuffer = new ProtocolFormat.ProtocolBuffer
            {
                buf = new byte[1024],
                buf_len = (ushort)requestBytes.Length
            };

            Array.Copy(requestBytes, requestBuffer.buf, requestBytes.Length);

            byte[] requestBuffer2 = new byte[2048];
            // A framed length of zero counts as failure and nothing is written.
            UInt32 ret2 = ProtocolFormat.protocol_format(ref requestBuffer, requestBuffer2, (uint)requestBuffer2.Length);

            if (ret2 > 0)
            {
                byte[] buffer = new byte[1025];

                // Array.Copy 會把 requestBuffer2 的前 1024 byte 拷貝到 buffer 的位置1~1024
                Array.Copy(requestBuffer2, 0, buffer, 1, buffer.Length  - 1);
                // With device already closed, the call returns false without writing.
                if (device != IntPtr.Zero)
                {
                    ret = P13_Write(buffer, (ulong)buffer.Length);
                }
            }

            return ret;
        }
        public bool protocol_format_read(out string responseBuf)
        {
            // Reads one 1025-byte report from the main handle, drops report byte 0, deframes it
            // and returns the text. Raw and deframed bytes are also printed to the console as hex.
            responseBuf = string.Empty;

            byte[] buffer = new byte[1025];

            bool ret = P13_Read(buffer, (ulong)buffer.Length);
            if (!ret) { return false; }

            byte[] receiveBuf = new byte[buffer.Length - 1];
            Array.Copy(buffer, 1, receiveBuf, 0, receiveBuf.Length);

            ProtocolFormat.ProtocolBuffer responseBuffer = new ProtocolFormat.ProtocolBuffer
            {
                buf = new byte[1024],
                buf_len = 1024
            };
            ConsoleWriteLine("deformat前的原始資料");
            ConsoleWriteLine(BitConverter.ToString(receiveBuf));
            ret = ProtocolFormat.protocol_deformat(ref responseBuffer, receiveBuf, (uint)receiveBuf.Length);
            ConsoleWriteLine("deformat後的資料");
            ConsoleWriteLine(BitConverter.ToString(responseBuffer.buf));
            if (ret)
            {
                // Decoded as UTF-8 up to buf_len bytes; trailing padding within that length
                // remains in the string.
                responseBuf = Encoding.UTF8.GetString(responseBuffer.buf, 0, responseBuffer.buf_len);
            }

            return ret;
        }
        public bool protocol_format_read_background(out string responseBuf)
        {
            // Same steps as protocol_format_read, but reads from device_Input; ReadInput calls it
            // on the reader thread.
            responseBuf = string.Empty;

            byte[] buffer = new byte[1025];

            bool ret = P13_Read_background(buffer, (ulong)buffer.Length);
            if (!ret) { return false; }

            byte[] receiveBuf = new byte[buffer.Length - 1];
            Array.Copy(buffer, 1, receiveBuf, 0, receiveBuf.Length);

            ProtocolFormat.ProtocolBuffer responseBuffer = new ProtocolFormat.ProtocolBuffer
            {
                buf = new byte[1024],
                buf_len = 1024
            };
            ConsoleWriteLine("deformat前的原始資料");
            ConsoleWriteLine(BitConverter.ToString(receiveBuf));
            ret = ProtocolFormat.protocol_deformat(ref responseBuffer, receiveBuf, (uint)receiveBuf.Length);
            ConsoleWriteLine("deformat後的資料");
            ConsoleWriteLine(BitConverter.ToString(responseBuffer.buf));
            if (ret)
            {
                responseBuf = Encoding.UTF8.GetString(responseBuffer.buf, 0, responseBuffer.buf_len);
            }
           
            return ret;
        }

        // 組合指令和發指令
        public bool SetCmdAndGetCmd(P13RequestPacket requset, out P13ResponsePacket packet)
        {
            // Shared send-and-wait path: writes the request, waits for a reply containing
            // AckNumber=Seq+1, parses its body as TransportResponse whatever the command, then
            // checks the parsed AckNumber and status.
            packet = new P13ResponsePacket();
            string responsePacket = "";

            bool ret = true;
            string packetStr = requset.ToString();
            
            ret &= protocol_format_write(packetStr);
            ret &= WaitForResponse(requset.SeqNumber + 1, out responsePacket);
            if (ret)
            {
                var response = P13ResponsePacket.Parse<TransportResponse>(responsePacket);
                packet = response;
                // Exact integer check after the substring match in WaitForResponse: a reply
                // containing AckNumber=1010 also contains AckNumber=101, but fails here.
                ret &= (packet.Header.AckNumber == requset.SeqNumber + 1);
                ret &= (packet.Header.httpStatusCode == 200);
            }

            return ret;
        }

        public event EventHandler<P13ResponsePacket> OnInputReceived;

        // 開啟 MCU 監聽的執行續
        public void Thread_ReadInput_Start()
        {
            // Repeated calls while a reader exists do not start a second thread.
            if (Thread_ReadInput == null)
            {
                Thread_ReadInput = new System.Threading.Thread(ReadInput);
                // A background thread does not keep the process alive when the foreground threads
                // end.
                Thread_ReadInput.IsBackground = true;

                // 開始
                Thread_ReadInput.Start();
            }
        }

        // 關閉 MCU 監聽的執行續
        public void Thread_ReadInput_Stop()
        {
            // After the reader is aborted, three conn requests (SeqNumber 100) are written through
            // device; their replies are not awaited and the write results are ignored.
            if (Thread_ReadInput != null)
            {
                // 停止
                Thread_ReadInput.Abort();
                // Cleared before the writes, so Thread_ReadInput_Start can create a new reader
                // afterwards.
                Thread_ReadInput = null;

                string requestBuf_dispose = new P13RequestPacket
                {
                    cmd = "conn",
                    SeqNumber = (int)P13CommandSeqNumber.Conn,
                }.ToString();
                protocol_format_write(requestBuf_dispose);
                protocol_format_write(requestBuf_dispose);
                protocol_format_write(requestBuf_dispose);
            }
            return;
        }

        public void ReadInput()
        {
            // Loops for the life of the thread: each successfully deframed reply is queued and the
            // event is signalled; failed reads are retried at once.
            bool ret = true;
            while (true)
            {
                try
                {
                    // While device_Input is zero the loop reads nothing and keeps cycling.
                    if (device_Input != IntPtr.Zero)
                    {
                        string responseBuf = "";
                        ret = protocol_format_read_background(out responseBuf);
                        if (!ret) { continue; }
                        AddInputDataToBuffer(responseBuf);

                        // 處理接收到的資料
                        OnInputReceived2.Set(); // 通知正則有新封包，需要檢查
                    }
                }
                catch (Exception)
                {
                    // 處理例外
                }
            }
        }

        /// <summary>
        /// 獲取最新的緩衝區數據
        /// </summary>
        public List<string> GetInputDataBuffer()
        {
            // Returns a copy ordered oldest first, so callers can scan it without holding the
            // lock.
            lock (_inputDataBufferLock)
            {
                // 返回緩衝區的副本以避免外部修改
                return _inputDataBuffer.ToList();
            }
        }

        /// <summary>
        /// 提供緩衝區數據給其他執行緒讀取
        /// </summary>
        private void AddInputDataToBuffer(string packet)
        {
            lock (_inputDataBufferLock)
            {
                // Keeps at most ten entries: the eleventh reply pushes out the oldest one.
                if (_inputDataBuffer.Count >= 10)
                {
                    _inputDataBuffer.Dequeue(); // 移除最早的數據
                }
                _inputDataBuffer.Enqueue(packet); // 添加新數據
            }
        }

        private void ClearDataBuffer()
        {
            lock (_inputDataBufferLock)
            {
                // Called by P13_Write before every write, so replies from earlier commands cannot
                // satisfy a new wait.
                if (_inputDataBuffer.Count > 0)
                {
                    _inputDataBuffer.Clear(); // 清空緩衝區
                }
            }
        }
        
        // 回資料或設定這兩種指令並等待
        public bool WaitForResponse(int ackNumber, out string packetStr, int timeoutMs = 3000)
        {
            // Polls until timeoutMs has elapsed. Each pass waits on the event for up to timeoutMs,
            // so with the default of 3000 ms, a pass begun at 2990 ms can wait until roughly 5990
            // ms.
            packetStr = "";
            Stopwatch sw = Stopwatch.StartNew();

            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (OnInputReceived2.WaitOne(timeoutMs))
                {
                    // Matched entries are not removed; they stay in the queue until the next write
                    // clears it.
                    var buffer = GetInputDataBuffer();
                    foreach (var response in buffer)
                    {
                        // 檢查是否包含目標封包
                        if (ackNumber != 0xFF && response.Contains($"AckNumber={ackNumber}"))
                        {
                            packetStr = response;
                            return true; // 成功找到目標，退出函式
                        }
                        // 0xFF accepts any reply, so the oldest queued entry is returned.
                        if (ackNumber == 0xFF)
                        {
                            packetStr = response;
                            return true; // 成功找到目標，退出函式
                        }
                    }
                }
                // Runs after each pass that found no match, whether or not the event was
                // signalled.
                Thread.Sleep(DelayEachCommand);
            }
            return false; // 超時仍未找到目標
        }

        public void ConsoleWriteLine(string value)
        {
            // Debug output of this class, including the hex dumps of every read, goes to the
            // console.
            Console.WriteLine(value);
        }

        public void LogWrite(string value)
        {
            // A new LogWriter is constructed for every message.
            LogWriter logWriter = new LogWriter("FenmeNia.log");
            logWriter.Log_Write(value);
        }

        public static string DriverInstall_P13()
        {
            // Runs dpscat with no arguments first and discards its output; only dpinst's output is
            // returned.
            RunDpscat("");
            Thread.Sleep(10);
            // 用来存放输出数据
            var output = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,          // 不創建窗口
                    RedirectStandardOutput = true,  // 重定向標準輸出
                    UseShellExecute = false,        // 不使用操作系統Shell執行程序
                    Arguments = "/S", // 傳遞 /S 參數安裝驅動
                }
            };

            if (Environment.Is64BitOperatingSystem)
            {
                // dpinst64 or dpinst32 is chosen by operating-system bitness and run with /S from
                // upgcmd\Device_driver next to the assembly.
                output.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"upgcmd\Device_driver\dpinst64.exe");
            }
            else
            {
                output.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"upgcmd\Device_driver\dpinst32.exe");
            }

            output.StartInfo.CreateNoWindow = true;
            output.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            output.StartInfo.RedirectStandardInput = true;
            output.StartInfo.RedirectStandardOutput = true;
            output.StartInfo.RedirectStandardError = false;

            output.Start();
            // Output is read to the end before WaitForExit; waiting first can stall once the child
            // fills the redirected output pipe.
            string outputData = output.StandardOutput.ReadToEnd();
            output.WaitForExit();
            output.Dispose();


            // 拚路徑
            string catalogPath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                @"upgcmd\Device_driver\LCD_Device.cat");

            // 如果檔案存在，嘗試刪掉
            if (File.Exists(catalogPath))
            {
                try
                {
                    File.Delete(catalogPath);
                }
                catch (Exception)
                {
                    // 刪除失敗時忽略
                }
            }

            return outputData;
        }

        /// <summary>
        /// Runs upgcmd.exe from the upgcmd folder with the given arguments and blocks until it
        /// exits; only standard output is captured.
        /// </summary>
        public static string RunUpgcmd(string arg)
        {
            // 用来存放输出数据
            var output = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,          // 不創建窗口
                    RedirectStandardOutput = true,  // 重定向標準輸出
                    UseShellExecute = false,        // 不使用操作系統Shell執行程序
                }
            };
            // The path is resolved from the executing assembly's folder, not from the current
            // directory.
            output.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"upgcmd\upgcmd.exe");
            output.StartInfo.Arguments = arg;
            output.StartInfo.CreateNoWindow = true;
            output.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            output.StartInfo.RedirectStandardInput = true;
            output.StartInfo.RedirectStandardOutput = true;
            output.StartInfo.RedirectStandardError = false;

            output.Start();
            string outputData = output.StandardOutput.ReadToEnd();
            output.WaitForExit();
            output.Dispose();

            return outputData;
        }

        /// <summary>
        /// Runs devcon from the devcon folder next to the assembly, blocks until it exits and
        /// returns its standard output.
        /// </summary>
        public static string RunDevcon(string arg)
        {
            // 用來存放輸出數據
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,          // 不創建窗口
                    RedirectStandardOutput = true,  // 重定向標準輸出
                    UseShellExecute = false         // 不使用操作系統Shell執行程序
                }
            };

            // 根據操作系統是否為64位來設置devcon的路徑
            if (Environment.Is64BitOperatingSystem)
            {
                process.StartInfo.FileName = Path.Combine(
                        Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        "devcon", "devcon64.exe");  // devcon放在 devcon資料夾底下
            }
            else
            {
                process.StartInfo.FileName = Path.Combine(
                        Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        "devcon", "devcon64.exe");  // devcon放在 devcon資料夾底下
            }

            process.StartInfo.Arguments = arg;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = false;

            process.Start();
            string outputData = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            process.Dispose();
            return outputData;
        }

        /// <summary>
        /// Runs dpscat.exe with the driver folder as working directory, so relative paths in its
        /// arguments resolve there.
        /// </summary>
        public static string RunDpscat(string arg)
        {
            // 用来存放输出数据
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,          // 不创建窗口
                    RedirectStandardOutput = true,  // 重定向标准输出
                    UseShellExecute = false         // 不使用操作系统Shell执行程序
                }
            };

            string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            process.StartInfo.FileName = Path.Combine(baseDir, @"upgcmd\Device_driver\dpscat.exe");


            process.StartInfo.Arguments = arg;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            process.StartInfo.WorkingDirectory = Path.Combine(baseDir, @"upgcmd\Device_driver");
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = false;

            process.Start();
            string outputData = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            process.Dispose();

            return outputData;
        }

        /// <summary>
        /// Counts matching devices from devcon's find output. Quotes are stripped and null is
        /// treated as empty, so a"b becomes the arguments find *"ab"*.
        /// </summary>
        public static int GetConnectedDeviceCount(string vidpid)
        {
            // 1. 執行 devcon 命令
            string result = RunDevcon("find *\"" + (vidpid ?? "").Replace("\"", string.Empty) + "\"*");

            // 2. 用正規表達式來匹配訊息
            // 正常會有：  "1 matching device(s) found."
            // 如果沒有連線，可能是：  "No matching devices found."
            // 所以我們要解析「(\d+) matching device(s) found.」這段

            var match = Regex.Match(
                result,
                @"(\d+)\s+matching device\(s\)\s+found",
                RegexOptions.IgnoreCase
            );

            // "2 matching device(s) found." yields 2; the match ignores case.
            if (match.Success)
            {
                // Group(1) 就是抓到的數字
                string countStr = match.Groups[1].Value;
                return int.Parse(countStr);
            }
            else
            {
                // 如果沒有找到可能是 0 個裝置，
                // 再檢查是否有 "No matching devices found." 這種字串：
                if (result.IndexOf("No matching devices found", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // An explicit "No matching devices found" message maps to 0.
                    return 0;
                }
                
                // -1 means the output matched neither pattern, so the count is unknown rather than
                // zero.
                return -1;
            }
        }

        #region ...

        // 驅動程式存放的資料夾與Device Desc名稱
        public static class ModelName
        {
            /// <summary>
            /// These names are both the keys of Dictionary_SupportVidPid and the product strings
            /// Init expects from the device.
            /// </summary>
            public const string _P13 = "P13";
            public const string _7GZZ = "7GZZ";
            public const string _E15 = "E15";
        }

        /// <summary>
        /// Plain pair of USB identifiers used as the values of Dictionary_SupportVidPid.
        /// </summary>
        public class VIDPID
        {
            public ushort VID;
            public ushort PID;
            public VIDPID(ushort v, ushort p)
            {
                VID = v;
                PID = p;
            }
        }

        #region 通訊協議格式
        #region Common Command Format
        /// <summary>
        /// Request numbers are even; every waiting caller expects the reply's AckNumber to be its
        /// SeqNumber + 1, for example Conn 100 → 101.
        /// </summary>
        public enum P13CommandSeqNumber
        {
            /// <summary>
            /// 握手
            /// 運行于PC的各模塊及運行于MCU的各模塊在通信鏈路建立后向MCU查詢當前的系統信息使用的消息
            /// </summary>
            Conn = 100,

            /// <summary>
            /// 運行于PC的各模塊向MCU發送文件傳輸任務使用的消息
            /// </summary>
            Transport = 102,

            /// <summary>
            /// 運行于PC的各模塊文件傳輸結束向MCU查詢傳輸結果使用的消息
            /// </summary>
            Transported = 104,

            /// <summary>
            /// 運行于PC的各模塊向MCU發送重啟使MCU馬上模式切換為Runtime模式使用的消息，需注意重啟前如果有進行擴展顯示傳輸，擴展顯示傳輸結束時會主動進行重啟。
            /// </summary>
            Reboot = 106,

            /// <summary>
            /// 運行于PC的各模式幣重啟MCU使MCU馬上進入Bootload模式并開啟強制升級功能使用的消息
            /// </summary>
            ForceUpgrade = 108,

            /// <summary>
            /// MCU、客戶端、外設三者間的擴展顯示狀態协商，是否允許外设通過U转COM执行其他命令，如果未进行协商，那外设发送的其他命令会被MCU忽略。
            /// </summary>
            ExtendedDisplay = 110,

            /// <summary>
            /// MCU、客戶端三者的屏的实时显示及模式的协商。只有切换到USB As Display模式后才能进行相关实时显示切换协商。
            /// </summary>
            RealtimeDisplay = 112,

            /// <summary>
            /// No Ack packet reply required
            /// </summary>
            NoAckRequired = 0xFF
        }
        #endregion

        #region Conn Command Format

        /// <summary>
        /// MCU對以內的響應封包的具體分類。
        /// </summary>
        public class ConnResponse
        {
            /// <summary>
            /// 顯示亮度值 = 30 (取值範圍0到100) ---> 使用者設定值，是應顯示給使用者看的值- >可用來判斷說客戶端底層有無發送該指令過!?
            /// </summary>
            public int Brightness = 0;

            /// <summary>
            /// 旋轉角度值 = 0, 這目前是Out of scope，之前跟硬體溝通BIOS會去根據GPIO判斷LCD rotation
            /// </summary>
            public int Degree = 0;

            /// <summary>
            /// 1: OS is loaded ; 0: OS is not loading yet ->可用來判斷BIOS有無啟動LCD?!
            /// </summary>
            public int BootFinish = 0;

            /// <summary>
            /// Filled from the conn reply's JSON by the serializer; stays 0 when the field is
            /// absent.
            /// </summary>
            public int RealtimeDisplay = 0;

            public int ExtendedDisplay = 0;

            public string OS = "";
            /// <summary>
            /// 製造商，通常由BIOS決定
            /// </summary>
            public string Manufacturer = "";
            /// <summary>
            /// 型號，特定型號產品固定顯示
            /// </summary>
            public string Model = "";
            /// <summary>
            /// S/N:序列號，不同產品能唯一辨識該產品的序號，通常在LCDconfig工具的tool->Product Information項下顯示。
            /// </summary>
            public string Sn = "";

            public class VersionInfo
            {
                /// <summary>
                /// 版本號
                /// </summary>
                public string App = "";

                /// <summary>
                /// 版本號；產品硬體區別於其他型號產品的依據 abc_dev版本號；(mmaannbbccccVVVV)
                /// </summary>
                public string Firmware = "";

                /// <summary>
                /// 版本號
                /// </summary>
                public string Sdk = "";

                /// <summary>
                /// 版本號；abc_dev版本號；(ooaannbbccccdddd)
                /// </summary>
                public string Hardware = "";
            }
            /// <summary>
            /// Initialized so Version is non-null when a parsed body has no version object.
            /// </summary>
            public VersionInfo Version = new VersionInfo();
        }
        #endregion

        #region Transport Command Format

        /// <summary>
        /// 運行于PC的各模塊向MCU發送文件傳輸任務使用的請求消息。
        /// </summary>
        public class TransportRequest
        {
            /// <summary>
            /// 枚舉：
            /// upg
            /// md5
            /// node
            /// file
            /// gif
            /// log
            /// log-clear
            /// wifi
            /// model
            /// reset
            /// </summary>
            public string type = "";

            /// <summary>
            /// 显示的名称
            /// </summary>
            public string fileName = "";

            /// <summary>
            /// 文件传输大小
            /// </summary>
            public int fileSize = 0;
        }

        /// <summary>
        /// MCU對以內的響應封包的具體分類。
        /// </summary>
        public class TransportResponse
        {
            /// <summary>
            /// 可以不用關注
            /// </summary>
            public int blockMaxSize = 0;

            /// <summary>
            /// 枚舉：
            /// ready //正常reply
            /// error //異常情況
            /// </summary>
            public string state = "";
            /// <summary>
            /// Filled from the reply JSON; stays empty when absent.
            /// </summary>
            public string message = "";
        }
        #endregion


        #region Transported Command Format
        /// <summary>
        /// 運行于PC的各模塊文件傳輸結束向MCU查詢傳輸結果使用的請求消息。
        /// </summary>
        public class TransportedRequest
        {
            /// <summary>
            /// NA
            /// </summary>
            public string fileName = "";

            /// <summary>
            /// NA
            /// </summary>
            public string md5 = "";
        }

        /// <summary>
        /// MCU對以內的響應封包的具體分類。
        /// </summary>
        public class TransportedResponse
        {
            /// <summary>
            /// NA
            /// </summary>
            public string state = "";

            /// <summary>
            /// NA
            /// </summary>
            public string message = "";
        }
        #endregion


        #region Reboot 
        /// <summary>
        /// Also serves as the {"enable":...} body for the extendedDisplay and realtimeDisplay
        /// commands.
        /// </summary>
        public class RebootRequest
        {
            /// <summary>
            /// NA
            /// </summary>
            public bool enable = true;
        }
        #endregion
        #endregion

        #region Common Format
        public class P13RequestPacket
        {
            /// <summary>
            /// Becomes the second token of the request line, for example POST conn 1.
            /// </summary>
            public string cmd = "";
            /// <summary>
            /// Callers set this from P13CommandSeqNumber; waiting callers derive the expected
            /// AckNumber from it.
            /// </summary>
            public int SeqNumber = 100; // 預設
            /// <summary>
            /// A bare object serializes to {}, which ToString treats as no body.
            /// </summary>
            public object body = new object();

            // 將請求封包轉換為 HTTP 格式的字串
            public new string ToString()
            {
                // Declared with new, so it hides object.ToString only when called through a
                // P13RequestPacket reference; string interpolation or a call through object uses
                // the base method instead.
                string jsonBody = "";
                bool hasBody = false;

                try
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    // A serializer exception, for example on a circular body, results in a request
                    // without a body.
                    jsonBody = serializer.Serialize(body);

                    // 如果當前封包有資料，就帶上 Body
                    if (!string.IsNullOrWhiteSpace(jsonBody) && jsonBody != "{}")
                    {
                        hasBody = true;
                    }
                }
                catch
                {
                    // 序列化失敗時不帶 Body
                    hasBody = false;
                }

                // 組合封包
                string httpRequest = "";
                if (hasBody)
                {
                    // ContentLength is the UTF-8 byte count. A reboot gives "POST reboot
                    // 1\r\nSeqNumber=106\r\nContentType=json\r\nContentLength=15\r\n\r\n{"enable":true}".
                    httpRequest = $"POST {this.cmd} 1\r\n" +
                                  $"SeqNumber={this.SeqNumber}\r\n" +
                                  $"ContentType=json\r\n" +
                                  $"ContentLength={Encoding.UTF8.GetByteCount(jsonBody)}\r\n\r\n" +
                                  $"{jsonBody}";
                }
                else
                {
                    // Without a body there is no ContentLength line and no blank line: conn gives
                    // "POST conn 1\r\nSeqNumber=100\r\nContentType=json".
                    httpRequest = $"POST {this.cmd} 1\r\n" +
                                    $"SeqNumber={this.SeqNumber}\r\n" +
                                    $"ContentType=json";
                }

                return httpRequest;
            }
        }

        /// <summary>
        /// Filled by P13ResponsePacket.Parse; any field not found in the reply stays 0 or null.
        /// </summary>
        public class P13ResponseHeader
        {
            /// <summary>
            /// Taken from the first token of the status line, so "1 200" gives 1.
            /// </summary>
            public int httpVersion;
            public int httpStatusCode;
            public int AckNumber; // It doesn't exist in RequestHeader. It will have value in ResponseHeader.
            public string ContentType;
            /// <summary>
            /// When 0 or missing, Parse keeps the whole filtered body.
            /// </summary>
            public int ContentLength;
        }

        public class P13ResponsePacket
        {
            /// <summary>
            /// Null on instances created with new P13ResponsePacket(), as the failure results of
            /// the senders are.
            /// </summary>
            public P13ResponseHeader Header;
            public string JsonText;   // 原始 JSON
            /// <summary>
            /// Holds the deserialized T, or null when deserialization fails or T is a reference
            /// type missing from the reply.
            /// </summary>
            public object body; // 反序列化之後的物件

            public static P13ResponsePacket Parse<T>(string raw)
            {
                // 1. 找到分隔符號的位置
                string[] split = raw.Split(new[] { "\r\n\r\n" }, 2, StringSplitOptions.None);
                // Replies without a blank line throw instead of returning a header-only packet.
                if (split.Length < 2)
                    throw new FormatException("封包格式錯誤，缺少 \\r\\n\\r\\n");

                string headerPart = split[0];
                string bodyPart = split[1]; // 可能包含多餘的尾巴

                // ============== 解析 Header ==============
                string[] lines = headerPart.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                var packet = new P13ResponseHeader();

                // 第一行 HTTP
                if (lines.Length > 0)
                {
                    string[] statusParts = lines[0].Split(' ');
                    // A status line with other than exactly two tokens leaves version and status
                    // at 0, so callers' status 200 checks fail.
                    if (statusParts.Length == 2)
                    {
                        // TryParse leaves 0 when a token is not a number.
                        int.TryParse(statusParts[0], out packet.httpVersion);
                        int.TryParse(statusParts[1], out packet.httpStatusCode);
                    }
                }

                // The status line is scanned too, but it starts with none of the keys.
                foreach (var line in lines)
                {
                    if (line.StartsWith("AckNumber="))
                    {
                        // Parsed as an integer, so "AckNumber=101" yields 101 and non-numeric text
                        // yields 0.
                        int.TryParse(line.Substring("AckNumber=".Length), out packet.AckNumber);
                    }
                    else if (line.StartsWith("ContentType="))
                    {
                        packet.ContentType = line.Substring("ContentType=".Length);
                    }
                    else if (line.StartsWith("ContentLength="))
                    {
                        int.TryParse(line.Substring("ContentLength=".Length), out packet.ContentLength);
                    }
                }

                // ============== 解析 Body (JSON) ==============
                // 去掉非預期字元、只保留可見 ASCII
                string rawBody = Regex.Replace(bodyPart, @"[^\u0020-\u007E]", string.Empty);

                // 如果封包有 ContentLength，就只取前 ContentLength 個字
                int length = packet.ContentLength > 0 ? packet.ContentLength : rawBody.Length;
                // Clamped so Substring cannot run past the end when ContentLength exceeds what
                // arrived.
                if (length > rawBody.Length)
                    length = rawBody.Length;  // 保險檢查

                string jsonText = rawBody.Substring(0, length);
                // Stays default(T) if the JSON is malformed; the error is swallowed and the header
                // is still returned.
                T obj = default(T);
                try
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    obj = serializer.Deserialize<T>(jsonText);
                }
                catch
                {
                }

                // JsonText keeps the trimmed text even when deserialization failed.
                P13ResponsePacket result = new P13ResponsePacket
                {
                    Header = packet,
                    JsonText = jsonText,
                    body = obj
                };
                return result;
            }

            public static P13ResponsePacket Parse<T>(byte[] data)
            {
                // 轉成 ASCII 字串(或UTF8)
                string raw = Encoding.UTF8.GetString(data).TrimEnd('\0');
                return Parse<T>(raw);
            }
        }
        #endregion
        #endregion
    }
}
