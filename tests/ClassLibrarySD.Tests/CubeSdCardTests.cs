using System;
using System.IO;
using System.Runtime.InteropServices;
using SdCard;
using Xunit;
using static ClassLibrarySD.CubeSdCard.CubeSdCardReaderCommands;

// CubeSdCard keeps its counts in static fields, and WIN32_DISKDRIVE is process-wide
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClassLibrarySD.Tests
{
    public class CubeSdCardTests : IDisposable
    {
        /// <summary>
        /// The same 32 MiB offset as CardImageWriter's 0x200 * 0x1000 * 16, so Spoil can reach the
        /// header sector and the frames that follow it.
        /// </summary>
        const long HeaderOffset = 32 * 1024 * 1024;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty temporary
        /// file, and Dispose deletes it.
        /// </summary>
        readonly string image = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(image);
        }

        /// <summary>
        /// With a null writer the image already on disk is opened again, as it was left by a
        /// previous open or by Spoil.
        /// </summary>
        CubeSdCard Open(CardImageWriter writer, int expected)
        {
            if (writer != null)
                writer.Write(image);
            Environment.SetEnvironmentVariable("WIN32_DISKDRIVE", image);
            CubeSdCard card = new CubeSdCard();
            // Expected is either the card's frame count, such as 10 for the default two sequences
            // of 5 frames, or a negative error code.
            Assert.Equal(expected, card.CubeSdCardReader(CMD_OPEN, 0, 0));
            return card;
        }

        // the frame number the writer put into the frame's pixel bytes
        static void AssertFrame(CubeSdCard card, long frameNumber, long maxFrameCount = 1)
        {
            Assert.Equal(1, card.CubeSdCardReader(CMD_READ_FRAME, frameNumber, maxFrameCount));
            Assert.Equal(frameNumber, Marshal.ReadInt32(card.FrameBuffer, 16));
        }

        void Spoil(long position, params byte[] bytes)
        {
            using (FileStream file = new FileStream(image, FileMode.Open, FileAccess.Write))
            {
                file.Position = position;
                file.Write(bytes, 0, bytes.Length);
            }
        }

        [Fact]
        public void OpenReturnsFrameCountAndHeaderValues()
        {
            // GainStep 2 gives a gain of 1 + 2 * 0.5 = 2.0, and the default Model 2 gives the
            // Cube7 type.
            CubeSdCard card = Open(new CardImageWriter { Sequences = 1, FramesPerSequence = 7, FrameWidth = 320, FrameHeight = 100, FrameRate = 100000, GainStep = 2 }, 7);

            Assert.Equal(320u, card.FrameWidth);
            Assert.Equal(100u, card.FrameHeight);
            Assert.Equal(100000, card.FrameRate);
            Assert.Equal(2.0, card.Gain);
            Assert.EndsWith(" Cube7", card.CubeType);
        }

        [Fact]
        public void ReadFrameReturnsEachFrameFromCardOrBlock()
        {
            // 480-byte frames: every other block starts inside a sector
            CubeSdCard card = Open(new CardImageWriter { Sequences = 1, FramesPerSequence = 6, FrameWidth = 48, FrameHeight = 10 }, 6);

            for (int frame = 1; frame <= 6; frame++)
                AssertFrame(card, frame, 2);   // frames 2, 4 and 6 come from the block read with the frame before
            // Frame numbers start at 1, so 0 and 7 fall outside this card's 6 frames and both
            // return 0.
            Assert.Equal(0, card.CubeSdCardReader(CMD_READ_FRAME, 0, 1));
            Assert.Equal(0, card.CubeSdCardReader(CMD_READ_FRAME, 7, 1));
        }

        [Fact]
        public void SequenceInfoGivesCountsTriggerFramesAndReferenceTimes()
        {
            CubeSdCard card = Open(new CardImageWriter { Sequences = 2, FramesPerSequence = 5, TriggerOffset = 2 }, 10);

            for (int seq = 0; seq < 2; seq++)
            {
                // Sequence seq holds frames 5 * seq + 1 to 5 * seq + 5, and 2 of them come after
                // the trigger. For seq 1 that makes the trigger frame 10 - 2 = 8, and its
                // reference time is the writer's timer ((1 + 1) << 48) + 8 * 1000 scaled by
                // AbsoluteTimerBasis_us.
                long trigger = 1 + 5 * seq + 5 - 2 - 1;
                Assert.Equal(5, card.GetFrameCountInSequence(seq));
                Assert.Equal(trigger, card.GetTriggerFrameNrAbsInSequence(seq));
                Assert.Equal((double)(((long)(seq + 1) << 48) + trigger * 1000) * card.AbsoluteTimerBasis_us, card.GetReftimeInSequence(seq));
            }
            // Frame 7 is the second frame of the second sequence, so reading it checks that
            // sequence's start offset.
            AssertFrame(card, 7);
        }

        [Fact]
        public void CloseReturnsZeroAndCardOpensAgain()
        {
            CubeSdCard card = Open(new CardImageWriter(), 10);
            AssertFrame(card, 1);

            Assert.Equal(0, card.CubeSdCardReader(CMD_CLOSE, 0, 0));
            // Reopening after CMD_CLOSE reads the same file again and must find the same 10
            // frames.
            card = Open(null, 10);
            AssertFrame(card, 2);
        }

        [Fact]
        public void RingBufferStartsWithOldestFrameAndWrapsToSequenceStart()
        {
            // 2 MiB frames: (2 GiB - 2 live images) / 2 MiB = 1021 frames, the last 3 written at the memory's start
            CubeSdCard card = Open(new CardImageWriter { Sequences = 1, RingBuffer = true, FramesPerSequence = 3, TriggerOffset = 2, FrameWidth = 2048, FrameHeight = 1024 }, 1021);

            AssertFrame(card, 1);
            AssertFrame(card, 1018);    // the memory's last frame
            AssertFrame(card, 1019);    // the memory's first frame
            AssertFrame(card, 1021);
        }

        [Fact]
        public void HeaderPicksCameraTypeLiveSizeAndMemorySize()
        {
            string[] types = { "Cube6", "mini1", "Cube7", "mini2" };
            for (int model = 0; model < 4; model++)
            {
                // the frame counts follow from the write pointers only with the model's own live size and line count
                CubeSdCard card = Open(new CardImageWriter { Model = model }, 10);
                // The camera type comes from the low nibble of the header's GainAndModel byte.
                Assert.EndsWith(" " + types[model], card.CubeType);
                Assert.Equal(64u, card.FrameHeight);
                Assert.Equal(0, card.CubeSdCardReader(CMD_CLOSE, 0, 0));
            }

            // 4 GiB of memory: the second sequence starts 2 GiB into it
            AssertFrame(Open(new CardImageWriter { MemorySize = 0x100000000 }, 10), 6);
        }

        [Fact]
        public void ErrorsOnOpenAndRead()
        {
            // An empty list means no disk drives, so the open fails with -4.
            Environment.SetEnvironmentVariable("WIN32_DISKDRIVE", "");
            Assert.Equal(-4, new CubeSdCard().CubeSdCardReader(CMD_OPEN, 0, 0));

            new CardImageWriter().Write(image);
            // Zeroing byte 1 of the header's image marker makes the card unrecognisable: -4 with
            // this error text.
            Spoil(HeaderOffset + 1, 0);             // no image marker
            Assert.Equal("No Cube frames found in SD card!", Open(null, -4).LastErrorText);

            Spoil(HeaderOffset + 1, 0xFF);          // the marker back, no write pointers
            // The header's first two write pointers, at bytes 32 to 39, are zeroed, giving -9.
            // CMD_CLOSE still returns 0 after that failed open.
            Spoil(HeaderOffset + 32, new byte[8]);
            Assert.Equal(0, Open(null, -9).CubeSdCardReader(CMD_CLOSE, 0, 0));

            new CardImageWriter().Write(image);
            // Frame 2 starts one frame (256 * 64 bytes) after the first frame. Changing its marker
            // leaves the open unchanged but makes reading that frame fail with -8.
            Spoil(HeaderOffset + 512 + 256 * 64, 1);    // frame 2's marker
            Assert.Equal(-8, Open(null, 10).CubeSdCardReader(CMD_READ_FRAME, 2, 1));
        }
    }
}
