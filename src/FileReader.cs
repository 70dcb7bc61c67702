using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ClassLibrarySD
{
    /// <summary>
    /// Thin wrapper over kernel32 calls for raw reads from a disk device path, with one handle per
    /// instance.
    /// </summary>
    internal class FileReader
    {
        // constants used for api functions
        const uint GENERIC_READ = 0x80000000;
        const uint OPEN_EXISTING = 3;
        const uint FILE_SHARE_READ = 0x1;
        const uint FILE_SHARE_WRITE = 0x2;
        const int INVALID_HANDLE_VALUE = (-1);

        public string LastErrorText;
        public int errorCode;

        private IntPtr handle;
   
        [DllImport("kernel32", SetLastError = true)]
        static extern unsafe IntPtr CreateFile(
            string FileName,        // file to open
            uint DesiredAccess,     // open for reading
            uint ShareMode,         // share for reading
            uint SecurityAttributes, // default security
            uint CreationDisposition, // existing file only
            uint FlagsAndAttributes, // normal file
            int hTemplateFile     // no template
        );

        [DllImport("kernel32", SetLastError = true)]
        static extern unsafe bool ReadFile(
            IntPtr hFile, // handle to file
            void* pBuffer,		    // data buffer
            int NumberOfBytesToRead,// number of bytes to read
            int* pNumberOfBytesRead,// number of bytes read
            int Overlapped          // overlapped buffer
        );

        [DllImport("kernel32", SetLastError = true)]
        static extern unsafe bool SetFilePointerEx(
              IntPtr hFile, // handle to file
              long liDistanceToMove, // bytes to move pointer
              long* lpNewFilePointer, // new file pointer
              uint dwMoveMethod // starting point
        );

        [DllImport("kernel32", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);           // handle to object

        [DllImport("kernel32.dll")]
        private static extern int FormatMessage(int dwFlags, int lpSource, int dwMessageId, int dwLanguageId,
                ref string lpBuffer, int nSize, int Arguments);

        /// <summary>
        /// System text for a Win32 error code, or null when FormatMessage finds none.
        /// </summary>
        public static string GetErrorMessage(int errorCode)
        {
            //string "format message" constants
            const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
            const int FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
            const int FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;

            int maxMessageLength = 255;
            string msgText = "";
            int size = 0;

            int flags = FORMAT_MESSAGE_ALLOCATE_BUFFER |
                        FORMAT_MESSAGE_FROM_SYSTEM |
                        FORMAT_MESSAGE_IGNORE_INSERTS;

            size = FormatMessage(flags, 0, errorCode, 0, ref msgText, maxMessageLength, 0);

            if (size == 0)
                return null;
            else
                return msgText;
        }

        public int Open(string FileName)
        {
            // Read and write sharing lets the device open while other handles on it stay open.
            errorCode = 0;
            //Open the specified file
            handle = CreateFile(
                FileName,       // file to open
                GENERIC_READ,   // open for reading
                FILE_SHARE_READ | FILE_SHARE_WRITE,    // share for reading
                0,              // default security
                OPEN_EXISTING,  // existing file only
                0, // normal file
                0);             // no attr. template

            // CreateFile reports failure as INVALID_HANDLE_VALUE (-1); zero is rejected as well.
            // Returns 0 or the Win32 error code.
            if (handle != IntPtr.Zero && handle != new IntPtr(INVALID_HANDLE_VALUE)) return 0;

            errorCode = Marshal.GetLastWin32Error();
            LastErrorText = GetErrorMessage(errorCode);
            return errorCode;
        }

        /// <summary>
        /// Reads count raw bytes straight into the struct memory, which must hold at least count
        /// bytes. Returns the bytes read, or 0 with errorCode set.
        /// </summary>
        public unsafe int ReadIIF(ImageInformationField* buffer, int index, int count)
        {
            int bytesread = 0;
            errorCode = 0;

            if (!ReadFile(handle, buffer, count, &bytesread, 0))
            {// cannot continue reading
                errorCode = Marshal.GetLastWin32Error();
                LastErrorText = GetErrorMessage(errorCode);
                return 0;
            }

            return bytesread;
        }

        /// <summary>
        /// index is a byte offset into buffer, and index + count must not exceed its length.
        /// Returns the bytes read, or 0 with errorCode and LastErrorText set.
        /// </summary>
        public unsafe int Read(byte[] buffer, int index, int count)
        {
            int bytesread = 0;
            errorCode = 0;

            fixed (byte* p = buffer)
            {
                if (!ReadFile(handle, p + index, count, &bytesread, 0))
                {// cannot continue reading
                    errorCode = Marshal.GetLastWin32Error();
                    LastErrorText = GetErrorMessage(errorCode);
                    return 0;
                }
            }

            return bytesread;
        }

        /// <summary>
        /// Absolute position (move method 0 is FILE_BEGIN). On raw disks it has to be a sector
        /// multiple. Returns 0 or -1.
        /// </summary>
        public unsafe int Seek(long position)
        {
            // move the file position to the specified location
            if (!SetFilePointerEx(handle, position, null, 0))
                return -1;

            return 0;
        }

        /// <summary>
        /// Returns 0 or the Win32 error code.
        /// </summary>
        public int Close()
        {
            bool flag = CloseHandle(handle);
            
            if(flag)
                return 0;

            errorCode = Marshal.GetLastWin32Error();
            LastErrorText = GetErrorMessage(errorCode);

            return errorCode;
        }

    }
}
