// Stand-in for the Cube's SD card (a device): writes a card image file in the layout CubeSdCard reads.
// The header sector lies 32 MiB into the card; the frames of sequence s start at
// s * (memory size / sequences) + 32 MiB + 512. Every frame starts with the image marker, its 56-bit
// absolute timer ((s + 1) << 48) + n * 1000 in bytes 8 to 14, and its frame number n on the card (from 1,
// in recording order) as an Int32 in bytes 16 to 19. The file is sparse: only these bytes are written.
using System;
using System.IO;

namespace SdCard
{
    public class CardImageWriter
    {
        public int FrameWidth = 256;            // a multiple of 16
        public int FrameHeight = 64;
        public int Model = 2;                   // low nibble of GainAndModel: 0 Cube6, 1 mini1, 2 Cube7, 3 mini2
        public int GainStep = 1;                // high nibble: gain 1 + step * 0.5
        public int FrameRate = 1000;
        public long MemorySize = 0x80000000;    // 2, 4, 8 or 16 GiB
        public int Sequences = 2;               // 1, 2, 4, 8 or 16
        public int FramesPerSequence = 5;       // with RingBuffer: the frames written after the memory was full
        public int TriggerOffset = 2;           // frames recorded after the trigger
        public bool RingBuffer = false;         // each sequence's memory full, written round past its end

        const long HeaderOffset = 0x200L * 0x1000L * 16L;
        const uint ImageMarker = 0xFF00FF00;

        public void Write(string path)
        {
            long frameSize = (long)FrameWidth * FrameHeight;
            long liveSize = Model < 2 ? 1310720 : 2900160;
            long sequenceSize = MemorySize / Sequences;
            // a full ring buffer holds as many frames as the sequence's memory, less the two live images
            long frames = RingBuffer ? (sequenceSize - 2 * liveSize) / frameSize : FramesPerSequence;

            byte[] header = new byte[512];
            BitConverter.GetBytes(ImageMarker).CopyTo(header, 0);
            header[16] = (byte)((GainStep << 4) | Model);
            BitConverter.GetBytes(FrameRate).CopyTo(header, 17);   // FreeText[0..2]
            uint r1 = (uint)(FrameWidth / 16 - 1) << 8 | (uint)(FrameHeight - 1) << (Model < 2 ? 16 : 15) | (uint)Log2(MemorySize >> 31) << 5;
            if (Sequences > 1)
                r1 |= 0x80000000 | (uint)(Log2(Sequences) - 1) << 28;
            BitConverter.GetBytes(r1).CopyTo(header, 96);
            BitConverter.GetBytes((uint)TriggerOffset << 2).CopyTo(header, 104);

            using (FileStream card = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                card.SetLength(HeaderOffset + 512 + MemorySize);
                byte[] frame = new byte[20];
                BitConverter.GetBytes(ImageMarker).CopyTo(frame, 0);
                for (int s = 0; s < Sequences; s++)
                {
                    // the write end pointer: the Cube memory address after the last frame written, in 16-byte units
                    uint writeEnd = (uint)((sequenceSize * s + 2 * liveSize + FramesPerSequence * frameSize) / 16);
                    BitConverter.GetBytes(RingBuffer ? writeEnd | 0x80000000 : writeEnd).CopyTo(header, 32 + 4 * s);
                    for (long i = 0; i < frames; i++)
                    {
                        // memory index i was recorded as the k-th frame; in a ring buffer the oldest follows the write pointer
                        long k = RingBuffer ? (i - FramesPerSequence + frames) % frames : i;
                        int n = (int)(s * frames + k + 1);
                        BitConverter.GetBytes(((long)(s + 1) << 48) + n * 1000L).CopyTo(frame, 8);
                        BitConverter.GetBytes(n).CopyTo(frame, 16);
                        card.Position = sequenceSize * s + HeaderOffset + 512 + i * frameSize;
                        card.Write(frame, 0, frame.Length);
                    }
                }
                card.Position = HeaderOffset;
                card.Write(header, 0, header.Length);
            }
        }

        static int Log2(long value)
        {
            int log = 0;
            while ((value >>= 1) > 0)
                log++;
            return log;
        }

        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: SdCard <card image file>");
                return;
            }
            CardImageWriter writer = new CardImageWriter();
            writer.Write(args[0]);
            Console.WriteLine($"{args[0]}: {writer.Sequences} sequences of {writer.FramesPerSequence} frames");
        }
    }
}
