using System;
using System.Runtime.InteropServices;

namespace ClassLibrarySD
{
    /// <summary>
    /// Image information field as stored in front of each recorded image.
    /// </summary>
    public unsafe struct ImageInformationField
    {
        #region variables from Image Information Field
        /// <summary>
        /// Field order is the stored byte order, so reordering, resizing or inserting a field
        /// shifts every later offset.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 ImageMarker;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 ImageCounter;
        private byte ImageRowStartAddressL;
        // the row start address
        private byte DigitalInput;

        /// <summary>
        /// The absolute timer is split across AbsoluteTimerL, AbsoluteTimerH1 and AbsoluteTimerH2:
        /// 32 + 16 + 8 = 56 bits.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 AbsoluteTimerL;
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 AbsoluteTimerH1;
        private byte AbsoluteTimerH2;
        private byte AnalogInput;
        [MarshalAs(UnmanagedType.U1)]
        public byte GainAndModel;
        /// <summary>
        /// FreeText spans offsets 17 to 27, so IrigB lands on the 4-byte boundary at 28 with no
        /// padding.
        /// </summary>
        public fixed byte FreeText[11];
        public fixed byte IrigB[4];
        /// <summary>
        /// Sixteen 4-byte pointers occupy offsets 32 to 95.
        /// </summary>
        public fixed UInt32 WriteEndPointer[16];
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 R1;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 R2;
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 R3;
        /// <summary>
        /// fixed element Byte: it covers the rest of the first sector
        /// </summary>
        private fixed byte FirstSectorRest[404];
        #endregion
    }
}
