/*
 * Serializes calls into the native HID library, within this process and across processes, by
 * routing them through one named system mutex. Most public methods of HID_Basic forward to the
 * matching BrisaRen._HID_Basic import inside GlobalMutexWrapper.ExecuteWithMutex. That method
 * waits up to one second for the mutex, runs the call on a pool thread, and releases the mutex
 * only after the call has returned. If the mutex cannot be taken in time, the native call is
 * skipped and the method returns its preset default (0, IntPtr.Zero or an empty array).
 * ReadDeviceInput bypasses the lock, and GetAttributes takes it directly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EldeVel
{
    public class HID_Basic
    {
        private const string DllPath = "EldeVel.dll";

        /// <summary>
        /// Static, so a single wrapper serves every method and thread in this process. The Global\
        /// prefix the wrapper adds lets other processes that open the same name share this lock.
        /// </summary>
        static GlobalMutexWrapper globalMutex = new GlobalMutexWrapper("MyGlobalMutex");
        /// <summary>
        /// Limits only the wait for the mutex, not the native call itself. The call's run time is
        /// checked against GlobalMutexWrapper.mutexMaxRunTime, and even past that limit the call is
        /// waited out.
        /// </summary>
        const int timeoutMilliseconds = 1000; // 共用的超時時間（毫秒）

        #region 實際API呼叫
        // Open and Close the device
        public static IntPtr openMyDevice(ushort VID, ushort PID, ushort MI, ushort COL, ushort deviceNum = 1)
        {
            // Stays IntPtr.Zero when the mutex is not obtained within the timeout, because the
            // non-generic ExecuteWithMutex then skips the lambda without telling the caller.
            IntPtr device = IntPtr.Zero;

            // The lambda writes to the captured local. The value is complete when read below,
            // because ExecuteWithMutex returns only after the pool task has finished.
            globalMutex.ExecuteWithMutex(() =>
            {
                device = BrisaRen._HID_Basic.openMyDevice(VID, PID, MI, COL, deviceNum);
            }, timeoutMilliseconds);

            return device;
        }

        public static IntPtr openMyDevice_Read(ushort VID, ushort PID, ushort MI, ushort COL, ushort deviceNum = 1)
        {
            IntPtr device = IntPtr.Zero;

            globalMutex.ExecuteWithMutex(() =>
            {
                device = BrisaRen._HID_Basic.openMyDevice_Read(VID, PID, MI, COL, deviceNum);
            }, timeoutMilliseconds);

            return device;
        }

        public static IntPtr openMyDevice_Overlapped(ushort VID, ushort PID, ushort MI, ushort COL, ushort deviceNum = 1)
        {
            IntPtr device = IntPtr.Zero;

            globalMutex.ExecuteWithMutex(() =>
            {
                device = BrisaRen._HID_Basic.openMyDevice_Overlapped(VID, PID, MI, COL, deviceNum);
            }, timeoutMilliseconds);

            return device;
        }

        public static int CloseDevice(IntPtr DevHandle)
        {
            // A result of 0 means either the native close returned 0 or the lock was never
            // obtained. The return value alone cannot tell these cases apart, and the same holds
            // for every int wrapper below.
            int result = 0;

            globalMutex.ExecuteWithMutex(() =>
            {
                result = BrisaRen._HID_Basic.CloseDevice(DevHandle);
            }, timeoutMilliseconds);

            return result;
        }

        // Request a device attribute
        public static int GetAttributes(IntPtr DevHandle, ref ushort VID, ref ushort PID, ref ushort REV)
        {
            int result = 0;

            // Takes the mutex directly because C# forbids using ref parameters inside a lambda.
            // The native call therefore runs on the calling thread with no 100 ms check. If the
            // wait times out, VID, PID and REV keep their incoming values and 0 is returned.
            if (globalMutex._mutex.WaitOne(timeoutMilliseconds))
            {
                try
                {
                    result = BrisaRen._HID_Basic.GetAttributes(DevHandle, ref VID, ref PID, ref REV);
                }
                finally
                {
                    // Released in finally so an exception from the native call cannot leave the
                    // mutex owned. The release happens on the same thread that called WaitOne, as
                    // Mutex requires.
                    globalMutex._mutex.ReleaseMutex();
                }
            }

            return result;
        }

        // Request a feature report
        public static int SetFeature(IntPtr DevHandle, byte[] Data, ulong length)
        {
            int result = 0;
            globalMutex.ExecuteWithMutex(() =>
            {
                result = BrisaRen._HID_Basic.SetFeature(DevHandle, Data, length);
            }, timeoutMilliseconds);

            return result;
        }

        public static int GetFeature(IntPtr DevHandle, byte[] Data, ulong length)
        {
            int result = 0;
            globalMutex.ExecuteWithMutex(() =>
            {
                result = BrisaRen._HID_Basic.GetFeature(DevHandle, Data, length);
            }, timeoutMilliseconds);

            return result;
        }

        // Request a Input/Output/Feature report
        public static int GetInputReport(IntPtr DevHandle, byte[] Data, ulong length)
        {
            int result = 0;
            globalMutex.ExecuteWithMutex(() =>
            {
                result = BrisaRen._HID_Basic.GetInputReport(DevHandle, Data, length);
            }, timeoutMilliseconds);

            return result;
        }
        public static int SetOutputReport(IntPtr DevHandle, byte[] Data, ulong length)
        {
            int result = 0;
            globalMutex.ExecuteWithMutex(() =>
            {
                result = BrisaRen._HID_Basic.SetOutputReport(DevHandle, Data, length);
            }, timeoutMilliseconds);

            return result;
        }


        // Read String data from the device
        public static int GetManufacturerString(IntPtr DevHandle, byte[] Data, ulong length)
        {
            int result = 0;
            globalMutex.ExecuteWithMutex(() =>
            {
                result = BrisaRen._HID_Basic.GetManufacturerString(DevHandle, Data, length);
            }, timeoutMilliseconds);

            return result;
        }
        public static int GetProductString(IntPtr DevHandle, byte[] Data, ulong length)
        {
            int result = 0;
            globalMutex.ExecuteWithMutex(() =>
            {
                result = BrisaRen._HID_Basic.GetProductString(DevHandle, Data, length);
            }, timeoutMilliseconds);

            return result;
        }
        public static int GetSerialNumberString(IntPtr DevHandle, byte[] Data, ulong length)
        {
            int result = 0;
            globalMutex.ExecuteWithMutex(() =>
            {
                result = BrisaRen._HID_Basic.GetSerialNumberString(DevHandle, Data, length);
            }, timeoutMilliseconds);

            return result;
        }

        // General device I/O
        public static int ReadDeviceInput(IntPtr DevHandle, byte[] Data, ulong length)
        {
            // Unlike the other methods, this calls the native read directly without the mutex. It
            // can therefore run while another thread or process holds the lock, and it is never
            // skipped because of a timeout.
            return BrisaRen._HID_Basic.ReadDeviceInput(DevHandle,Data,length);
        }
        public static int WriteDeviceOutput(IntPtr DevHandle, byte[] Data, ulong length)
        {
            int result = 0;
            globalMutex.ExecuteWithMutex(() =>
            {
                result = BrisaRen._HID_Basic.WriteDeviceOutput(DevHandle, Data, length);
            }, timeoutMilliseconds);

            return result;
        }

        // General device I/O by Overlapped
        public static int ReadDeviceInput_Overlapped(IntPtr DevHandle, byte[] Data, ulong length)
        {
            int result = 0;
            globalMutex.ExecuteWithMutex(() =>
            {
                result = BrisaRen._HID_Basic.ReadDeviceInput_Overlapped(DevHandle, Data, length);
            }, timeoutMilliseconds);

            return result;
        }
        public static int WriteDeviceOutput_Overlapped(IntPtr DevHandle, byte[] Data, ulong length)
        {
            int result = 0;
            globalMutex.ExecuteWithMutex(() =>
            {
                result = BrisaRen._HID_Basic.WriteDeviceOutput_Overlapped(DevHandle, Data, length);
            }, timeoutMilliseconds);

            return result;
        }

        public static int IsDeviceConnect(ushort VID, ushort PID, ushort MI, ushort COL)
        {
            int result = 0;
            globalMutex.ExecuteWithMutex(() =>
            {
                result = BrisaRen._HID_Basic.IsDeviceConnect(VID, PID, MI, COL);
            }, timeoutMilliseconds);

            return result;
        }

        public static int IsDeviceConnect_Number(ushort VID, ushort PID, ushort MI, ushort COL)
        {
            int result = 0;
            globalMutex.ExecuteWithMutex(() =>
            {
                result = BrisaRen._HID_Basic.IsDeviceConnect_Number(VID, PID, MI, COL);
            }, timeoutMilliseconds);

            return result;
        }

        public static int IsDeviceConnect_Number_Cached(ushort VID, ushort PID, ushort MI, ushort COL)
        {
            int result = 0;
            globalMutex.ExecuteWithMutex(() =>
            {
                result = BrisaRen._HID_Basic.IsDeviceConnect_Number_Cached(VID, PID, MI, COL);
            }, timeoutMilliseconds);

            return result;
        }

        public static int WriteAllDevicesToRegistry()
        {
            int result = 0;
            globalMutex.ExecuteWithMutex(() =>
            {
                result = BrisaRen._HID_Basic.WriteAllDevicesToRegistry();
            }, timeoutMilliseconds);

            return result;
        }


        public static IntPtr openMyDeviceByStringID_Read(string lpFileName)
        {
            IntPtr device = IntPtr.Zero;

            globalMutex.ExecuteWithMutex(() =>
            {
                device = BrisaRen._HID_Basic.openMyDeviceByStringID_Read(lpFileName);
            }, timeoutMilliseconds);

            return device;
        }

        public static IntPtr openMyDeviceByStringID_Overlapped(string lpFileName)
        {
            IntPtr device = IntPtr.Zero;

            globalMutex.ExecuteWithMutex(() =>
            {
                device = BrisaRen._HID_Basic.openMyDeviceByStringID_Overlapped(lpFileName);
            }, timeoutMilliseconds);

            return device;
        }

        public static string[] GetAllDevicesID()
        {
            // Starts as an empty array so that a lock timeout yields zero IDs rather than null.
            string[] ids = new string[0];

            globalMutex.ExecuteWithMutex(() =>
            {
                ids = BrisaRen._HID_Basic.GetAllDevicesID();
            }, timeoutMilliseconds);

            return ids;
        }

        #endregion

    }

    /// <summary>
    /// Runs a delegate only while the calling thread owns a named Mutex, executing the delegate
    /// itself on a pool thread and releasing ownership once it has finished.
    /// </summary>
    public class GlobalMutexWrapper : IDisposable
    {
        /// <summary>
        /// Public so that callers such as GetAttributes can wait on and release the mutex directly.
        /// Any such caller must pair WaitOne with ReleaseMutex on the same thread.
        /// </summary>
        public readonly Mutex _mutex;
        public readonly string _mutexName;

        /// <summary>
        /// Milliseconds the owner waits for the delegate before cancelling. Cancellation only stops
        /// a delegate that has not yet begun, so the mutex can still be held for as long as the
        /// delegate takes.
        /// </summary>
        const int mutexMaxRunTime = 100;

        public GlobalMutexWrapper(string mutexName)
        {
            if (string.IsNullOrWhiteSpace(mutexName))
            {
                throw new ArgumentException("Mutex 名稱不能為空或空白字元", nameof(mutexName));
            }

            // The Global\ prefix places the name in the machine-wide namespace on Windows, so
            // processes in other sessions open the same mutex.
            _mutexName = @"Global\" + mutexName;
            // Opens the existing mutex of that name or creates it. Because initiallyOwned is
            // false, construction never takes ownership.
            _mutex = new Mutex(false, _mutexName);
        }

        // 改進後的執行函式（含超時控制）
        public void ExecuteWithMutex(Action action, int timeoutMilliseconds = -1)
        {
            // A null action is rejected before any wait. A wait that times out returns without
            // running the action and without signalling the caller.
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // 嘗試等待 Mutex，若等待超時則跳過執行
            if (_mutex.WaitOne(timeoutMilliseconds))
            {
                // The token is checked both by Task.Run and inside the lambda, so a cancel issued
                // before the task starts means the action never runs.
                var cts = new CancellationTokenSource();
                var token = cts.Token;

                // 啟動一個 Task 來執行使用者操作
                var task = Task.Run(() =>
                {
                    if (!token.IsCancellationRequested)
                    {
                        action();
                    }
                }, token);

                try
                {
                    // The token has not been cancelled at this point, so this is a plain wait of
                    // up to 100 ms. If the action throws within that window, Wait rethrows the
                    // error as an AggregateException, and the finally block still releases the
                    // mutex.
                    if (!task.Wait(mutexMaxRunTime,token))
                    {
                        // 未開始的操作取消；已開始的原生呼叫須等它結束，結果才不會遺失
                        cts.Cancel();
                        // WaitAny blocks until the task ends and does not rethrow its exception,
                        // so an action that fails after the 100 ms mark is not reported to the
                        // caller. The mutex stays owned throughout this wait.
                        Task.WaitAny(task);
                    }
                }
                finally
                {
                    // 操作完成後釋放 Mutex
                    _mutex.ReleaseMutex();
                }
            }
        }

        // 改進後的執行函式（含超時控制），支援回傳值
        public T ExecuteWithMutex<T>(Func<T> func, int timeoutMilliseconds = -1)
        {
            // Unlike the void version, this one throws TimeoutException on both timeouts: the wait
            // for the mutex and the 100 ms run check.
            if (func == null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            // 嘗試等待 Mutex，若等待超逾時則拋出異常
            if (_mutex.WaitOne(timeoutMilliseconds))
            {
                var cts = new CancellationTokenSource();
                var token = cts.Token;

                // 啟動一個 Task 來執行使用者操作
                var task = Task.Run(() =>
                {
                    if (!token.IsCancellationRequested)
                    {
                        return func();
                    }
                    // Reached only when cancellation was seen before func started. This value
                    // never reaches the caller, because the timeout path throws.
                    return default(T);
                }, token);

                try
                {
                    // 等待任務完成，最多等待 mutexMaxRunTime 毫秒
                    if (task.Wait(mutexMaxRunTime, token))
                    {
                        // Result is available without blocking because Wait returned true.
                        return task.Result;
                    }
                    else
                    {
                        cts.Cancel();
                        // Waits out a func that is already running before throwing, so the mutex
                        // is never released while func is still in progress.
                        Task.WaitAny(task);
                        throw new TimeoutException("操作執行超過 1 秒，已中斷執行。");
                    }
                }
                finally
                {
                    // 操作完成後釋放 Mutex
                    _mutex.ReleaseMutex();
                }
            }
            else
            {
                // Reached only when WaitOne times out. No mutex is owned then, so nothing is
                // released.
                throw new TimeoutException($"嘗試獲取 Mutex '{_mutexName}' 時超時（超時時間: {timeoutMilliseconds} 毫秒）。");
            }
        }

        public void Dispose()
        {
            // Closes this process's handle. The named mutex itself persists while other processes
            // still hold handles to it.
            _mutex?.Dispose();
        }
    }
}
