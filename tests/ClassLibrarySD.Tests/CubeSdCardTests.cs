using System;
using System.IO;
using System.Runtime.InteropServices;
using ClassLibrarySD;
using SdCard;
using Xunit;
using static ClassLibrarySD.CubeSdCard.CubeSdCardReaderCommands;

// CubeSdCard keeps its counts in static fields, and WIN32_DISKDRIVE is process-wide
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClassLibrarySD.Tests
{
    public class CubeSdCardTests
    {
        [Fact]
        public void Smoke()
        {
            string path = Path.GetTempFileName();
            new CardImageWriter().Write(path);
            Environment.SetEnvironmentVariable("WIN32_DISKDRIVE", path);
            CubeSdCard card = new CubeSdCard();
            Assert.Equal(10, card.CubeSdCardReader(CMD_OPEN, 0, 0));
            Assert.Equal(1, card.CubeSdCardReader(CMD_READ_FRAME, 7, 1));
            Assert.Equal(7, Marshal.ReadInt32(card.FrameBuffer, 16));
            Assert.Equal(0, card.CubeSdCardReader(CMD_CLOSE, 0, 0));
        }
    }
}
