// Reads a Cube SD card with ClassLibrarySD: opens it, prints what it tells, reads the frames whose numbers
// are given on the command line, and closes it.
using System;
using System.Runtime.InteropServices;
using ClassLibrarySD;

class Program
{
    static int Main(string[] args)
    {
        CubeSdCard card = new CubeSdCard();
        // Only a positive result counts as an open card. The tests show it is the frame count,
        // while a failure comes back negative with its text in LastErrorText.
        int result = card.CubeSdCardReader(CubeSdCard.CubeSdCardReaderCommands.CMD_OPEN, 0, 0);
        if (result <= 0)
        {
            Console.WriteLine($"CMD_OPEN: {result} {card.LastErrorText}");
            return 1;
        }

        Console.WriteLine($"CubeType: {card.CubeType}");
        Console.WriteLine($"Frame: {card.FrameWidth} x {card.FrameHeight}");
        Console.WriteLine($"FrameRate: {card.FrameRate}");
        Console.WriteLine($"Gain: {card.Gain}");
        Console.WriteLine($"ColorMode: {card.ColorMode}");
        Console.WriteLine($"CompressionMode: {card.CompressionMode}");
        Console.WriteLine($"IrigBEnabled: {card.IrigBEnabled}");
        Console.WriteLine($"AbsoluteTimerBasis_us: {card.AbsoluteTimerBasis_us}");
        Console.WriteLine($"NumberOfSequences: {card.NumberOfSequences}");
        Console.WriteLine($"NumberOfFrames: {card.NumberOfFrames}");
        Console.WriteLine($"NumberOfFramesMax: {card.NumberOfFramesMax}");

        ExportInformation export = new ExportInformation();
        export.model = card.CubeType;
        export.sizeX = (int)card.FrameWidth;
        export.sizeY = (int)card.FrameHeight;
        export.frameRate = card.FrameRate;
        export.timerBasis = card.AbsoluteTimerBasis_us;
        export.numberOfSequences = card.NumberOfSequences;
        // Sequences are indexed from 0 but printed from 1. Their first and trigger frames are
        // absolute card frame numbers, the same numbering CMD_READ_FRAME takes.
        for (int seq = 0; seq < export.numberOfSequences; seq++)
        {
            export.firstFrameInSequence[seq] = (int)card.SDSequenceInfo[seq].FirstFrameNrAbs;
            export.numberOfFramesInSequence[seq] = (int)card.GetFrameCountInSequence(seq);
            export.triggerOnFrameInSequence[seq] = (int)card.GetTriggerFrameNrAbsInSequence(seq);
            Console.WriteLine($"Sequence {seq + 1}: first frame {export.firstFrameInSequence[seq]}, {export.numberOfFramesInSequence[seq]} frames, " +
                $"trigger on frame {export.triggerOnFrameInSequence[seq]}, reference time {card.GetReftimeInSequence(seq)} us");
        }

        // Twenty bytes cover the image marker and the timer, plus the frame number at bytes 16 to
        // 19 on images written by CardImageWriter.
        byte[] firstBytes = new byte[20];
        foreach (string arg in args)
        {
            // long.Parse throws on an argument that is not a number, which ends the program before
            // CMD_CLOSE.
            long frameNumber = long.Parse(arg);
            // A result of 1 means the frame is in FrameBuffer. 0 means the number is outside the
            // card's frames, and a negative value is an error.
            result = card.CubeSdCardReader(CubeSdCard.CubeSdCardReaderCommands.CMD_READ_FRAME, frameNumber, 1);
            Console.Write($"Frame {frameNumber}: {result}");
            if (result == 1)
            {
                // FrameBuffer is unmanaged memory, so its first bytes are copied into the managed
                // array before being printed as hex.
                Marshal.Copy(card.FrameBuffer, firstBytes, 0, firstBytes.Length);
                Console.Write($" {BitConverter.ToString(firstBytes)}");
            }
            Console.WriteLine();
        }

        Console.WriteLine($"CMD_CLOSE: {card.CubeSdCardReader(CubeSdCard.CubeSdCardReaderCommands.CMD_CLOSE, 0, 0)}");
        return 0;
    }
}
