/*
 * Finds a disk through WMI and reads its raw header sector at a fixed 32 MiB offset. It turns that
 * sector's bit fields into frame geometry, camera settings and a per-sequence map of where each
 * recorded frame lies on the card. CubeSdCardReader is the entry point: CMD_OPEN scans disks and
 * calls ReadSDCardHeader, which closes any earlier session, builds MIFdata and SDSequenceInfo,
 * allocates SDReadBuffer and the unmanaged FrameBuffer, then reopens the device through CMD_INIT
 * and fetches each sequence's trigger timestamp. CMD_READ_FRAME maps a 1-based frame number to a
 * sector-aligned address, reads a block of frames and copies one into FrameBuffer, serving later
 * numbers from that block while they fall inside it; CMD_CLOSE releases buffers and handle. Most
 * backing fields and the RM cache are static, so all instances share them.
 */
using System;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;


namespace ClassLibrarySD
{
    public class CubeSdCard
    {
        // from Cubes C-Code

        private const int FC_OK = 0;
        private const int FC_OpenFailed = -2;
        private const int FC_FileNameTooShort = -3;
        private const int FC_NoCubeSdCard = -4;
        private const int FC_CubeSdCardCorrupt = -5;
        private const int FC_ReadIIFfailed = -6;
        private const int FC_ReadFrameFailed = -7;
        private const int FC_WrongImageMarker = -8;
        private const int FC_EmptyCubeSdCard = -9;
        private const int FC_Seek2HeaderFailed = -10;

        /// <summary>
        /// R1 bit masks: the Cube7 layout keeps line length in bits 8-14 and line count in bits
        /// 15-25, the Cube6 layout in bits 8-15 and 16-25; each shift below must stay paired with
        /// its mask.
        /// </summary>
        private const uint BM_R1_Cube7_linlen = 0x7F00;
        private const uint BM_R1_Cube7_numlin = 0x3FF8000;
        private const uint BM_R1_Cube6_linlen = 0xFF00;
        private const uint BM_R1_Cube6_numlin = 0x3FF0000;
        /// <summary>
        /// Bit 31 of R1 marks a multi-sequence recording; bits 28-30 then hold a code for the
        /// sequence count, decoded in ReadSDCardHeader.
        /// </summary>
        private const uint BM_R1_MultiSequence = 0x80000000;
        private const uint BM_R1_SequenceCount = 0x70000000;

        private const int R1_Cube7_linlen_shift = 8;
        private const int R1_Cube7_numlin_shift = 15;
        private const int R1_Cube6_linlen_shift = 8;
        private const int R1_Cube6_numlin_shift = 16;
        private const int R1_SequenceCount_shift = 28;

        /// <summary>
        /// Line-length fields count 16-pixel units and write-end pointers count 16-byte units, so
        /// both are multiplied by this value.
        /// </summary>
        private const uint MemModulo_cube7 = 16;
        private const uint MemModulo_cube6 = 16;
        /// <summary>
        /// Subtracted twice from each sequence's region size and from each write-end offset before
        /// frames are counted.
        /// </summary>
        private const long Cube7LiveSize = 2900160;
        private const long Cube6LiveSize = 1310720;

        /// <summary>
        /// 0x200 × 0x1000 × 16 = 33,554,432 bytes; the header sector sits here and the first
        /// sequence's frames begin one sector later.
        /// </summary>
        private const long SDOffset2Header = (0x200L*0x1000L * 16L);

        // Properties
        private uint _FrameWidth;
        public uint FrameWidth
        {
            get { return _FrameWidth; }
            set { _FrameWidth = value; }
        }
        private uint _FrameHeight;
        public uint FrameHeight
        {
            get { return _FrameHeight; }
            set { _FrameHeight = value; }
        }
        /// <summary>
        /// Bytes per frame, width × height, so one byte per pixel; every frame address on the card
        /// steps by this.
        /// </summary>
        private long _FrameSize;

        /// <summary>
        /// Memory size in bytes decoded from R1 bits 5-6; divided by the sequence count it gives
        /// each sequence's region on the card.
        /// </summary>
        private long _CubeMemorySize;
        /// <summary>
        /// Frame capacity of one sequence: its region minus two live sizes.
        /// </summary>
        private long _SequenceMemorySizeCube;
        /// <summary>
        /// R2 low 31 bits, in 16-byte units; only read when a write-end pointer times 16 equals
        /// exactly two live sizes.
        /// </summary>
        private long _CubeWritelen;

        private long _SequenceMemorySizeSD;

        /// <summary>
        /// Static, so shared by every instance and rewritten by each header read.
        /// </summary>
        private static int _NumberOfSequences;
        public int NumberOfSequences
        {
            get { return _NumberOfSequences; }
            set { _NumberOfSequences = value; }
        }

        private static int _NumberOfFrames;
        public int NumberOfFrames
        {
            get { return _NumberOfFrames; }
            set { _NumberOfFrames = value; }
        }

        /// <summary>
        /// Frames the card can hold past the header offset; per-sequence counts are capped so their
        /// sum stays within it.
        /// </summary>
        private static int _NumberOfFramesMax;
        public int NumberOfFramesMax
        {
            get { return _NumberOfFramesMax; }
            set { _NumberOfFramesMax = value; }
        }

        /// <summary>
        /// Sequence slots from the header: 1, or 2, 4, 8 or 16 for codes 0-3, with codes 4-7 kept
        /// unchanged; MIFdata loops and the frame lookup run up to this.
        /// </summary>
        private static  int _maxSequences;

        /// <summary>
        /// Per-sequence frame counts after capping; 0 for a sequence whose write-end pointer is
        /// zero.
        /// </summary>
        public uint[] _FrameCountInSequence;
      
        /// <summary>
        /// Microseconds per timestamp tick; RefTime is the trigger frame's 56-bit tick count times
        /// this.
        /// </summary>
        public static double _AbsoluteTimerBasis_us;
        public double AbsoluteTimerBasis_us
        {
            get { return _AbsoluteTimerBasis_us; }
            set { _AbsoluteTimerBasis_us = value; }
        }

        public static int _FrameRate;
        public int FrameRate
        {
            get { return _FrameRate; }
            set { _FrameRate = value; }
        }

        public static double _Gain;
        public double Gain
        {
            get { return _Gain; }
            set { _Gain = value; }
        }

        public static int _ColorMode;
        public int ColorMode
        {
            get { return _ColorMode; }
            set { _ColorMode = value; }
        }

        public static int _CompressionMode;
        public int CompressionMode
        {
            get { return _CompressionMode; }
            set { _CompressionMode = value; }
        }

        public static int _IrigBEnabled;
        public int IrigBEnabled
        {
            get { return _IrigBEnabled; }
            set { _IrigBEnabled = value; }
        }

          /// <summary>
          /// One-sector scratch buffer used by CMD_INIT for its test read.
          /// </summary>
          private byte[] sector;
        /// <summary>
        /// Holds the last block read, starting on a sector boundary with frames at
        /// RM.SDOffsetFirstFrame; null means no open session, which CMD_CLOSE uses as its guard.
        /// </summary>
        private byte[] SDReadBuffer;

        /// <summary>
        /// DeviceID from WMI of the disk that matched in CMD_OPEN, reused by the later read and
        /// close commands.
        /// </summary>
        private static string strDeviceID;
        /// <summary>
        /// Every read length and address alignment uses this sector length; 512 is the fallback
        /// when WMI gives none.
        /// </summary>
        private static int _SDsectorlen=512;
        private static int _SDsectorcount=0;

        /// <summary>
        /// Per-sequence layout on the card. Each region is a ring: frame numbers first walk from
        /// slot startFrameRel to the region's end (CntFramesOldPart frames), then wrap to slot 0
        /// (CntFramesNewPart frames); e.g. 100 frames with startFrameRel 30 give 70 and 30.
        /// </summary>
        public struct interpretedMIF
        {
            public long CntFramesInSequence;    // total frames in the sequence taken from the MIF!
            public long SDAdresseBase;          // Offset to sequence i SD card
            public long startFrameRel;          // relative to the Cube memory   
            public long FirstFrameNrAbs;        // absolut framenr in the whole SD card 
            public long TriggerFrameNrAbs;      // absolut framenr in the whole SD card 
            public long CntFramesOldPart;       // frames till end of sequence in Cube memory from top SD card
            public long CntFramesNewPart;       // frames from begin ot sequence till frame left out in Cube memory from top of SD card
            public double RefTime;
        };
        /// <summary>
        /// Indexed by sequence; 16 slots cover the largest count the header code yields.
        /// </summary>
        private interpretedMIF[] MIFdata;

         private FileReader fr;

        public enum CubeSdCardReaderCommands
        {
            CMD_OPEN,
            CMD_READ_FRAME,
            CMD_CLOSE
        }
        private enum ReaderReturn
        {
            FileNameTooShort = -1,
            OK = 0
        }
        /// <summary>
        /// Read cache: the absolute frame range now in SDReadBuffer (-1 when empty) and the byte
        /// offset of its first frame past the sector alignment.
        /// </summary>
        public struct ReaderManager
        {
            public long NextFrameNrToRead;
            public int lastSeqPart;
            public long SDReadBolckSize;
            public long SDFirstFrameInBlock;
            public long SDLastFrameInBlock;
            public int SDOffsetFirstFrame;
        }

        /// <summary>
        /// Static, so all instances share one cache.
        /// </summary>
        public static ReaderManager RM;

        /// <summary>
        /// SequenceNr must be below 16, the array length; entries hold data only up to
        /// NumberOfSequences.
        /// </summary>
        public long GetFrameCountInSequence(long SequenceNr)
        {
            return SDSequenceInfo[SequenceNr].CntFramesInSequence;
        }
        public long GetTriggerFrameNrAbsInSequence(long SequenceNr)
        {
            return SDSequenceInfo[SequenceNr].TriggerFrameNrAbs;
        }
        public double GetReftimeInSequence(long SequenceNr)
        {
            return SDSequenceInfo[SequenceNr].RefTime;
        }


        public struct SequenceInfo
        {
            public long CntFramesInSequence;
            public long FirstFrameNrAbs;
            public long TriggerFrameNrAbs;
            public double RefTime;
        }
        /// <summary>
        /// Per-sequence summary copied from MIFdata at open; RefTime is added after CMD_INIT from
        /// the trigger timestamps.
        /// </summary>
        public SequenceInfo[] SDSequenceInfo;
        /// <summary>
        /// Sequence found by the last lookup on the card-read path.
        /// </summary>
        private int SequenceNdx;

        public string CubeType;


        private enum SDcommands
        {
            CMD_INIT,
            CMD_READ_FRAME,
            CMD_READ_IIF,
            CMD_CLOSE
        }

        public string LastErrorText;
        /// <summary>
        /// Unmanaged buffer the size of SDReadBuffer; each successful CMD_READ_FRAME copies one
        /// frame to its start.
        /// </summary>
        public IntPtr FrameBuffer;
        /// <summary>
        /// Whole frames that fit in SDReadBuffer after two sectors are reserved for alignment.
        /// </summary>
        private static long _MaxFramesInBuffer;           
        /// <summary>
        /// FrameBuffer's address as a number, set when the buffer is allocated.
        /// </summary>
        public long _FramePtr;
        public long FramePtr
        {
            get { return _FramePtr; }
            set { _FramePtr = value; }
        }

        /// <summary>
        /// Sizes the per-sequence arrays at 16 and sets defaults; any exception during setup is
        /// swallowed, leaving fields unset.
        /// </summary>
        public CubeSdCard()
        {
            _FrameWidth = 0;
            _FrameHeight = 0;
            try
            {
              
                sector = new byte[_SDsectorlen];

                MIFdata = new interpretedMIF[16];
                MIFdata[0].CntFramesInSequence = 0;
                MIFdata[0].CntFramesOldPart = 0;
                _FrameCountInSequence = new uint[16];
                _FrameCountInSequence[0] = 0;
                _NumberOfSequences = 0;
                CubeType = "unknown";

                SDSequenceInfo = new SequenceInfo[16];
               
            }
            catch
            {
            }
        }

        /// <summary>
        /// Dispatches the public commands. OPEN returns a positive frame count from the first disk
        /// whose header parses, else the last tried disk's code, or FC_NoCubeSdCard if no disk
        /// passed the size filter. READ_FRAME returns 1 with the frame in FrameBuffer, 0 for an
        /// out-of-range number, or a negative code; MaxFrameCount caps how many frames one card
        /// read may prefetch.
        /// </summary>
        public int CubeSdCardReader(CubeSdCardReaderCommands command, long frameNumber, long MaxFrameCount)
        {
            int returnValue = FC_NoCubeSdCard;

            if (command == CubeSdCardReaderCommands.CMD_OPEN)
            {
                // Every physical disk is tried in turn; any exception while probing one disk skips
                // it silently.
                ManagementObjectSearcher searcher = new
                   ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                double Size;
                foreach (ManagementObject wmi_HD in searcher.Get())
                {
                    try
                    {
                        Size = Convert.ToDouble(wmi_HD["Size"].ToString());
                        // Only disks reporting between 0 and 32,000,000,000 bytes are probed.
                        if ((Size > 0) && (Size < 32000000000))
                        {
                            strDeviceID = wmi_HD["DeviceID"].ToString();
             
                            try
                            {
                                // With no sector count from WMI, 1 is used, which leaves
                                // NumberOfFramesMax near zero.
                                _SDsectorcount = Convert.ToInt32(wmi_HD["TotalSectors"].ToString());
                            }
                            catch
                            {
                                _SDsectorcount = 1;
                            }
                            try
                            {
                                _SDsectorlen = Convert.ToInt32(wmi_HD["BytesPerSector"].ToString());
                            }
                            catch
                            {
                                _SDsectorlen = 512;
                            }
                            // For disks under 1 GiB the sector count is replaced: the total sizes
                            // of all logical volumes on the disk are summed, and below 1 GiB
                            // (including no volume) 8 GiB is assumed, e.g. 8,589,934,592 / 512 =
                            // 16,777,216 sectors.
                            if (Size < 1 * 1024 * 1024 * 1024)
                            {
                                double freespace = 0;
                                string letter = "";
                                try
                                {
                                    foreach (ManagementObject partition in wmi_HD.GetRelated("Win32_DiskPartition")) 
                                    {
                                        foreach (ManagementObject logical in 
                                                  partition.GetRelated("Win32_LogicalDisk")) 
                                        {
                                            letter = logical["Name"].ToString();

                                            DriveInfo driveInfo = new DriveInfo(letter);
                                            freespace += driveInfo.TotalSize;
                                        }
                                    }
                                }
                                catch
                                {
                                }
                                if (freespace < 1 * 1024 * 1024 * 1024)
                                {                // not formatted
                                    freespace = 1 * 1024 * 1024 * 1024;
                                    freespace *= 8;
                                }
                                _SDsectorcount = Convert.ToInt32(freespace / _SDsectorlen);
                            }

                            // A positive result is the frame count; it ends the scan and leaves
                            // strDeviceID on this disk for later commands.
                            returnValue = ReadSDCardHeader(strDeviceID);
                            if (returnValue > 0)
                            {
                                break;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                searcher.Dispose();
                searcher = null;
            }
            else if (command == CubeSdCardReaderCommands.CMD_READ_FRAME)
            {
                // The long result is cast to int; it is 1, 0 or a negative code.
                returnValue = (int)ReadSDCardWrite2recfile(strDeviceID, SDcommands.CMD_READ_FRAME, frameNumber, MaxFrameCount);
            }
            else if (command == CubeSdCardReaderCommands.CMD_CLOSE)
            {
                returnValue = (int)ReadSDCardWrite2recfile(strDeviceID, SDcommands.CMD_CLOSE, frameNumber, MaxFrameCount);
            }
            return (returnValue);
        }


        /// <summary>
        /// Reads the header sector and decodes R1, R2 and R3 into geometry and per-sequence layout,
        /// allocates both buffers, then reopens the device and collects trigger timestamps; returns
        /// the total frame count or a negative code.
        /// </summary>
        unsafe private int ReadSDCardHeader(string args)
        {
            int BytesTransferred;
            int result;
            ImageInformationField IIF = new ImageInformationField();

            if (args.Length < 1)
            {
                LastErrorText = "file name too short";
                return FC_FileNameTooShort;
            }

            // Must precede the allocations below: it frees the FrameBuffer of an earlier open,
            // whose unmanaged block would otherwise be lost when the field is reassigned.
            ReadSDCardWrite2recfile(args, SDcommands.CMD_CLOSE, 0, 0);    // release the card and buffers of an earlier open
            fr = new FileReader();
       
            result = fr.Open(args);

            if (result != 0)
            {
                LastErrorText = fr.LastErrorText;
                return FC_OpenFailed;
            }

            if (fr.Seek(SDOffset2Header) != 0)
            {
                LastErrorText = "Could not seek to header in SD card!";
                fr.Close();
                fr = null;
                return FC_Seek2HeaderFailed;
            }
            // At least one sector, since raw device reads transfer whole sectors, and at least the
            // struct size so the struct copy stays in bounds.
            byte[] headerSector = new byte[Math.Max(_SDsectorlen, sizeof(ImageInformationField))];
            fixed (byte* pHeader = headerSector)
            {
                BytesTransferred = fr.ReadIIF((ImageInformationField*)pHeader, 0, _SDsectorlen);
                IIF = *(ImageInformationField*)pHeader;
            }
            LastErrorText = fr.LastErrorText;
            fr.Close();
            fr = null;
            // Only a full-sector read counts; anything shorter returns FC_ReadIIFfailed.
            if (BytesTransferred == _SDsectorlen)
            {
                // As a little-endian uint this marker is the byte sequence 00 FF 00 FF that
                // checkIIFinReadBuffer tests on each frame.
                if (IIF.ImageMarker != 0xFF00FF00)
                {
                    LastErrorText = "No Cube frames found in SD card!";
                    return FC_NoCubeSdCard;
                }
                else
                {
                    
                    // R1 bits 5-6 select the memory size: 0 → 2 GiB, 1 → 4 GiB, 2 → 8 GiB, 3 → 16
                    // GiB.
                    _CubeMemorySize = (IIF.R1 & (0b011 << 5));
                    if (_CubeMemorySize == 0)
                    {
                        _CubeMemorySize = 0x80000000;
                    }
                    else if (_CubeMemorySize == (0b001 << 5))
                    {
                        _CubeMemorySize = 0x100000000;
                    }
                    else if (_CubeMemorySize == (0b010 << 5))
                    {
                        _CubeMemorySize = 0x200000000;
                    }
                    else
                    {
                        _CubeMemorySize = 0x400000000;
                    }

                    // R1 bit 7 sets color mode and bit 26 compression, each reduced to 0 or 1.
                    _ColorMode = ((IIF.R1 & (0b1<<7))==0?0:1);
                    _CompressionMode = ((IIF.R1 & (0b1 << 26)) == 0 ? 0:1);


                    // Low nibble is the model code; the high nibble sets gain in 0.5 steps, e.g. 3
                    // gives 1 + 3 × 0.5 = 2.5.
                    int GainAndModel = ((IIF.GainAndModel) & (0xF));

                    // 24-bit little-endian value from FreeText bytes 0-2, e.g. 0xE8, 0x03, 0x00 →
                    // 1000.
                    _FrameRate = IIF.FreeText[0] + (IIF.FreeText[1] << 8) + (IIF.FreeText[2] << 16);
                    _Gain = 1 + (((IIF.GainAndModel) & 0xF0) >> 4) * (0.5);

                    // Set to 1 when FreeText bytes 8-10 or IrigB bytes 0-3 hold any non-zero byte.
                    if ((IIF.FreeText[8] != 0) || (IIF.FreeText[9] != 0) || (IIF.FreeText[10] != 0))
                    {
                        _IrigBEnabled = 1;
                    }
                    else if (IIF.IrigB[0] != 0 || IIF.IrigB[1] != 0 || IIF.IrigB[2] != 0 || IIF.IrigB[3] != 0)
                    {
                        _IrigBEnabled = 1;
                    }



                    // R3 bits 2-26: how many frames the trigger lies before a sequence's last
                    // frame; 0 puts the trigger on the first frame instead.
                    Int64 OffsetToTiming = (IIF.R3 >> 2) & 0x1FFFFFF;
                    _AbsoluteTimerBasis_us = 51.52;

                    

                    uint R1_linlen, R1_numlin;
                    int R1_linlen_shift,R1_numlin_shift;
                    long EoSensLiveSize;
                    uint EoSensMemModulo;
                    // Model codes 0 and 1 use the Cube6 masks and live size, 2 and above the Cube7
                    // ones; the code also picks the CubeType label.
                    if (GainAndModel < 2)
                    {// Cube6, don't know whether there is a mini with gain&&model <2
                        R1_linlen = BM_R1_Cube6_linlen;
                        R1_numlin = BM_R1_Cube6_numlin;
                        R1_linlen_shift = R1_Cube6_linlen_shift;
                        R1_numlin_shift = R1_Cube6_numlin_shift;
                        EoSensLiveSize = Cube6LiveSize;
                        EoSensMemModulo = MemModulo_cube6;

                        if (GainAndModel == 0)
                        {
                            CubeType = "Cube6";
                        }
                        else
                        {
                            CubeType = "mini1";
                        }

                    }
                    else
                    {// Cube7, don't know whether there is a mini with gain&&model >=2
                        R1_linlen = BM_R1_Cube7_linlen;
                        R1_numlin = BM_R1_Cube7_numlin;
                        R1_linlen_shift = R1_Cube7_linlen_shift;
                        R1_numlin_shift = R1_Cube7_numlin_shift;
                        EoSensLiveSize = Cube7LiveSize;
                        EoSensMemModulo = MemModulo_cube7;
                        if (GainAndModel == 2)
                        {
                            CubeType = "Cube7";
                        }
                        else
                        {
                            CubeType = "mini2";
                        }
                    }
                    CubeType = "MotionBLITZ EoSens " + CubeType;

                    // Width = (field + 1) × 16 and height = field + 1, e.g. Cube6 fields 79 and
                    // 1023 give 1280 × 1024.
                    _FrameWidth = (((IIF.R1 &R1_linlen) >> R1_linlen_shift) + 1) * EoSensMemModulo;
                    _FrameHeight = ((IIF.R1 & R1_numlin) >> R1_numlin_shift) + 1;
                    _NumberOfSequences = 0;
                    _NumberOfFrames = 0;


                    _CubeWritelen = (IIF.R2 & 0x7fffffff);

                    // One sequence unless bit 31 is set; then code 0-3 maps to 2, 4, 8 or 16.
                    if ((IIF.R1 & BM_R1_MultiSequence) == 0)
                        _maxSequences = 1;
                    else
                    {
                        _maxSequences = ((int)IIF.R1 & (int)BM_R1_SequenceCount) >> R1_SequenceCount_shift;
                        if (_maxSequences == 0)
                            _maxSequences = 2;
                        else if (_maxSequences == 1)
                            _maxSequences = 4;
                        else if (_maxSequences == 2)
                            _maxSequences = 8;
                        else if (_maxSequences == 3)
                            _maxSequences = 16;
                    }

                    int seq;

                    long TriggerFrameInSequence=0;
                    // Each sequence owns an equal slice of the card, e.g. 4 GiB over 4 sequences
                    // gives 1 GiB regions.
                    long SequenceSizeSD = _CubeMemorySize / _maxSequences;

                    long FramesTotal = 0;
                    _FrameSize = _FrameWidth * _FrameHeight;

                    // 2 GiB / 256 = 8,388,608 bytes caps one card read; a frame must fit in it for
                    // MaxFramesInBuffer to be at least 1.
                    long ReadBufferSizeMax = 0x80000000/*2Gyte*/ / 256;       //should not exceed 2Gyte, it would be better to define std size of 256MB, i am not sure it will work with 2Gyte
                    long ReadBufferSize;      //should not exceed 2Gyte, it would be better to define std size of 256MB
                    // Rounded down to whole frames plus two sectors of slack for the alignment
                    // offset and round-up, e.g. 1,310,720-byte frames fit 6 times, giving
                    // 7,864,320 + 1,024 = 7,865,344 bytes with 512-byte sectors.
                    ReadBufferSize = ReadBufferSizeMax / _FrameSize * _FrameSize + 2 * _SDsectorlen;
                    SDReadBuffer = new byte[ReadBufferSize];

                    FrameBuffer = Marshal.AllocHGlobal((int)ReadBufferSize);    // get buffer from heap
                    _FramePtr = FrameBuffer.ToInt64();                 // return address pointer for buffer

                    _MaxFramesInBuffer = (ReadBufferSize - 2 * _SDsectorlen) / _FrameSize;

                    // E.g. 16,777,216 sectors × 512 − 33,554,432 = 8,556,380,160 bytes, room for
                    // 6,528 frames of 1,310,720 bytes.
                    long SDSizeForFrames = (long)_SDsectorlen * (long)_SDsectorcount - SDOffset2Header;
                    _NumberOfFramesMax = (int)(SDSizeForFrames / (long)(_FrameWidth * _FrameHeight));
                    _SequenceMemorySizeCube = _CubeMemorySize / _maxSequences - 2 * EoSensLiveSize;
                    _SequenceMemorySizeSD = _CubeMemorySize / _maxSequences;

                    // Slots with a zero write-end pointer get count 0 and no MIFdata update; the
                    // others get a first frame number, card address, frame count, ring start and
                    // trigger.
                    for (seq = 0; seq < _maxSequences; seq++)
                    {
                        if (IIF.WriteEndPointer[seq] == 0)
                        {
                            _FrameCountInSequence[seq] = 0;
                        }
                        else
                        {
                            // Frame numbers are 1-based and chained: each sequence starts right
                            // after the previous one's frames; data begins one sector past the
                            // header.
                            if (seq == 0)
                            {
                                MIFdata[seq].FirstFrameNrAbs = 1;
                                MIFdata[seq].SDAdresseBase = SDOffset2Header + _SDsectorlen;
                            }
                            else
                            {
                                MIFdata[seq].FirstFrameNrAbs = MIFdata[seq - 1].FirstFrameNrAbs + MIFdata[seq - 1].CntFramesInSequence;
                                MIFdata[seq].SDAdresseBase = SequenceSizeSD * seq + SDOffset2Header + _SDsectorlen;
                            }
                            // determine framecount and startframe in sequence


                            if ((IIF.WriteEndPointer[seq] > 0x7fffffff) && (OffsetToTiming) > 0)
                            {
                                MIFdata[seq].CntFramesInSequence = _SequenceMemorySizeCube / (_FrameWidth * _FrameHeight);
                                TriggerFrameInSequence = (long)(IIF.WriteEndPointer[seq] & 0x7fffffff) * EoSensMemModulo;
                                long tmp = (TriggerFrameInSequence - (SequenceSizeSD * seq) - (2 * EoSensLiveSize) + _FrameSize / 2) / _FrameSize -1;
                                if (tmp < 0)
                                    tmp = 0;
                                if (tmp < (MIFdata[seq].CntFramesInSequence - 1))
                                    MIFdata[seq].startFrameRel = tmp + 1;
                                else
                                    MIFdata[seq].startFrameRel = 0;

                                _FrameCountInSequence[seq] = (uint)(_SequenceMemorySizeCube / (_FrameWidth * _FrameHeight));
                            }
                            else
                            {
                                // Unwrapped: frames run from the region start to the write end,
                                // rounded to the nearest frame by adding half a frame, so an end
                                // 10.6 frames in yields 11.
                                MIFdata[seq].startFrameRel = 0;
                                if (OffsetToTiming == 0)
                                {
                                    TriggerFrameInSequence = (long)(IIF.WriteEndPointer[seq] & 0x7fffffff) * EoSensMemModulo;
                                    if (TriggerFrameInSequence == 2 * EoSensLiveSize)
                                    {
                                        TriggerFrameInSequence += _CubeWritelen * EoSensMemModulo;
                                    }
                                }
                                else
                                {
                                    TriggerFrameInSequence = (long)(IIF.WriteEndPointer[seq] & 0x7fffffff) * EoSensMemModulo;
                                }
                                MIFdata[seq].CntFramesInSequence = (TriggerFrameInSequence - (SequenceSizeSD * seq) - (2 * EoSensLiveSize) + _FrameSize / 2) / _FrameSize;
                                _FrameCountInSequence[seq] = (uint)MIFdata[seq].CntFramesInSequence;
                            }

                            // Trigger frame: with offset 0 it is the first frame; otherwise, e.g.
                            // first frame 1, 100 frames, offset 10 → frame 90.
                            if (OffsetToTiming == 0)
                            {
                                MIFdata[seq].TriggerFrameNrAbs = MIFdata[seq].FirstFrameNrAbs;
                            }
                            else
                            {
                               MIFdata[seq].TriggerFrameNrAbs = MIFdata[seq].FirstFrameNrAbs + MIFdata[seq].CntFramesInSequence - OffsetToTiming - 1;
                            }

                            _NumberOfSequences++;
                            _NumberOfFrames += (int)_FrameCountInSequence[seq];

                            // do not enable more frames than precalculated in NumberOfFramesMAx
                            if ((FramesTotal + _FrameCountInSequence[seq]) > _NumberOfFramesMax)
                            {
                                _FrameCountInSequence[seq] = (uint)(_NumberOfFramesMax - FramesTotal);   // correct framecount in sequence
                                MIFdata[seq].CntFramesInSequence = _FrameCountInSequence[seq];             // set CntFramesInSequence in MIF
                                if (MIFdata[seq].startFrameRel >= MIFdata[seq].CntFramesInSequence)         // set start to 0 in case 
                                    MIFdata[seq].startFrameRel = 0;
                            }

                            FramesTotal += (Int32)(_FrameCountInSequence[seq]);
                            // Replaces the running sum from above with the capped total.
                            _NumberOfFrames = (Int32)(FramesTotal);

                            // Old part = frames from ring start to region end; new part = the
                            // slots before the ring start.
                            MIFdata[seq].CntFramesOldPart = MIFdata[seq].CntFramesInSequence - MIFdata[seq].startFrameRel;
                            MIFdata[seq].CntFramesNewPart = MIFdata[seq].CntFramesInSequence - MIFdata[seq].CntFramesOldPart;
                        }
                        // Copied for every slot up to the sequence count, including empty ones,
                        // which keep whatever MIFdata holds for them.
                        SDSequenceInfo[seq].CntFramesInSequence = MIFdata[seq].CntFramesInSequence;
                        SDSequenceInfo[seq].FirstFrameNrAbs = MIFdata[seq].FirstFrameNrAbs;
                        SDSequenceInfo[seq].TriggerFrameNrAbs = MIFdata[seq].TriggerFrameNrAbs;
                    }

                    if (_NumberOfFrames > 0)
                    {
                        // CMD_INIT reopens the device and leaves it open for later reads; then one
                        // READ_IIF per sequence reads the trigger frame's first sector so its
                        // timestamp lands in MIFdata[seq].RefTime.
                        if (ReadSDCardWrite2recfile(args, SDcommands.CMD_INIT, 1, 1) > 0)
                        {
                            for (seq = 0; seq < _NumberOfSequences; seq++)
                            {
                                ReadSDCardWrite2recfile(args, SDcommands.CMD_READ_IIF, SDSequenceInfo[seq].TriggerFrameNrAbs, 1);
                                SDSequenceInfo[seq].RefTime = MIFdata[seq].RefTime;
                            }
                        }
                        return _NumberOfFrames;
                    }
                    else
                    {
                        // Every sequence came out empty.
                        return FC_EmptyCubeSdCard;
                    }
                }
            }
            else
            {
                return FC_ReadIIFfailed;
            }
        }

        /// <summary>
        /// Tests the four marker bytes at the offset, giving FC_OK or FC_WrongImageMarker; the
        /// offset must leave four bytes inside SDReadBuffer.
        /// </summary>
        long checkIIFinReadBuffer(int Offset2IIF)
        {
            long returnValue = FC_OK;

            if (SDReadBuffer[Offset2IIF] != 0)
            {
                returnValue = FC_WrongImageMarker;
            }
            else if (SDReadBuffer[Offset2IIF + 1] != 0xFF)
            {
                returnValue = FC_WrongImageMarker;
            }
            else if (SDReadBuffer[Offset2IIF + 2] != 0)
            {
                returnValue = FC_WrongImageMarker;
            }
            else if (SDReadBuffer[Offset2IIF + 3] != 0xFF)
            {
                returnValue = FC_WrongImageMarker;
            }
            return returnValue;
        }

        /// <summary>
        /// Runs INIT, frame or header reads, and CLOSE over fr, RM, MIFdata and the buffers set up
        /// by ReadSDCardHeader; read results are 1, 0 or a negative code.
        /// </summary>
        private long ReadSDCardWrite2recfile(string args, SDcommands Cmd, Int64 frameNumber, Int64 MaxFrameCount)
        {
            Int32 BytesTransferred;
            long FramesToRead = 1;
            int j;
            int ReadLength;
            Int64 NumberOfFramesAvailable;
            Int64 FrameStartAddressInSD;
            Int64 tmp;
            Int64 FrameStartInBlock = 0;
            Int32 lastFramePartLen = 0;

            if (Cmd == CubeSdCard.SDcommands.CMD_INIT)
            {
                // INIT returns the frame count it opened for, capped at NumberOfFramesMax, or 0 if
                // the open or test read fails.
                FramesToRead = 0;
                fr = new FileReader();

                if (fr.Open(args) == 0)
                {
                    if ( _NumberOfFrames > _NumberOfFramesMax)
                    { 
                        FramesToRead = _NumberOfFramesMax;
                    }
                    else
                    {
                        FramesToRead = _NumberOfFrames;
                    }
                    // A test read of sector 1 checks that raw reads work before frames are
                    // requested.
                    if (fr.Seek(_SDsectorlen) == 0)
                    {
                        BytesTransferred = fr.Read(sector, 0, _SDsectorlen);
                        if (BytesTransferred != _SDsectorlen)
                        {
                            FramesToRead = 0;
                            fr.Close();
                        }
                    }
                }
                // Marks the cache empty so the first frame read goes to the card.
                RM.NextFrameNrToRead = frameNumber;
                RM.SDFirstFrameInBlock = -1;
                RM.SDLastFrameInBlock = -1;
                RM.lastSeqPart = -1;

            }
            else if (Cmd == CubeSdCard.SDcommands.CMD_READ_FRAME || Cmd == CubeSdCard.SDcommands.CMD_READ_IIF)
            {
                FramesToRead = 0;

                // Frame numbers run 1 to NumberOfFrames; outside that, 0 is returned, not an error
                // code.
                if (frameNumber <= 0 || frameNumber > _NumberOfFrames)
                { 
                    FramesToRead = 0;
                    return FramesToRead;
                }
                if ( (frameNumber>= RM.SDFirstFrameInBlock)  &&  (frameNumber <= RM.SDLastFrameInBlock) )
                {// read from buffer
                    // E.g. block starting at frame 10 with offset 64: frame 12 is at 64 + 2 ×
                    // FrameSize.
                    int loc = RM.SDOffsetFirstFrame + (int)(frameNumber - RM.SDFirstFrameInBlock) * (int)_FrameSize;
                    FramesToRead = checkIIFinReadBuffer(loc);
                    if (FramesToRead == FC_OK)
                    {
                        FramesToRead = 1;
                        if (Cmd == CubeSdCard.SDcommands.CMD_READ_FRAME)
                            Marshal.Copy(SDReadBuffer, RM.SDOffsetFirstFrame + (int)(frameNumber - RM.SDFirstFrameInBlock) * (int)_FrameSize, FrameBuffer, (int)_FrameSize);
                    }
                }
                else
                {// read from SD
                    RM.NextFrameNrToRead = frameNumber;
                    SequenceNdx = 0;
                    while (SequenceNdx < _maxSequences)
                    {
                        if ((RM.NextFrameNrToRead >= MIFdata[SequenceNdx].FirstFrameNrAbs) && (RM.NextFrameNrToRead < (MIFdata[SequenceNdx].FirstFrameNrAbs + MIFdata[SequenceNdx].CntFramesInSequence)))
                            break;
                        SequenceNdx++;
                    }

                    // tmp is the frame's position in reading order within its sequence; it maps to
                    // a physical slot and the run of contiguous frames after it.
                    tmp = RM.NextFrameNrToRead - MIFdata[SequenceNdx].FirstFrameNrAbs;
                    // With 100 frames and ring start 30: position 0 → slot 30 with 70 frames to
                    // the region end; position 75 → slot 5 with 25 left.
                    if (tmp < MIFdata[SequenceNdx].CntFramesOldPart)
                    {// old part of sequence available in Cube          Ticks
                        FrameStartInBlock = (MIFdata[SequenceNdx].startFrameRel + tmp);
                        lastFramePartLen = (Int32)(MIFdata[SequenceNdx].CntFramesInSequence - FrameStartInBlock);
                    }
                    else
                    {// only sequence available now in SD card
                        FrameStartInBlock = (tmp - MIFdata[SequenceNdx].CntFramesOldPart);
                        lastFramePartLen = (Int32)(MIFdata[SequenceNdx].CntFramesNewPart - FrameStartInBlock);
                    }

                    // calculate SD index of first block
                    FrameStartAddressInSD = MIFdata[SequenceNdx].SDAdresseBase + FrameStartInBlock * _FrameSize;
                    // Reads start on a sector boundary: e.g. address 1,000,000 with 512-byte
                    // sectors moves back 64 bytes to 999,936, and 64 becomes SDOffsetFirstFrame.
                    tmp = FrameStartAddressInSD % _SDsectorlen;
                    RM.SDOffsetFirstFrame = (int)tmp;
                    if (tmp > 0)
                        FrameStartAddressInSD -= tmp;

                    // set address to first frame
                    if (fr.Seek(FrameStartAddressInSD) == 0)
                    {
                            // Frames per read = min(MaxFrameCount, buffer capacity, contiguous
                            // run), so one read never crosses the ring's wrap.
                            NumberOfFramesAvailable = MaxFrameCount < _MaxFramesInBuffer ? MaxFrameCount : _MaxFramesInBuffer;

                            FramesToRead = lastFramePartLen < NumberOfFramesAvailable ? lastFramePartLen : NumberOfFramesAvailable;

                            if (Cmd == CubeSdCard.SDcommands.CMD_READ_FRAME)
                            {
                                // Rounded up to whole sectors, e.g. 2 frames of 1,310,720 bytes
                                // plus offset 64 = 2,621,504 → 2,621,952; the two spare sectors in
                                // the buffer absorb this.
                                ReadLength = ((int)(FramesToRead * _FrameSize) + RM.SDOffsetFirstFrame + _SDsectorlen - 1) / _SDsectorlen * _SDsectorlen;
                            }
                            else
                            {
                                // A header read needs only the frame's first sector, which with an
                                // offset may span two sectors.
                                ReadLength = (_SDsectorlen + RM.SDOffsetFirstFrame + _SDsectorlen - 1) / _SDsectorlen * _SDsectorlen;
                            }

                            // Read that many bytes to buffer, must be multiple of sector size !!
                            BytesTransferred = fr.Read(SDReadBuffer, 0, ReadLength);     // read one or more complete frames
                            if (ReadLength != BytesTransferred)
                            {
                                LastErrorText = fr.LastErrorText;
                                return FC_ReadFrameFailed;
                            }

                            // check for corrupted frame in SD read buffer
                            long checkFrame = checkIIFinReadBuffer(RM.SDOffsetFirstFrame);
                                
                            // Only the block's first frame is checked; the others are checked when
                            // served from the cache.
                            if (checkFrame != FC_OK)
                            {
                                FramesToRead = checkFrame;
                            }
                            else
                            {
                                // When the trigger frame lies inside this block, its timestamp
                                // sets the sequence's RefTime.
                                if ((frameNumber <= MIFdata[SequenceNdx].TriggerFrameNrAbs) && (MIFdata[SequenceNdx].TriggerFrameNrAbs <= (frameNumber + FramesToRead - 1)))
                                {
                                    double Ticks = 0;
                                    // 7 ticks bytes start 8 bytes into the frame, little-endian: j
                                    // runs from the top byte down, multiplying by 256 each step;
                                    // e.g. 0x10, 0x01 then zeros give 272 ticks → 272 × 51.52 =
                                    // 14,013.44 µs.
                                    int posTSID =( int)((MIFdata[SequenceNdx].TriggerFrameNrAbs - frameNumber) * _FrameSize + RM.SDOffsetFirstFrame + 8);
                                    for (j = 6; j >=0 ; j--)
                                    {
                                        Ticks *= 256;
                                        Ticks += SDReadBuffer[posTSID + j];
                                    }
                                    MIFdata[SequenceNdx].RefTime = Ticks * _AbsoluteTimerBasis_us;
                                }
                                RM.SDFirstFrameInBlock = RM.NextFrameNrToRead;
                                RM.SDLastFrameInBlock = RM.SDFirstFrameInBlock + FramesToRead - 1;


                                if (Cmd == CubeSdCard.SDcommands.CMD_READ_FRAME)
                                    Marshal.Copy(SDReadBuffer, RM.SDOffsetFirstFrame, FrameBuffer, (int)_FrameSize);
                                else
                                {
                                    // A header read holds only a sector or two, so the cache is
                                    // marked empty to keep frame reads off partial data.
                                    RM.SDFirstFrameInBlock = -1;
                                    RM.SDLastFrameInBlock = -1;
                                }
 
                                RM.NextFrameNrToRead += FramesToRead;
                                // Past the last frame the next number wraps to 0.
                                if (RM.NextFrameNrToRead > _NumberOfFrames)
                                    RM.NextFrameNrToRead = 0;

                                // Reports one frame delivered, however many were buffered.
                                FramesToRead = 1;
                            }
                    }
                    else
                    {
                        FramesToRead = FC_ReadFrameFailed;
                    }
                } 
            }
            else if (Cmd == CubeSdCard.SDcommands.CMD_CLOSE)
            {
                // Repeated CLOSE calls do nothing once SDReadBuffer is null; afterwards
                // FrameBuffer and FramePtr still hold the freed address and must not be used until
                // a new open allocates again.
                if (SDReadBuffer != null)
                {
                    SDReadBuffer = null;
                    Marshal.FreeHGlobal(FrameBuffer);
                    if (fr != null && fr.Close() != 0)
                    {
                        LastErrorText = fr.LastErrorText;
                    }
                    fr = null;
                }
                FramesToRead = 0;
            }
            return FramesToRead;
        }
    }
}
