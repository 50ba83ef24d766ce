using System;
using System.Text;
using System.IO;

namespace Glycerin
{
    public class AssertionFailedException : Exception
    {
        public AssertionFailedException () { }
        public AssertionFailedException (String message) : base(message) { }
        public AssertionFailedException (String message, Exception innerException) : base (message, innerException) { }
    }
    
    static class Utils
    {
        /// <summary>
        /// This function should only be used in places indicating problems in my code.
        /// </summary>
        /// <param name="statement"></param>
        /// <param name="messageFormat"></param>
        /// <param name="args"></param>
        public static void AssertIDE (bool statement, String messageFormat, params object[] args)
        {
            // Throws InvalidDataException, unlike Assert, so catching one exception type won't
            // catch the other.
            if (!statement)
                throw new InvalidDataException (String.Format (messageFormat, args));
        }
        
        /// <summary>
        /// This should be used for user-facing problems (e.g. file format errors)
        /// </summary>
        /// <param name="statement"></param>
        /// <param name="messageFormat"></param>
        /// <param name="args"></param>
        public static void Assert(bool statement, String messageFormat, params object[] args)
        {
            if (!statement)
                throw new AssertionFailedException(String.Format(messageFormat, args));
        }
        
        /// <summary>
        /// Every byte must be zero. An empty array always passes.
        /// </summary>
        public static void AssertPadding (byte[] padding, String messageFormat, params object[] args)
        {
            for (int i = 0; i < padding.Length; i++)
                if (padding[i] != 0)
                    throw new InvalidDataException (String.Format (messageFormat, args));
        }
        
        public static void Warning (String messageFormat, params object[] args)
        {
            // messageFormat is used as a composite format, so literal braces in it must be
            // doubled.
            Console.WriteLine (messageFormat, args);
        }
        
        /// <summary>
        /// Red is in bits 0-4, green in 5-9 and blue in 10-14. Each 5-bit channel is scaled to
        /// 0..248, bit 15 is ignored and alpha is always 0xFF. 0x001F gives 0xFFF80000.
        /// </summary>
        public static int Bgr2Argb (ushort bgr)
        {
            int r =  (((bgr >>  0) & 0x1F) << 3);
            int g =  (((bgr >>  5) & 0x1F) << 3);
            int b =  (((bgr >> 10) & 0x1F) << 3);

            return (unchecked((int)0xFF000000)) | (r << 16) | (g << 8) | b;
        }
        
        public static String Read0TerminatedString (BinaryReader reader)
        {
            StringBuilder sb = new StringBuilder ();
            char c;
            while ((c = reader.ReadChar()) != 0)
                sb.Append (c);
            return sb.ToString ();
        }
        
        public static string Read0TerminatedString(BinaryReader reader, int maxLength)
        {
            StringBuilder sb = new StringBuilder ();
            char c;
            // When maxLength chars are read first, no terminator is consumed.
            while (sb.Length < maxLength && (c = reader.ReadChar()) != 0)
                sb.Append (c);
            return sb.ToString ();
        }
        
        public static string ReadString (BinaryReader reader, int maxlength)
        {
            StringBuilder sb = new StringBuilder ();
            while (sb.Length < maxlength && reader.PeekChar() != 0)
                sb.Append (reader.ReadChar ());
            // PeekChar leaves the 0 unread, and this skip makes the total advance maxlength,
            // counting one byte per char. "abc" with maxlength 16 skips 13 more.
            reader.BaseStream.Position += maxlength - sb.Length; // skip whole string, even if 0-terminated string is shorter
            return sb.ToString ();
        }
        
        public static float ReadDSF32 (BinaryReader reader)
        {
            uint num = reader.ReadUInt32();
            // This is 20.12 fixed point. The arithmetic shift keeps the sign and the low 12 bits
            // add a positive fraction, so 0x1800 gives 1.5 and 0xFFFFF800 gives -0.5.
            int decimalPart = (int)num & 0xFFF;
            int normalPart  = (int)num >> 12;
        
            float result = normalPart + decimalPart/4096f;
            return result;
        }
        
        // V16 is a 16-bit two's complement number. It has a 4.12 format
        // It is used for values between -8 and 8
        public static float ReadDSV16 (BinaryReader reader)
        {
            ushort num = reader.ReadUInt16();
            return ShortToV16 (num);
        }
        
        public static float ShortToV16 (ushort s)
        {
            int decimalPart = s & 0xFFF;
            // Casting to short first sign-extends the top nibble, so 0xF800 gives -1 + 0.5 = -0.5.
            int normalPart  = (short)s >> 12;
        
            float result = normalPart + decimalPart/4096f;
            return result;
        }
        
        // T16 is a 16-bit two's complement number. It has a 12.4 format.
        // It is used for values between -2048 and 2048.
        public static float ReadDST16 (BinaryReader reader)
        {
            ushort num = reader.ReadUInt16();
            return ShortToT16 (num);
        }

        public static float ShortToT16 (ushort s)
        {
            int decimalPart = s & 0xF;
            // Same scheme with 4 fraction bits: 0xFFF8 gives -1 + 8/16 = -0.5.
            int normalPart  = (short)s >> 4;
        
            float result = normalPart + decimalPart/16f;
            return result;
        }
    }
}
