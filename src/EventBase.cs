/*
 * Turns raw byte blocks in one of three word formats into pixel events (x, y, polarity, time) and
 * a 640x480 attribute image. addRawData queues blocks in rawDataList, and decodeUntilTime takes
 * the first block and dispatches by format to a decodeUntilTime_* method. That method assembles
 * little-endian words of 4, 8 or 2 bytes and passes them to the matching decodeSub_*. Those update
 * the shared decoder state (e, e_based, currTime), append copies to eventList and mark image.
 * Decoding pauses once currTime reaches the caller's limit and saves the position in currIndex; a
 * block decoded to its end is removed, and resetDecoder restarts all this state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class EventBase
{
    public const int FMT_EVT20 = 0;
    public const int FMT_EVT21 = 1;
    public const int FMT_EVT30 = 2;

    public const int IMG_WIDTH = 640;
    public const int IMG_HEIGHT = 480;

    /// <summary>
    /// Image cell values are polarity 0 or 1, optionally OR-ed with ATTR_SELECTED to give 2 or 3,
    /// or ATTR_NONE for a cell with no event since the last clear.
    /// </summary>
    public const byte ATTR_POSITIVE = 1;
    public const byte ATTR_NEGATIVE = 0;
    public const byte ATTR_SELECTED = 2;
    public const byte ATTR_NONE = 255;

    /// <summary>
    /// Polarity filters passed to the decoders; POL_BOTH keeps every event.
    /// </summary>
    public const int POL_BOTH = 0;
    public const int POL_POS_ONLY = 1;
    public const int POL_NEG_ONLY = 2;
    public class Event
    {
        public ushort x;
        public ushort y;
        public byte p;
        public UInt64 t;

        public Event()
        {
            x = 0;
            y = 0;
            p = 0;
            t = 0;
        }
        public void copy(Event e)
        {
            x = e.x;
            y = e.y;
            p = e.p;
            t = e.t;
        }
    }

    /// <summary>
    /// currTime is the extended timestamp built by updateTime_34 or updateTime_24 and compared
    /// against the decode limit.
    /// </summary>
    public UInt64 currTime = 0;
    public UInt64 beginTime = 0;
    public UInt64 lastTime = 0;

    public int format = EventBase.FMT_EVT30; // Event Format

    /// <summary>
    /// Indexed [y, x]: IMG_HEIGHT rows by IMG_WIDTH columns.
    /// </summary>
    public byte[,] image; 
    public List<Event> eventList;
    public List<byte[]> rawDataList = new List<byte[]>();

    private UInt64 prevData;  // bytes collected for the current word
    /// <summary>
    /// Number of bytes already OR-ed into prevData; a word is complete at 4, 8 or 2 bytes depending
    /// on format.
    /// </summary>
    private int byteCnt;

    /// <summary>
    /// Type nibble of the current 16-bit word and of the last word of another type handled to its
    /// end; continuation words borrow prevCmd's type.
    /// </summary>
    private UInt16 currCmd;
    private UInt16 prevCmd;
    private const UInt32 EVT20_MASK = 0xF000_0000;
    private const UInt32 EVT20_OFF = 0x0000_0000;
    private const UInt32 EVT20_ON = 0x1000_0000;
    private const UInt32 EVT20_TIME_HIGH = 0x8000_0000;
    private const UInt32 EXT20_TRIGGER = 0xA000_0000;
    private const UInt32 EXT20_OTHERS = 0xE000_0000;
    private const UInt32 EXT20_CONTINUED = 0xF000_0000;

    /// <summary>
    /// In a 32-bit word, bits 22-27 are low time bits, bits 11-21 are x and bits 0-10 are y; in the
    /// time-high type, bits 0-27 hold the upper time bits.
    /// </summary>
    private const UInt32 EVT20_TIME_MASK = 0x0FC0_0000;
    private const Int32 EVT20_TIME_SFT = 22;
    private const UInt32 EVT20_X_MASK = 0x003F_F800;
    private const Int32 EVT20_X_SFT = 11;
    private const UInt32 EVT20_Y_MASK = 0x0000_07FF;
    private const Int32 EVT20_Y_SFT = 0;
    private const UInt32 EVT20_HTIM_MASK = 0x0fff_ffff;
    private const Int32 EVT20_HTIM_SFT = 0;

    private const UInt64 EVT21_MASK = 0xF000_0000_0000_0000;
    private const UInt64 EVT21_NEG = 0x0000_0000_0000_0000;
    private const UInt64 EVT21_POS = 0x1000_0000_0000_0000;
    private const UInt64 EVT21_TIME_HIGH = 0x8000_0000_0000_0000;
    private const UInt64 EXT21_TRIGGER = 0xa000_0000_0000_0000;


    /// <summary>
    /// In a 64-bit word the upper half uses the 32-bit layout, and the lower 32 bits are a bitmap
    /// of pixels starting at x.
    /// </summary>
    private const UInt64 EVT21_TIME_MASK = 0x0fc0_0000_0000_0000;
    private const Int32 EVT21_TIME_SFT = 54;
    private const UInt64 EVT21_X_MASK = 0x003FF800_00000000;
    private const Int32 EVT21_X_SFT = 43;
    private const UInt64 EVT21_Y_MASK = 0x000007FF_00000000;
    private const Int32 EVT21_Y_SFT = 32;

    private const UInt64 EVT21_V_MASK = 0x00000000_ffffffff;
    private const Int32 EVT21_V_SFT = 0;

    private const UInt64 EVT21_HTIM_MASK = 0x0fff_ffff_0000_0000;
    private const Int32 EVT21_HTIM_SFT = 32;


    /// <summary>
    /// Read position inside rawDataList[0], saved when decoding stops at the limit so the next call
    /// resumes after the last decoded word.
    /// </summary>
    private int currIndex = 0;
    /// <summary>
    /// Working event reused for every word, so coordinates and time carry from one word to the
    /// next; e_based is the running start point for bitmap words.
    /// </summary>
    private Event e = new Event();
    private Event e_based = new Event();

    /// <summary>
    /// These words are 16 bits: the top nibble selects the type and the lower 12 bits carry data.
    /// </summary>
    private const UInt16 EVT30_MASK = 0xF000;
    private const UInt16 EVT_ADDR_Y = 0x0000;
    private const UInt16 EVT_ADDR_X = 0x2000;
    private const UInt16 VECT_BASE_X = 0x3000;
    private const UInt16 VECT_12 = 0x4000;
    private const UInt16 VECT_8 = 0x5000;
    private const UInt16 EVT_TIME_LOW = 0x6000;
    private const UInt16 CONTINUED_4 = 0x7000;
    private const UInt16 EVT_TIME_HIGH = 0x8000;
    private const UInt16 EXT_TRIGGER = 0xA000;
    private const UInt16 OTHERS = 0xE000;
    private const UInt16 CONTINUED_12 = 0xf000;

    public bool bSelected = false;
    public UInt16 min_x;
    public UInt16 min_y;
    public UInt16 max_x;
    public UInt16 max_y; 

    public EventBase(int format)
    {

        // Starts with every cell set to ATTR_NONE and an empty event list before resetDecoder sets
        // up the format.
        image = new byte[IMG_HEIGHT, IMG_WIDTH];
        clearImage();
        eventList = new List<Event>();
        purgeEvent();

        resetDecoder(format);
        beginTime = 0;
        lastTime = 0;

        clearSelectedArea();
    }

    public void clearImage()
    {
        for (int y = 0; y < EventBase.IMG_HEIGHT; y++)
        {
            for (int x = 0; x < EventBase.IMG_WIDTH; x++)
            {
                image[y, x] = EventBase.ATTR_NONE; 
            }
        }
    }
    public void copyImage(byte[,] dest)
    {
        for (int y = 0; y < EventBase.IMG_HEIGHT; y++)
        {
            for (int x = 0; x < EventBase.IMG_WIDTH; x++)
            {
                dest[y, x] = image[y, x];
            }
        }
    }
    /// <summary>
    /// Hands the current frame to dest and clears image in the same pass, so the next frame shows
    /// only events decoded after this call.
    /// </summary>
    public void moveImage(byte[,] dest)
    {
        for (int y = 0; y < EventBase.IMG_HEIGHT; y++)
        {
            for (int x = 0; x < EventBase.IMG_WIDTH; x++)
            {
                dest[y, x] = image[y, x];
                image[y, x] = EventBase.ATTR_NONE;
            }
        }

    }
    /// <summary>
    /// Returns how many events were discarded.
    /// </summary>
    public int purgeEvent()
    {
        int cnt = eventList.Count();
        eventList.Clear();
        return cnt;
    }
    public void addEvent(Event e, int polarity)
    {
        //カメラ受信回路の最終マスクで採用していただくか、
        //最終生成段(ここではviewerのimage更新またはtime_table更新)での
        //マスクに任せるか。
        if (polarity == EventBase.POL_POS_ONLY && e.p == EventBase.ATTR_NEGATIVE)
        {
            return;
        }
        if (polarity == EventBase.POL_NEG_ONLY && e.p == EventBase.ATTR_POSITIVE)
        {
            return;
        }

        // A fresh copy is stored because the decoders reuse e and e_based for every word; adding
        // them directly would leave all entries pointing at one changing object.
        Event newEvent = new Event();
        newEvent.p = e.p;
        newEvent.x = e.x;
        newEvent.y = e.y;
        newEvent.t = e.t;
        eventList.Add(newEvent);
    }
    public void addRawData(byte[] rawData)
    {
        rawDataList.Add(rawData);
    }
    public bool isDataAvail()
    {
        if (rawDataList.Count == 0)
        {
            return false;
        }
        return true;
    }
    /// <summary>
    /// Clears partial-word assembly, time, position, decoder state, queued raw blocks and decoded
    /// events; beginTime, lastTime and the image are left as they are.
    /// </summary>
    public void resetDecoder(int format)
    {
        this.format = format;
        prevData = 0;
        byteCnt = 0;
        currTime = 0;
        currIndex = 0;
        currCmd = 0;
        prevCmd = 0;
        e = new Event();
        e_based = new Event();
        rawDataList.Clear();
        purgeEvent();
    }

    /// <summary>
    /// Bounds are inclusive, and updateImage marks events inside them with ATTR_SELECTED until
    /// clearSelectedArea is called.
    /// </summary>
    public void setSelectedArea(UInt16 minX, UInt16 minY, UInt16 maxX, UInt16 maxY)
    {
        min_x = minX;
        min_y = minY;
        max_x = maxX;
        max_y = maxY;
        bSelected = true;
    }

    public void clearSelectedArea()
    {
        bSelected = false;
    }
    private void updateImage(Event e, int polarity)
    {
        if (polarity == EventBase.POL_POS_ONLY && e.p == EventBase.ATTR_NEGATIVE)
        {
            return;
        }
        if (polarity == EventBase.POL_NEG_ONLY && e.p == EventBase.ATTR_POSITIVE)
        {
            return;
        }

        // Coordinates outside the image are skipped here, but callers have already added them to
        // eventList.
        if (e.x < EventBase.IMG_WIDTH && e.y < EventBase.IMG_HEIGHT)
        {
            if (bSelected && e.x >= min_x && e.x <= max_x && e.y >= min_y && e.y <= max_y)
            {
                // Example: a positive event (1) inside the selection is stored as 3, and a
                // negative one (0) as 2.
                image[e.y, e.x] = (byte)(e.p | EventBase.ATTR_SELECTED);
            }
            else
            {
                image[e.y, e.x] = e.p;
            }
        }
    }
    /// <summary>
    /// Extends a 34-bit timestamp to 64 bits. A value above the current low 34 bits replaces them
    /// in the same epoch. A value more than 32768 below them counts as a wrap, and the upper part
    /// is incremented. Anything else, including an equal value or a small step back, leaves
    /// currTime unchanged. Example: low bits 0x3FFFFFF00 and t = 0x100 give ((upper + 1) &lt;&lt;
    /// 34) | 0x100.
    /// </summary>
    private void updateTime_34(UInt64 t)
    {
        Int64 m = (Int64)(currTime & 0x3ffffffff);  // lower 34 bits of the current time
        Int64 higher = (Int64)(currTime >> 34);
        if ((Int64)t > m)   // No Time Over 
        {
            currTime = (UInt64)(higher << 34) | t;
        }
        else if ((Int64)t < m - 32768)
        {
            currTime = (UInt64)((higher + 1) << 34) | t;
        }

    }
    /// <summary>
    /// Same rule over 24 bits. Example: low bits 0xFFFF00 and t = 0x000100 advance the upper part
    /// by one.
    /// </summary>
    private void updateTime_24(UInt32 t)
    {
        int m = (int)((currTime & 0x0ffffff) >> 0);  // lower 24 bits of the current time
        int higher = (int)(currTime >> 24);
        if (t > m)   // No Time Over 
        {
            currTime = ((UInt64)higher << 24) | t;
        }
        else if (t < m - 32768)
        {
            currTime = ((UInt64)(higher + 1) << 24) | t;
        }

    }
    public bool decodeSub_20(UInt32 d, UInt64 timeLimit, int polarity)
    {
        // The top nibble selects the word type, and the limit is checked after every word whatever
        // its type.
        UInt32 cmd = (d & EVT20_MASK);

        switch (cmd)
        {
            case EVT20_OFF:
                // Keeps bits 6-33 from the last time-high word, inserts the 6-bit low time, then
                // extends the result through updateTime_34.
                e.t = (e.t & 0x3ffffffc0) | ((d & EVT20_TIME_MASK) >> EVT20_TIME_SFT);
                updateTime_34(e.t);
                e.x = (ushort)((d & EVT20_X_MASK) >> EVT20_X_SFT);
                e.y = (ushort)((d & EVT20_Y_MASK) >> EVT20_Y_SFT);
                e.p = EventBase.ATTR_NEGATIVE;
                addEvent(e, polarity);
                updateImage(e, polarity);
                break;
            // Example: d = 0x10400805 is a positive event with low time 1, x 1 and y 5.
            case EVT20_ON:
                e.t = (e.t & 0x3ffffffc0) | ((d & EVT20_TIME_MASK) >> EVT20_TIME_SFT);
                updateTime_34(e.t);
                e.x = (ushort)((d & EVT20_X_MASK) >> EVT20_X_SFT);
                e.y = (ushort)((d & EVT20_Y_MASK) >> EVT20_Y_SFT);
                e.p = EventBase.ATTR_POSITIVE;
                addEvent(e, polarity);
                updateImage(e, polarity);
                break;
            case EVT20_TIME_HIGH:
                // The 28 data bits become time bits 6-33, and the low 6 bits stay clear until the
                // next event word.
                e.t = ((UInt64)(d & EVT20_HTIM_MASK) << 6);  // shift 22bit + 6bit
                updateTime_34(e.t);
                break;
            case EXT20_TRIGGER:
                break;
            case EXT20_OTHERS:
                break;
            case EXT20_CONTINUED:
                break;
        }

        // Returning true stops decoding, and the word that crossed the limit has already been
        // applied.
        if (currTime >= timeLimit)
        {
            return true;
        }
        return false;
    }

    public bool decodeUntilTime_20(byte[] rawData, UInt64 timeTo, int polarity )
    {
        if (rawData == null)
        {
            return false;
        }
        for (int i = currIndex; i < rawData.Length; i++)
        {
            // The first byte of a word is its lowest byte. prevData and byteCnt persist across
            // calls, so a word split between two blocks is still joined.
            prevData |= (((UInt64)rawData[i]) << (byteCnt * 8));
            byteCnt += 1;
            if (byteCnt == 4)
            {
                UInt32 w = (UInt32)prevData;
                prevData = 0;
                byteCnt = 0;
                if (decodeSub_20(w, timeTo, polarity))
                {
                    // The next call resumes after the word just decoded.
                    currIndex = i + 1;
                    return true;
                }
            }
        }
        // The block is finished: the caller drops it, and the next block starts at index 0.
        currIndex = 0;
        return false; //continue with next list
    }

    public bool decodeSub_21(UInt64 d, UInt64 timeLimit, int polarity)
    {
        UInt64 cmd = (d & EVT21_MASK);

        switch (cmd)
        {
            case EVT21_NEG:
                e.t = (e.t & 0x3ffffffc0) | ((d & EVT21_TIME_MASK) >> EVT21_TIME_SFT);
                updateTime_34(e.t);
                e.x = (ushort)((d & EVT21_X_MASK) >> EVT21_X_SFT);
                e.y = (ushort)((d & EVT21_Y_MASK) >> EVT21_Y_SFT);
                e.p = EventBase.ATTR_NEGATIVE;
                // Bitmap events come from a copy, so e keeps the base x.
                e_based.copy(e);
                // Bit i of the lower 32 bits marks pixel x + i. Example: x = 100 with bits 0 and 2
                // set gives events at x 100 and 102, both with this word's y and time.
                for (int i = 0; i < 32; i++)
                {

                    if (0 != (d & (1UL << i)))
                    {
                        addEvent(e_based, polarity);
                        updateImage(e_based, polarity);
                    }
                    e_based.x += 1;
                }
                break;
            case EVT21_POS:
                e.t = (e.t & 0x3ffffffc0) | ((d & EVT21_TIME_MASK) >> EVT21_TIME_SFT);
                updateTime_34(e.t);
                e.x = (ushort)((d & EVT21_X_MASK) >> EVT21_X_SFT);
                e.y = (ushort)((d & EVT21_Y_MASK) >> EVT21_Y_SFT);
                e.p = EventBase.ATTR_POSITIVE;
                e_based.copy(e);
                for (int i = 0; i < 32; i++)
                {
                    if (0 != (d & (1UL << i)))
                    {
                        addEvent(e_based, polarity);
                        updateImage(e_based, polarity);
                    }
                    e_based.x += 1;
                }
                break;
            case EVT21_TIME_HIGH:
                // Bits 32-59 become time bits 6-33.
                e.t = ((d & EVT21_HTIM_MASK) >> 32) << 6;  //shift 32bit + 6bit
                updateTime_34(e.t);
                break;
            case EXT21_TRIGGER:
                break;

        }

        if (currTime >= timeLimit)
        {
            return true;
        }
        return false;

    }

    public bool decodeUntilTime_21(byte[] rawData, UInt64 timeTo, int polarity)
    {
        if (rawData == null)
        {
            return false;
        }
        // Any partial word left from the previous block is dropped here; blocks are expected to hold
        // whole 8-byte words.
        prevData = 0;
        byteCnt = 0; // should be aligned by 8;
        for (int i = currIndex; i < rawData.Length; i++)
        {
            prevData |= (((UInt64)rawData[i]) << (byteCnt * 8));
            byteCnt += 1;
            if (byteCnt == 8)
            {
                UInt64 w = prevData;
                prevData = 0;
                byteCnt = 0;
                if (decodeSub_21(w, timeTo, polarity))
                {
                    currIndex = i + 1;
                    return true;
                }
            }
        }
        currIndex = 0;
        return false; //continue with next list
    }

    public bool decodeSub_30(UInt16 d, UInt64 timeLimit, int polarity)
    {
        currCmd = (UInt16)(d & EVT30_MASK); 
        switch (currCmd)
        {
            case EVT_ADDR_Y:
                // Y persists until the next Y word, so several X words can share it.
                e.y = (UInt16)(d & 2047);
                prevCmd = currCmd;
                break;
            case EVT_ADDR_X:
                // Bit 11 is polarity and bits 0-10 the coordinate; each X word emits one event
                // with the current y and time.
                e.p = ((d & 2048) != 0) ? EventBase.ATTR_POSITIVE : EventBase.ATTR_NEGATIVE;
                e.x = (UInt16)(d & 2047);
                addEvent(e, polarity);
                updateImage(e, polarity);
                prevCmd = currCmd;
                break;
            // Sets the start x and polarity for the following VECT_12 or VECT_8 bitmaps without
            // emitting an event.
            case VECT_BASE_X:
                e.p = ((d & 2048) != 0) ? EventBase.ATTR_POSITIVE : EventBase.ATTR_NEGATIVE;
                e.x = (UInt16)(d & 2047);
                e_based = e;
                prevCmd = currCmd;
                break;
            case VECT_12:
                // Bit i marks base x + i, and the base advances by 12 even for clear bits, so
                // consecutive vector words cover adjacent runs. Example: base 40 and d = 0x4005
                // give events at 40 and 42, and the next vector starts at 52.
                for (int i = 0; i < 12; i++)
                {
                    if (0 != (d & (1 << i)))
                    {
                        addEvent(e_based, polarity);
                        updateImage(e_based, polarity);
                    }
                    e_based.x += 1;
                }
                prevCmd = currCmd;
                break;
            case VECT_8:
                for (int i = 0; i < 8; i++)
                {
                    if (0 != (d & (1 << i)))
                    {
                        addEvent(e_based, polarity);
                        updateImage(e_based, polarity);
                    }
                    e_based.x += 1;
                }
                prevCmd = currCmd;
                break;


            case EVT_TIME_LOW:
                // Replaces the low 12 time bits and keeps the upper bits from the last
                // EVT_TIME_HIGH word.
                e.t = ((e.t & 0xffff000) | (UInt64)(d & 0xfff));
                updateTime_24((UInt32)e.t);
                // In this format the limit is checked only on time words, so event words never
                // stop decoding.
                if (currTime >= timeLimit)
                {
                    return true;
                }
                prevCmd = currCmd;
                break;
            case EVT_TIME_HIGH:  // shift by 12bits
                // Fills bits 12-23 of the 24-bit time and clears the low 12 bits until the next
                // EVT_TIME_LOW.
                e.t = (UInt64)(d & 0xfff) << 12;
                updateTime_24((UInt32)e.t);
                if (currTime >= timeLimit)
                {
                    return true;
                }
                prevCmd = currCmd;
                break;
            case CONTINUED_4:  //two 16 bit words are concatenated. 4 bit and 12bit make 16 bits;
                // Re-decodes with the type of the last non-continuation word plus these 4 data
                // bits. Example: after a VECT_12 word, 0x7003 is handled as 0x4003.
                if (decodeSub_30((UInt16)(prevCmd | (d & 0x0f)), timeLimit, polarity))
                {
                    return true;
                }
                break;
            case CONTINUED_12:  //two 16 bit words are concatenated. 4 bit and 12bit make 16 bits;
                // Same as above with 12 data bits; after an EVT_ADDR_Y word, 0xF123 is handled as
                // 0x0123.
                if (decodeSub_30((UInt16)(prevCmd | (d & 0xfff)), timeLimit, polarity))
                {
                    return true;
                }
                break;
            case EXT_TRIGGER:
                prevCmd = currCmd;
                break;
            case OTHERS:
                prevCmd = currCmd;
                break;
        }
        return false;
    }

    // continue from rawData[currIndex]
    public bool decodeUntilTime_30(byte[] rawData, UInt64 timeTo, int polarity)
    {
        if (rawData == null)
        {
            return false;
        }
        for (int i = currIndex; i < rawData.Length; i++)
        {
            // Words are 2 bytes with the low byte first, and a split word carries into the next
            // block.
            prevData |= (((UInt64)rawData[i])<<(byteCnt*8));
            byteCnt += 1;
            if (byteCnt == 2)
            {
                UInt16 w = (UInt16)prevData;
                prevData = 0;
                byteCnt = 0;
                if (decodeSub_30(w, timeTo, polarity))
                {
                    currIndex = i+1;
                    return true;
                }
            }
        }
        currIndex = 0 ;
        return false; //continue with next list
    }

    /// <summary>
    /// Returns true when decoding stopped at timeTo, and false when nothing is queued or the
    /// current block ran out. After decoding, each false removes the first block, so callers repeat
    /// until true or until no data remains.
    /// </summary>
    public bool decodeUntilTime(UInt64 timeTo, int polarity)
    {
        if (rawDataList.Count == 0)
        {
            return false;
        }
        // Already past the limit, so nothing is decoded.
        if (currTime > timeTo)
        {
            return true;
        }
        byte[] d = rawDataList[0];
        bool r =  false;
        switch (format)
        {
            case EventBase.FMT_EVT20:
                r = decodeUntilTime_20(d, timeTo, polarity);
                break;
            case EventBase.FMT_EVT21:
                r = decodeUntilTime_21(d, timeTo, polarity);
                break;
            case EventBase.FMT_EVT30:
                r = decodeUntilTime_30(d, timeTo, polarity);
                break;
        }
        // Also reached for an unknown format, which drops the block without decoding it.
        if (r == false)
        {
            rawDataList.RemoveAt(0);
            currIndex = 0;
        }
        return r;

    }
}
