/*
 * Tests EventBase, which decodes raw camera words in the EVT 3.0, 2.0 and 2.1 formats into
 * eventList entries of x, y, polarity and time and marks them in its image. Bytes go in through
 * addRawData, decodeUntilTime consumes them up to a time limit and updates currTime, then
 * moveImage and purgeEvent empty the image and the list. Play runs that whole sequence, and Drawn
 * lists the marked pixels of the resulting frame. Time tests reuse one decoder so state carries
 * over between blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class EventBaseTests
{
    /// <summary>
    /// Serialises each word in the machine's byte order; the Raw32 and Raw64 helpers do the same
    /// for wider words.
    /// </summary>
    internal static byte[] Raw16(params ushort[] words) => words.SelectMany(w => BitConverter.GetBytes(w)).ToArray();
    static byte[] Raw32(params uint[] words) => words.SelectMany(w => BitConverter.GetBytes(w)).ToArray();
    static byte[] Raw64(params ulong[] words) => words.SelectMany(w => BitConverter.GetBytes(w)).ToArray();

    static (ushort x, ushort y, byte p, ulong t)[] Events(EventBase ev) =>
        ev.eventList.Select(e => (e.x, e.y, e.p, e.t)).ToArray();

    /// <summary>
    /// As thread_data joins it: the blocks are handed on, decoded up to the limit, then the frame is
    /// moved into a copy and the events are purged. Returns the events and the frame.
    /// </summary>
    internal static ((ushort x, ushort y, byte p, ulong t)[], byte[,]) Play(EventBase ev, int polarity, params byte[][] blocks)
    {
        foreach (byte[] block in blocks)
        {
            ev.addRawData(block);
        }
        // decodeUntilTime returns true when it stops at the limit with data left and false once
        // the buffer is used up, so the loop ends when everything has been decoded.
        while (ev.isDataAvail() && !ev.decodeUntilTime(ulong.MaxValue, polarity))
        {
        }
        var events = Events(ev);
        byte[,] frame = new byte[EventBase.IMG_HEIGHT, EventBase.IMG_WIDTH];
        // moveImage fills the frame and clears the decoder's image, which the check on image[0, 0]
        // confirms; purgeEvent returns how many events it removed.
        ev.moveImage(frame);
        Assert.Equal(events.Length, ev.purgeEvent());
        Assert.Empty(ev.eventList);
        Assert.Equal(EventBase.ATTR_NONE, ev.image[0, 0]);
        return (events, frame);
    }

    /// <summary>
    /// Scans row by row, so the tuples come out ordered by y, then x.
    /// </summary>
    static List<(int y, int x, byte attr)> Drawn(byte[,] frame)
    {
        var drawn = new List<(int, int, byte)>();
        for (int y = 0; y < EventBase.IMG_HEIGHT; y++)
        {
            for (int x = 0; x < EventBase.IMG_WIDTH; x++)
            {
                if (frame[y, x] != EventBase.ATTR_NONE)
                {
                    drawn.Add((y, x, frame[y, x]));
                }
            }
        }
        return drawn;
    }

    [Fact]
    public void Evt30_DecodesTimeAddressesAndVectors()
    {
        // The top nibble selects the word type, and time is the TIME_HIGH value shifted by 12 OR
        // the TIME_LOW value, 1 << 12 | 2 = 0x1002. VECT_12 0x805 sets bits 0, 2 and 11 from base
        // 300, the base then advances by 12 to 312, and VECT_8 0x81 gives 312 and 319.
        byte[] raw = Raw16(
            0x8001,  // TIME_HIGH 1: t = 0x1000
            0x6002,  // TIME_LOW 2: t = 0x1002
            0x0064,  // ADDR_Y 100
            0x28C8,  // ADDR_X positive, x 200
            0x20C9,  // ADDR_X negative, x 201
            0x392C,  // VECT_BASE_X positive, x 300
            0x4805,  // VECT_12 bits 0, 2, 11: x 300, 302, 311
            0x5081); // VECT_8 bits 0, 7: x 312, 319
        var ev = new EventBase(EventBase.FMT_EVT30);
        // A word split between two blocks is joined.
        var (events, frame) = Play(ev, EventBase.POL_BOTH, raw.Take(5).ToArray(), raw.Skip(5).ToArray());

        Assert.Equal(new (ushort, ushort, byte, ulong)[]
        {
            (200, 100, 1, 0x1002), (201, 100, 0, 0x1002),
            (300, 100, 1, 0x1002), (302, 100, 1, 0x1002), (311, 100, 1, 0x1002),
            (312, 100, 1, 0x1002), (319, 100, 1, 0x1002),
        }, events);
        Assert.Equal(new List<(int, int, byte)>
        {
            (100, 200, 1), (100, 201, 0), (100, 300, 1), (100, 302, 1), (100, 311, 1), (100, 312, 1), (100, 319, 1),
        }, Drawn(frame));
        Assert.Equal(0x1002UL, ev.currTime);
        Assert.False(ev.isDataAvail());
    }

    [Fact]
    public void Evt20_DecodesTimeHighAndEvents()
    {
        var ev = new EventBase(EventBase.FMT_EVT20);
        // Bits 27 to 22 hold the low 6 time bits, 21 to 11 the x coordinate and 10 to 0 y;
        // 0x1140_5014 gives time 5, x 10, y 20, and 3 << 6 | 5 = 0xC5.
        var (events, frame) = Play(ev, EventBase.POL_BOTH, Raw32(
            0x8000_0003,   // TIME_HIGH 3: t = 3 << 6 = 0xC0
            0x1140_5014,   // ON, time 5, x 10, y 20
            0x01D3_F9DF)); // OFF, time 7, x 639, y 479

        Assert.Equal(new (ushort, ushort, byte, ulong)[] { (10, 20, 1, 0xC5), (639, 479, 0, 0xC7) }, events);
        Assert.Equal(new List<(int, int, byte)> { (20, 10, 1), (479, 639, 0) }, Drawn(frame));
        Assert.Equal(0xC7UL, ev.currTime);
    }

    [Fact]
    public void Evt21_DecodesTheMaskIntoEvents()
    {
        var ev = new EventBase(EventBase.FMT_EVT21);
        // The upper half splits like EVT 2.0 and the low 32 bits are a mask, where bit n marks x +
        // n; 0x8000_0003 from x 64 gives 64, 65 and 95, at 2 << 6 | 1 = 0x81.
        var (events, frame) = Play(ev, EventBase.POL_BOTH, Raw64(
            0x8000_0002_0000_0000,   // TIME_HIGH 2: t = 0x80
            0x1042_0005_8000_0003,   // POS, time 1, x 64, y 5, mask bits 0, 1, 31
            0x0080_0006_0000_0001)); // NEG, time 2, x 0, y 6, mask bit 0

        Assert.Equal(new (ushort, ushort, byte, ulong)[]
        {
            (64, 5, 1, 0x81), (65, 5, 1, 0x81), (95, 5, 1, 0x81), (0, 6, 0, 0x82),
        }, events);
        Assert.Equal(new List<(int, int, byte)> { (5, 64, 1), (5, 65, 1), (5, 95, 1), (6, 0, 0) }, Drawn(frame));
        Assert.Equal(0x82UL, ev.currTime);
    }

    [Fact]
    public void TimeLimit_StopsMidBlockAndResumesAtTheNextWord()
    {
        var ev = new EventBase(EventBase.FMT_EVT30);
        // TIME_LOW 0x10, ADDR_Y 1, ADDR_X 1, TIME_LOW 0x20, ADDR_X 2, TIME_LOW 0x30, ADDR_X 3.
        ev.addRawData(Raw16(0x6010, 0x0001, 0x2001, 0x6020, 0x2002, 0x6030, 0x2003));

        // TIME_LOW 0x20 reaches the limit, so decoding stops before the x 2 event and reports that
        // data remains.
        Assert.True(ev.decodeUntilTime(0x20, EventBase.POL_BOTH));
        Assert.Equal(0x20UL, ev.currTime);
        Assert.Equal(new ushort[] { 1 }, ev.eventList.Select(e => e.x));

        // Past the limit nothing more is decoded.
        Assert.True(ev.decodeUntilTime(0x10, EventBase.POL_BOTH));
        Assert.Single(ev.eventList);

        Assert.True(ev.decodeUntilTime(0x30, EventBase.POL_BOTH));
        Assert.Equal(new ushort[] { 1, 2 }, ev.eventList.Select(e => e.x));

        Assert.False(ev.decodeUntilTime(ulong.MaxValue, EventBase.POL_BOTH));
        Assert.Equal(new ushort[] { 1, 2, 3 }, ev.eventList.Select(e => e.x));
        Assert.False(ev.isDataAvail());
    }

    /// <summary>
    /// Decodes one whole block and reports currTime; since the decoder is reused, each call starts
    /// from the time the previous one left.
    /// </summary>
    static ulong TimeAfter(EventBase ev, byte[] block)
    {
        ev.addRawData(block);
        ev.decodeUntilTime(ulong.MaxValue, EventBase.POL_BOTH);
        return ev.currTime;
    }

    [Fact]
    public void Time_WrapsAt24And34Bits()
    {
        var ev30 = new EventBase(EventBase.FMT_EVT30);
        // EVT 3.0 time is 24 bits: 0xFFF << 12 | 0xF00 = 0xFFFF00; then 0x20 is below it, so 2^24
        // is added to give 0x1000020, while a later 0x10 leaves currTime unchanged.
        Assert.Equal(0xFFFF00UL, TimeAfter(ev30, Raw16(0x8FFF, 0x6F00)));
        // Back to 0 is one 2^24 wrap; a small step back is none.
        Assert.Equal(0x1000020UL, TimeAfter(ev30, Raw16(0x8000, 0x6020)));
        Assert.Equal(0x1000020UL, TimeAfter(ev30, Raw16(0x6010)));

        var ev20 = new EventBase(EventBase.FMT_EVT20);
        // EVT 2.0 time is 34 bits: 0xFFFFFFF << 6 | 0x3F = 0x3_FFFF_FFFF, and time 1 after it
        // becomes 2^34 + 1.
        Assert.Equal(0x3_FFFF_FFFFUL, TimeAfter(ev20, Raw32(0x8FFF_FFFF, 0x1FC0_0000)));
        // Back to 1 is one 2^34 wrap.
        Assert.Equal(0x4_0000_0001UL, TimeAfter(ev20, Raw32(0x8000_0000, 0x1040_0000)));
    }

    [Fact]
    public void Image_FiltersPolarityMarksTheSelectedAreaAndSkipsOutsidePixels()
    {
        byte[] raw = Raw16(0x0007, 0x2801, 0x2002);  // y 7: positive x 1, negative x 2
        // The polarity filter drops events from the list as well as from the image.
        var (pos, posFrame) = Play(new EventBase(EventBase.FMT_EVT30), EventBase.POL_POS_ONLY, raw);
        Assert.Equal(new (ushort, ushort, byte, ulong)[] { (1, 7, 1, 0) }, pos);
        Assert.Equal(new List<(int, int, byte)> { (7, 1, 1) }, Drawn(posFrame));
        var (neg, negFrame) = Play(new EventBase(EventBase.FMT_EVT30), EventBase.POL_NEG_ONLY, raw);
        Assert.Equal(new (ushort, ushort, byte, ulong)[] { (2, 7, 0, 0) }, neg);
        Assert.Equal(new List<(int, int, byte)> { (7, 2, 0) }, Drawn(negFrame));

        var ev = new EventBase(EventBase.FMT_EVT30);
        // Inside the selected area a pixel's value is its polarity plus 2: positive x 15 gives 3
        // and negative x 20 gives 2, while positive x 25 lies outside and stays 1.
        ev.setSelectedArea(10, 10, 20, 20);
        var (_, selFrame) = Play(ev, EventBase.POL_BOTH,
            Raw16(0x000F, 0x280F, 0x2014, 0x2819));  // y 15: positive x 15, negative x 20, positive x 25
        Assert.Equal(new List<(int, int, byte)> { (15, 15, 3), (15, 20, 2), (15, 25, 1) }, Drawn(selFrame));

        var (outside, outFrame) = Play(new EventBase(EventBase.FMT_EVT30), EventBase.POL_BOTH,
            Raw16(0x01E0, 0x2805, 0x0000, 0x2A80));  // y 480 x 5, y 0 x 640
        Assert.Equal(new (ushort, ushort, byte, ulong)[] { (5, 480, 1, 0), (640, 0, 1, 0) }, outside);
        Assert.Empty(Drawn(outFrame));
    }

    [Fact]
    public void ResetDecoder_DropsWhatWasBuffered()
    {
        var ev = new EventBase(EventBase.FMT_EVT30);
        // The trailing byte 0x03 joins the next block's first byte 0x02 into 0x0203 on a
        // little-endian machine, an ADDR_Y word, so only one event is decoded and the lone 0x20
        // byte stays buffered.
        ev.addRawData(Raw16(0x6010, 0x0001, 0x2001).Append((byte)0x03).ToArray());  // ends in half a word
        ev.addRawData(Raw16(0x2002));
        Assert.False(ev.decodeUntilTime(ulong.MaxValue, EventBase.POL_BOTH));
        Assert.Single(ev.eventList);
        Assert.True(ev.isDataAvail());

        // Switching the format also empties the buffer and event list and sets the time back to 0.
        ev.resetDecoder(EventBase.FMT_EVT20);
        Assert.False(ev.isDataAvail());
        Assert.Empty(ev.eventList);
        Assert.Equal(0UL, ev.currTime);

        var (events, _) = Play(ev, EventBase.POL_BOTH, Raw32(0x1140_5014));  // ON, time 5, x 10, y 20
        Assert.Equal(new (ushort, ushort, byte, ulong)[] { (10, 20, 1, 5) }, events);
    }
}
