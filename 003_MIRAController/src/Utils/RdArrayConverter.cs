using System;

namespace MIRAController.Utils
{
    /// <summary>
    /// Functions to mirror rdDotNet.Common.ArrayConverter.cs
    /// </summary>
    public class RdArrayConverter
    {
        #region Int16

        /// <summary>
        /// Reads the third and fourth byte of every 4-byte record as one Int16, in the host byte
        /// order that BitConverter uses. On a little-endian host, record bytes 00 00 34 12 give
        /// 0x1234.
        /// </summary>
        public static Int16[] GetRoundedInt16ArrayFromByteArray(byte[] byteArray) // Get the data from binary records, divide by 4 (that is why the i is so small)
        {
            // There is one output value per whole 4-byte record, so 12 bytes give 3 values.
            short[] int16ReturnArray = new short[byteArray.Length / 4]; // Get the size, divide by 4 because each record contains four bytes

            // Starting at 2 skips the first half of each record, and i / 4 still maps offsets 2, 6
            // and 10 to indexes 0, 1 and 2.
            for (int i = 2; i < byteArray.Length; i += 4) // The iterator is 4 for the sole reason of retrieving the correct BYTES
            {
                int16ReturnArray[i / 4] = BitConverter.ToInt16(byteArray, i);
            }
            return int16ReturnArray;
        }

        /// <summary>Copies an Int32 array with N values to a byte array four times the size.
        /// Kind of the opposite of GetInt32ArrayFromByteArray</summary>
        public static byte[] GetByteArrayFromInt32Array(Int32[] intArray)
        {
            // Each value takes four bytes in host byte order, so 3 ints give 12 bytes.
            // GetInt32ArrayFromByteArray reads them back on the same host.
            byte[] returnByteArray = new byte[intArray.Length * 4];

            for (int i = 0; i < intArray.Length; i++)
            {
                Array.Copy(BitConverter.GetBytes(intArray[i]), 0, returnByteArray, i * 4, 4);
            }
            return returnByteArray;
        }

        /// <summary>Copies an Int16 array with N values to a byte array double the size.
        /// Kind of the opposite of GetInt16ArrayFromByteArray</summary>
        public static byte[] GetByteArrayFromInt16Array(Int16[] intArray)
        {
            // Each value takes two bytes, so 5 shorts give 10 bytes. GetInt16ArrayFromByteArray
            // reads them back on the same host.
            byte[] returnByteArray = new byte[intArray.Length * 2];
            for (int i = 0; i < intArray.Length; i++)
            {
                Array.Copy(BitConverter.GetBytes(intArray[i]), 0, returnByteArray, i * 2, 2);
            }

            return returnByteArray;
        }

        #endregion Int16

        #region Int32

        /// <summary>Selects a byte array into an Int32 array with all the values in the byte array
        /// (rrr! Endians), rrr! This name is too long!</summary>
        public static Int32[] GetInt32ArrayFromByteArray(byte[] byteArray)
        {
            // A null input yields an empty array rather than an exception.
            if (byteArray == null) { return new Int32[0]; } // prevent nulls, just return 0 length array instead

            Int32[] int32ReturnArray = new Int32[byteArray.Length / 4];
            for (int i = 0; i < byteArray.Length; i += 4)
            {
                int32ReturnArray[i / 4] = BitConverter.ToInt32(byteArray, i);
            }
            return int32ReturnArray;
        }

        #endregion Int32

        #region UInt16

        /// <summary>Selects a byte array into an Int16 array with all the values in the byte array
        /// (rrr! Endians)
        /// rrr! This name is too long!</summary>
        public static Int16[] GetInt16ArrayFromByteArray(byte[] byteArray)//Get the data from binary, convert it from bytes to 16bit ints
        {
            Int16[] int16ReturnArray = new Int16[byteArray.Length / 2];
            for (int i = 0; i < byteArray.Length; i += 2)
            {
                int16ReturnArray[i / 2] = BitConverter.ToInt16(byteArray, i);
            }
            return int16ReturnArray;
        }

        #endregion UInt16

        #region UInt32

        /// <summary>
        /// Uses BitConverter.ToUInt32 (loops through array)
        /// </summary>
        public static UInt32[] GetUInt32ArrayFromByteArray(byte[] byteArray)//Used for 32 bit channels, loop through input array and use bit converter on each 32 bit section of the array
        {
            UInt32[] uInt32ReturnArray = new UInt32[byteArray.Length / 4];
            for (int i = 0; i < byteArray.Length; i += 4)
            {
                uInt32ReturnArray[i / 4] = BitConverter.ToUInt32(byteArray, i);
            }
            return uInt32ReturnArray;
        }

        #endregion UInt32

        #region UInt16 fake 32 bit

        /// <summary>Selects a byte array into a UInt16 array, advances 2 bytes each step.</summary>
        public static UInt16[] GetUInt16ArrayFromByteArray(byte[] byteArray)
        {
            UInt16[] uInt16ReturnArray = new UInt16[byteArray.Length / 2];
            for (int i = 0; i < byteArray.Length; i += 2)
            {
                uInt16ReturnArray[i / 2] = BitConverter.ToUInt16(byteArray, i);
            }
            return uInt16ReturnArray;
        }

        /// <summary>Selects a byte array into an Int16, advances 4 bytes each step. "inexact" as in 'half of the bytes are ignored' =D
        /// fake 32 bit since we only use the first 16 bits in a 32 bit int</summary>
        public static UInt16[] GetUInt16ArrayFrom32IntByteArray(byte[] byteArray)
        {
            // Keeps only the first two bytes of each 4-byte word. On a little-endian host these
            // are the low 16 bits, so 0x00012345 becomes 0x2345.
            UInt16[] uInt16ReturnArray = new UInt16[byteArray.Length / 4];
            for (int i = 0; i < byteArray.Length; i += 4)
            {
                uInt16ReturnArray[i / 4] = BitConverter.ToUInt16(byteArray, i);
            }
            return uInt16ReturnArray;
        }

        #endregion UInt16 fake 32 bit

        #region Inaccurate shit
        /// <summary>Selects a byte array into an Int16, advances 4 bytes each step. "inexact" as in 'half of the bytes are ignored' =D
        /// fake 32 bit since we only use the first 16 bits in a 32 bit int</summary>
        public static short[] GetInexactInt16ArrayFromByteArray(byte[] byteArray) // Get an inaccurate climb amount array from an EDI-type file.
        {
            short[] int16ReturnArray = new short[byteArray.Length / 4]; // Get the size, divide by 4 because each record contains four bytes

            // This reads the same layout as GetRoundedInt16ArrayFromByteArray. The value comes
            // from bytes 2 and 3 of each record, not bytes 0 and 1 as in
            // GetUInt16ArrayFrom32IntByteArray.
            for (int i = 2; i < byteArray.Length; i += 4) // The iterator is 4 for the sole reason of retrieving the correct BYTES
            {
                int16ReturnArray[i / 4] = BitConverter.ToInt16(byteArray, i);
            }
            return int16ReturnArray;
        }
        #endregion inaccurate shit
    }
}
