/*
 * Holds secret bytes in unmanaged memory XOR-ed with a random pad of the same size, so the plain
 * bytes exist only between an Unmask and the matching Mask. Every operation that touches the
 * contents unmasks, does its work and masks again in a finally block. Because masking is XOR,
 * Unmask is the same operation as Mask, so calls must stay paired or the buffer is left in the
 * wrong state. Capacity grows in 256-byte steps. Memory is overwritten with random bytes before it
 * is freed, and removed bytes are overwritten the same way. Clipboard text can be captured
 * straight into a buffer, and the clipboard copy is wiped.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.InteropServices.ComTypes;

//- класс для маскирования пароля с закрытием в памяти
//буфер динамически расширяется, должен перезатираться маской случайных чисел при освобождении

namespace GARDELIX.Passwords
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class MaskedBuffer : IDisposable
    {
        /// <summary>
        /// Allocation granule: data and pad are always sized in multiples of this.
        /// </summary>
        private static readonly int PAD_SIZE = 256;
        static RandomNumberGenerator random = RandomNumberGenerator.Create();
        IntPtr data = IntPtr.Zero;
        /// <summary>
        /// Allocated size of both data and pad; dataLength counts how many of those bytes hold
        /// content.
        /// </summary>
        int dataSize = PAD_SIZE;
        int dataLength = 0;
        IntPtr pad = IntPtr.Zero;
        bool disposed = false;

        private static void FillRandom(IntPtr where, int size)
        {
            byte[] buf = new byte[size];
            random.GetBytes(buf);
            for (int i = 0; i < size; i++)
            {
                Marshal.WriteByte(where, i, buf[i]);
            }
        }

        public MaskedBuffer()
        {
            pad = Marshal.AllocHGlobal(dataSize);
            data = Marshal.AllocHGlobal(dataSize);
            // Both blocks start fully random, so the unused tail looks the same as masked content.
            FillRandom(pad, PAD_SIZE);
            FillRandom(data, PAD_SIZE);
        }

        /// <summary>
        /// Copies a zero-terminated native string without its terminator. Expand(1) runs before
        /// each byte, so capacity grows one step at a time; for example, at 256 stored bytes it
        /// becomes ((256 + 1 + 255) / 256) * 256 = 512.
        /// </summary>
        public MaskedBuffer(IntPtr buf)
            : this()
        {
            // The fresh buffer is unmasked so bytes go in as plain values and the whole block is
            // masked once in finally.
            Unmask();
            try
            {
                int i = 0;
                while (true)
                {
                    Expand(1);
                    byte b = Marshal.ReadByte(buf, i);
                    if (b == 0)
                        break;
                    Marshal.WriteByte(data, dataLength, b);
                    i = i + 1;
                    dataLength = dataLength + 1;
                }
            }
            finally
            {
                Mask();
            }
        }

        /// <summary>
        /// Copies exactly len bytes, zeros included, so it suits binary data as well as text.
        /// </summary>
        public MaskedBuffer(IntPtr buf, int len)
            : this()
        {
            Unmask();
            try
            {
                Expand(len);
                for (int i = 0; i < len; i++)
                {
                    Marshal.WriteByte(data, dataLength + i, Marshal.ReadByte(buf, i));
                }
                dataLength = dataLength + len;
            }
            finally
            {
                Mask();
            }

        }

        public void Dispose()
        {
            Dispose(true);
        }
        protected virtual void Dispose(bool disposing)
        {
            // At process exit the random source is gone and the memory goes with the process.
            if (!disposed && !Environment.HasShutdownStarted)
            {
                // Both regions are overwritten with random bytes over their full allocated size
                // before being freed.
                FillRandom(pad, dataSize);
                Marshal.FreeHGlobal(pad);
                FillRandom(data, dataSize);
                Marshal.FreeHGlobal(data);
                pad = IntPtr.Zero;
                data = IntPtr.Zero;
                disposed = true;
            }            
        }
        
        ~MaskedBuffer()
        {
            Dispose(false);
        }

        public void Mask()
        {
            // XOR covers the whole capacity, not just dataLength, so the tail beyond the content
            // is masked and unmasked along with it.
            for (int i = 0; i < dataSize; i++)
            {
                Marshal.WriteByte(data, i, (byte)(Marshal.ReadByte(data, i) ^ Marshal.ReadByte(pad, i)));
            }
        }

        /// <summary>
        /// XOR with the same pad twice gives back the original bytes, so unmasking is simply a
        /// second Mask.
        /// </summary>
        public void Unmask()
        {
            Mask();
        }

        /// <summary>
        /// Callers must have the buffer unmasked: the first dataLength bytes are copied as plain
        /// values, and the new pad and tail are fresh random bytes that the following Mask applies
        /// to.
        /// </summary>
        private void Expand(int len)
        {

            if (dataLength + len > dataSize)
            {
                // Rounds up to the next multiple of 256; for example, dataLength 250 plus len 10
                // gives ((260 + 255) / 256) * 256 = 512.
                int newSize = ((dataLength + len + PAD_SIZE - 1) / PAD_SIZE) * PAD_SIZE;
                IntPtr newData = Marshal.AllocHGlobal(newSize);
                FillRandom(newData, newSize);
                for (int i = 0; i < dataLength; i++)
                {
                    Marshal.WriteByte(newData, i, Marshal.ReadByte(data, i));
                }
                // Old data and pad are overwritten with random bytes before being freed.
                FillRandom(data, dataSize);
                Marshal.FreeHGlobal(data);
                data = newData;
                IntPtr newPad = Marshal.AllocHGlobal(newSize);
                FillRandom(newPad, newSize);
                FillRandom(pad, dataSize);
                Marshal.FreeHGlobal(pad);
                pad = newPad;
                dataSize = newSize;
            }

        }

        public void Append(byte b)
        {
            Unmask();
            try
            {
                Expand(1);
                Marshal.WriteByte(data, dataLength, b);
                dataLength = dataLength + 1;
            }
            finally
            {
                Mask();
            }
        }

        /// <summary>
        /// Appends at most MaxLength bytes from the start of other. Both buffers are unmasked for
        /// the copy and masked again in reverse order.
        /// </summary>
        public void Append(MaskedBuffer other, int MaxLength)
        {
            Unmask();
            try
            {
                other.Unmask();
                try
                {
                    // For example, MaxLength 10 with 4 bytes in other appends 4 bytes.
                    int AppendLen = MaxLength > other.dataLength ? other.dataLength : MaxLength;
                    Expand(AppendLen);
                    for (int i = 0; i < AppendLen; i++)
                    {
                        Marshal.WriteByte(data, dataLength, Marshal.ReadByte(other.data, i));
                        dataLength = dataLength + 1;
                    }
                }
                finally
                {
                    other.Mask();
                }
            }
            finally
            {
                Mask();
            }
        }

        /// <summary>
        /// Removes count bytes from the end. A count of 0, the default, removes everything, and a
        /// count above the length throws. The dropped bytes are overwritten with random values
        /// while the buffer is unmasked.
        /// </summary>
        public void Remove(int count = 0)
        {
            if (count > dataLength)
            {
                throw new Exception("invalid data length");
            }

            if (count == 0)
                count = dataLength;

            if (count > 0)
            {
                Unmask();
                try
                {
                    byte[] buf = new byte[count];
                    random.GetBytes(buf);
                    for (int i = 0; i < count; i++)
                    {
                        Marshal.WriteByte(data, dataLength - count + i, buf[i]);
                    }
                    dataLength -= count;
                }
                finally
                {
                    Mask();
                }
            }
        }

        public bool isEmpty
        {
            get { return dataLength == 0; }
        }

        /// <summary>
        /// Compares lengths first without unmasking, and a null argument gives false; the byte loop
        /// stops at the first difference.
        /// </summary>
        public bool Compare(MaskedBuffer other)
        {
            if (other == null || this.dataLength != other.dataLength) return false;
            Unmask();
            try
            {
                other.Unmask();
                try
                {
                    for (int i = 0; i < dataLength; i++)
                    {
                        if (Marshal.ReadByte(this.data, i) != Marshal.ReadByte(other.data, i))
                            return false;
                    }
                }
                finally
                {
                    other.Mask();
                }
            }
            finally
            {
                Mask();
            }
            return true;
        }

        /// <summary>
        /// The new buffer is filled from the plain bytes while this one is unmasked, and it gets
        /// its own random pad.
        /// </summary>
        public MaskedBuffer Copy()
        {
            MaskedBuffer ret = null;
            Unmask();
            try
            {
                ret = new MaskedBuffer(data, dataLength);
            }
            finally
            {
                Mask();
            }
            return ret;
        }

        /// <summary>
        /// Each byte becomes one char of the same numeric value, so bytes above 127 land in the
        /// U+0080 to U+00FF range rather than being decoded by any code page.
        /// </summary>
        public string CopyText()
        {
            StringBuilder str = new StringBuilder();
            Unmask();
            try
            {
                for (int i = 0; i < dataLength; i++)
                {
                    str.Append((char)Marshal.ReadByte(data, i));
                }
            }
            finally
            {
                Mask();
            }
            return str.ToString();
        }
        /// <summary>
        /// Copies min(destSize, length) bytes and adds no terminator; for example, a 10-byte buffer
        /// copied into a 4-byte destination writes 4 bytes.
        /// </summary>
        public void CopyTo(IntPtr dest, int destSize)
        {
            Unmask();
            try
            {
                for (int i = 0; i < Math.Min(destSize, dataLength); i++)
                {
                    Marshal.WriteByte(dest, i, Marshal.ReadByte(data, i));
                }
            }
            finally
            {
                Mask();
            }
        }

        public int Length()
        {
            return dataLength;
        }

        /// <summary>
        /// Returns null when the clipboard cannot be opened, has no CF_TEXT data or gives a null
        /// handle. Otherwise the text is read up to its zero terminator, and that many clipboard
        /// bytes are overwritten with random values before the memory is unlocked.
        /// </summary>
        public static MaskedBuffer CaptureClipboard()
        {
            IntPtr ptr = IntPtr.Zero;
            MaskedBuffer buffer = null;
            if (GARDELIX.Forms.WindowsAPI.OpenClipboard(IntPtr.Zero))
            {
                if (GARDELIX.Forms.WindowsAPI.IsClipboardFormatAvailable(GARDELIX.Forms.WindowsAPI.CF_TEXT))
                {
                    ptr = GARDELIX.Forms.WindowsAPI.GetClipboardData(GARDELIX.Forms.WindowsAPI.CF_TEXT);
                    if (ptr != IntPtr.Zero)
                    {
                        IntPtr lptr = GARDELIX.Forms.WindowsAPI.GlobalLock(ptr);
                        buffer = new MaskedBuffer(lptr);
                        FillRandom(lptr, buffer.dataLength);
                        GARDELIX.Forms.WindowsAPI.GlobalUnlock(ptr);
                    }
                }
                GARDELIX.Forms.WindowsAPI.CloseClipboard();
            }
            return buffer;
        }

        /// <summary>
        /// Intended for AllocHGlobal blocks: overwrites size bytes with random values, then frees
        /// the block.
        /// </summary>
        public static void Destroy(IntPtr pointer, int size)
        {
            FillRandom(pointer, size);
            Marshal.FreeHGlobal(pointer);
        }
    }
}
