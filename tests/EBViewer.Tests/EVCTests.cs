/*
 * Drives the EVC camera class end to end against a camera whose raw bytes come from a temporary
 * file named by the environment variable EVC_STANDIN_RAW, set and cleared through libc. One test
 * opens, queries, connects and starts the camera, reads blocks until an empty one arrives, then
 * decodes them with EventBase and checks every event and pixel. The other checks how UsbOpen,
 * Connect, ReadData and UsbClose answer before opening, while open and after closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

/// <summary>
/// Runs EVC over the camera stand-in built from stubs/EVC.c, which finds its camera through the
/// environment variable EVC_STANDIN_RAW; the native getenv is reached through libc.
/// </summary>
public class EVCTests
{
    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")]
    static extern int unsetenv(string name);

    /// <summary>
    /// Writes the bytes to a new temporary file and points the variable at it; overwrite 1 replaces
    /// a path left by an earlier test, and the caller deletes the file.
    /// </summary>
    static string CameraFile(byte[] words)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, words);
        setenv("EVC_STANDIN_RAW", path, 1);
        return path;
    }

    [Fact]
    public void LiveCapture_ReadsTheCameraIntoEventsAndImage()
    {
        // TIME_HIGH 1, then 40000 events: ADDR_Y i / 640 and ADDR_X i % 640 with polarity i & 1.
        const int count = 40000;
        var words = new List<ushort> { 0x8001 };
        for (int i = 0; i < count; i++)
        {
            words.Add((ushort)(i / 640));
            // Bit 13 marks ADDR_X, bit 11 carries polarity and the low bits the column; i = 641
            // gives the words 0x0001 and 0x2801, so row 1, column 1, positive.
            words.Add((ushort)(0x2000 | (i & 1) << 11 | i % 640));
        }
        string path = CameraFile(EventBaseTests.Raw16(words.ToArray()));

        // As open_camera joins it.
        var evc = new EVC();
        Assert.True(evc.UsbOpen());
        Assert.True(evc.GetDeviceInfo(out string maker, out string product));
        Assert.Equal("Stand-in", maker);
        Assert.Equal("EVC stand-in camera", product);
        Assert.True(evc.GetSpeed(out int speed));
        Assert.Equal(EVC.HIGH_SPEED, speed);
        Assert.True(evc.GetSerialNumber(out string serial));
        Assert.Equal("00000001", serial);
        Assert.True(evc.Connect());

        // As スタート and thread_data join it.
        Assert.True(evc.Start());
        var blocks = new List<byte[]>();
        while (evc.ReadData(out byte[] data) && data.Length != 0)
        {
            blocks.Add(data);
        }
        // The stream is 2 bytes of TIME_HIGH plus 4 bytes per event, 160002 bytes, so this holds
        // only if it fills one buffer of MINIMUM_BUFFER_SIZE and the rest fits in a second.
        Assert.Equal(new[] { EVC.MINIMUM_BUFFER_SIZE, 2 + 4 * count - EVC.MINIMUM_BUFFER_SIZE }, blocks.Select(b => b.Length));

        var (events, frame) = EventBaseTests.Play(new EventBase(EventBase.FMT_EVT30), EventBase.POL_BOTH, blocks.ToArray());
        // Every event has time 0x1000 because only TIME_HIGH 1 is sent, shifted left by 12.
        Assert.Equal(Enumerable.Range(0, count).Select(i => ((ushort)(i % 640), (ushort)(i / 640), (byte)(i & 1), 0x1000UL)), events);
        for (int i = 0; i < EventBase.IMG_HEIGHT * EventBase.IMG_WIDTH; i++)
        {
            // Event i lands at row i / 640, column i % 640 with value i & 1; pixels past the last
            // event stay ATTR_NONE.
            Assert.Equal(i < count ? (byte)(i & 1) : EventBase.ATTR_NONE, frame[i / 640, i % 640]);
        }

        // As 停止 joins it.
        Assert.True(evc.Stop());
        evc.UsbClose();
        File.Delete(path);
    }

    [Fact]
    public void UsbOpen_FailsWithoutCameraRefusesASecondOpenAndOpensAgainAfterClose()
    {
        // With the variable removed UsbOpen finds no camera, and Connect also fails while nothing
        // is open.
        unsetenv("EVC_STANDIN_RAW");
        var evc = new EVC();
        Assert.False(evc.UsbOpen());
        Assert.False(evc.Connect());

        string path = CameraFile(EventBaseTests.Raw16(0x8001));
        Assert.True(evc.UsbOpen());
        // A second UsbOpen while already open returns false.
        Assert.False(evc.UsbOpen());
        Assert.True(evc.Connect());

        evc.UsbClose();
        // After close ReadData fails but still hands back an empty array rather than null.
        Assert.False(evc.ReadData(out byte[] data));
        Assert.Empty(data);
        Assert.False(evc.Connect());

        Assert.True(evc.UsbOpen());
        Assert.True(evc.Connect());
        evc.UsbClose();
        File.Delete(path);
    }
}
