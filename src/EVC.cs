/*
 * Wraps a native USB library: UsbOpen stores the two handles it returns, and every later call
 * passes the stored second handle to the native functions. Until UsbOpen succeeds that handle is
 * zero. The device info, speed, serial number, connect, start and stop calls serialize on
 * cmd_lockObject. ReadData serializes on a separate dat_lockObject, so a data read and a command
 * can run at once on different threads. ReadData reuses one unmanaged buffer allocated in the
 * constructor and freed in the finalizer, and copies each transfer into a new managed array.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

internal class EVC  //EVC Class for C#
{
    private const int MAX_MAKER_STR_LEN = 127;
    private const int MAX_PRODUCT_STR_LEN = 127;

    //Device Operation Speed

    public const int LOW_SPEED = 1; //USB1.1
    public const int FULL_SPEED = 2;//USB1.1
    public const int HIGH_SPEED = 3;//USB2.0

    /// <summary>
    /// Both handles are zero while closed, and UsbOpen treats a nonzero dWinUSBHandle as an already
    /// open device.
    /// </summary>
    private UInt64 dFoundHandle;
    private UInt64 dWinUSBHandle;

    public object cmd_lockObject;   // for lock
    public object dat_lockObject;   // for lock


    [DllImport("EVC.dll")]
    public static extern bool EVC_UsbOpen(out UInt64 pdFoundHanlde, out UInt64 pdWinUSBHandle);
    [DllImport("EVC.dll")]
    public static extern bool EVC_UsbClose(UInt64 dFoundHanlde, UInt64 dWinUSBHandle);


    [DllImport("EVC.dll")]
    public static extern bool EVC_GetDeviceInfo(UInt64 dFoundHanlde, IntPtr pMakerStr, IntPtr pProductStr);

    [DllImport("EVC.dll")]
    public static extern bool EVC_GetSpeed(UInt64 dFoundHanlde, IntPtr pDeviceSpeed);

    [DllImport("EVC.dll")]
    public static extern bool EVC_GetSerialNumber(UInt64 dFoundHanlde, IntPtr pSerialStr);

    [DllImport("EVC.dll")]
    public static extern bool EVC_Connect(UInt64 dFoundHanlde);
    [DllImport("EVC.dll")]
    public static extern bool EVC_Start(UInt64 dFoundHanlde);
    [DllImport("EVC.dll")]
    public static extern bool EVC_Stop(UInt64 dFoundHanlde);

    [DllImport("EVC.dll")]
    public static extern bool EVC_ReadData(UInt64 dFoundHanlde, out int length, IntPtr pData);

    /// <summary>
    /// The buffer allocated in the constructor is 4096 bytes larger than this, 135168 bytes in all.
    /// </summary>
    public const int MINIMUM_BUFFER_SIZE = 131072;  // 128k byte
    private IntPtr pDataBuffer;
    public EVC()
    {
        cmd_lockObject = new object();
        dat_lockObject = new object();
        // Allocated once and reused by every ReadData call; it is freed only by the finalizer.
        pDataBuffer = Marshal.AllocCoTaskMem(MINIMUM_BUFFER_SIZE + 4096);
    }
    ~EVC()
    {
        Marshal.FreeCoTaskMem(pDataBuffer);
    }
    public bool UsbOpen()
    {
        // Refuses a second open while a handle is held, returning false and leaving the existing
        // handles untouched.
        if (dWinUSBHandle != 0)
        {
            return false;
        }
        UInt64 d;
        UInt64 w;
        bool result = EVC_UsbOpen(out d, out w);
        if (result == true)
        {
            dFoundHandle = d;
            dWinUSBHandle = w;
            return result;
        }
        else
        {
            // On failure both handles are zeroed, so the guard above does not block a later
            // UsbOpen.
            dFoundHandle = 0;
            dWinUSBHandle = 0;
            return result;
        }
    }
    public void UsbClose()
    {
        // Closes with whatever handles are stored, then zeroes them, which lets UsbOpen succeed
        // again.
        EVC_UsbClose(dFoundHandle, dWinUSBHandle);
        dFoundHandle = 0;
        dWinUSBHandle = 0;
    }

    private string IntPtr_to_String(IntPtr s)
    {
        // Reads 127 UTF-16 characters (254 bytes), matching the 127*2-byte buffers that
        // GetDeviceInfo allocates, and cuts the string at the first zero character.
        char[] array = new char[MAX_MAKER_STR_LEN];
        int pos = 0;

        Marshal.Copy(s, array, 0, array.Length);
        for (int i = 0; i < array.Length; i++)
        {
            if (array[i] == 0)
            {
                pos = i;
                break;
            }
        }
        return new string(array).Substring(0, pos);
    }

    public bool GetDeviceInfo(out string makerStr, out string productStr)
    {
        bool result = false;
        lock (cmd_lockObject)
        {
            IntPtr mS;
            IntPtr pS;
            // Each buffer holds 127 two-byte characters, and both are freed before the lock is
            // released whatever the native result.
            mS = Marshal.AllocCoTaskMem(MAX_MAKER_STR_LEN * 2);
            pS = Marshal.AllocCoTaskMem(MAX_PRODUCT_STR_LEN * 2);
            result = EVC_GetDeviceInfo(dWinUSBHandle, mS, pS);
            if (result)
            {
                makerStr = IntPtr_to_String(mS);
                productStr = IntPtr_to_String(pS);
            }
            else
            {
                makerStr = "";
                productStr = "";
            }
            Marshal.FreeCoTaskMem(mS);
            Marshal.FreeCoTaskMem(pS);
        }
        return result;
    }
    public bool GetSpeed(out int speed)
    {
        bool result = false;
        lock (cmd_lockObject)
        {
            IntPtr p;
            // The native call writes a single byte, which is widened into speed for comparison
            // with LOW_SPEED, FULL_SPEED or HIGH_SPEED.
            p = Marshal.AllocCoTaskMem(1);
            result = EVC_GetSpeed(dWinUSBHandle, p);
            if (result)
            {
                byte[] ar = new byte[1];
                Marshal.Copy(p, ar, 0, ar.Length);
                speed = ar[0];
            }
            else
            {
                speed = 0;
            }
            Marshal.FreeCoTaskMem(p);
        }
        return result;
    }
    public bool GetSerialNumber(out string sSerialNumber)
    {
        bool result = false;
        lock (cmd_lockObject)
        {
            IntPtr p;
            // The native call gets 32 bytes, but only the first 8 are read back as ASCII, so a
            // returned serial string is always 8 characters including any zero bytes.
            p = Marshal.AllocCoTaskMem(32);
            result = EVC_GetSerialNumber(dWinUSBHandle, p);
            if (result)
            {
                byte[] ar = new byte[8];
                Marshal.Copy(p, ar, 0, ar.Length);
                sSerialNumber = System.Text.Encoding.ASCII.GetString(ar);
            }
            else
            {
                sSerialNumber = "";
            }
            Marshal.FreeCoTaskMem(p);
        }
        return result;
    }

    public bool Connect()
    {
        bool ret = false;
        lock (cmd_lockObject)
        {
            ret = EVC_Connect(dWinUSBHandle);
        }
        return ret;
    }
    public bool Start()
    {
        bool ret = false;
        lock (cmd_lockObject)
        {
            ret = EVC_Start(dWinUSBHandle);
        }
        return ret;
    }
    public bool Stop()
    {
        bool ret = true;
        lock (cmd_lockObject)
        {
            ret = EVC_Stop(dWinUSBHandle);
        }
        return ret;
    }

    public bool ReadData(out byte[] pData)
    {
        bool ret = false;
        int length = 0;

        // Uses the data lock, not the command lock, so reads never wait on command calls.
        lock (dat_lockObject)
        {
            if (pDataBuffer != IntPtr.Zero)
            {
                // The native call reports how many bytes it placed in the shared buffer, and that
                // count sizes the returned array.
                ret = EVC_ReadData(dWinUSBHandle, out length, pDataBuffer);
                if (ret)
                {
                    pData = new byte[length];
                    Marshal.Copy(pDataBuffer, pData, 0, pData.Length);
                }
                else
                {
                    // Failure yields an empty array, never null, so callers can test Length.
                    pData = new byte[0];
                }
            }
            else
            {
                pData = new byte[0];
            }
        }
        return ret;
    }

}
