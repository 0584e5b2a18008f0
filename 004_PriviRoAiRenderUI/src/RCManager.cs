/*
 * Implements a byte-stream cipher that keeps a keyed 256-byte permutation and a fixed mask table
 * in RCState. Init builds and shuffles that state from a key, and Crypt then XORs bytes with a
 * keystream drawn from it. Encrypting and decrypting are the same operation, so both sides must
 * call Init with the same key and then process bytes in the same order.
 */
namespace PriviRo.AiRender.UI
{
    /// <summary>
    /// 基于 RC4 变体的字节流加解密工具（附加掩码表，三轮密钥调度）。
    /// </summary>
    internal class RCManager
    {
        #region 内部工具 – ARC4 变体

        public static void Init(ref RCState state, byte[] key, int keyLength)
        {
            state.X = 0;
            state.Y = 0;
            state.Box = new byte[256];
            state.Mask = new byte[256];
            byte[] box = state.Box;
            byte[] mask = state.Mask;
            for (int index = 0; index < 256; index++)
            {
                box[index] = (byte)index;
                // Mask holds the bytes in reverse, e.g. mask[3] = 252, and nothing here changes it
                // after Init.
                mask[index] = (byte)(255 - index);
            }
            int swapIndex = 0;
            int keyIndex = 0;
            byte salt = 0x69;
            for (int round = 0; round < 3; round++)
            {
                for (int index = 0; index < 256; index++)
                {
                    byte current = box[index];
                    // The byte cast wraps swapIndex modulo 256; key needs at least one byte and
                    // keyLength must not exceed key.Length.
                    swapIndex = (byte)(swapIndex + current + key[keyIndex] + salt);
                    byte tmp = box[index];
                    box[index] = box[swapIndex];
                    box[swapIndex] = tmp;
                    if (++keyIndex >= keyLength) keyIndex = 0;
                }
                // Each round reads a different box slot (31, 48, then 65) to change the salt.
                salt ^= box[(round * 17 + 31) % 256];
            }
        }

        /// <summary>
        /// The output array must hold at least length bytes; the method returns length unchanged.
        /// </summary>
        public static int Crypt(ref RCState state, byte[] input, ref byte[] output, int length)
        {
            byte[] box = state.Box;
            byte[] mask = state.Mask;
            byte x = (byte)state.X;
            byte y = (byte)state.Y;
            for (int index = 0; index < length; index++)
            {
                x = (byte)(x + 1);
                byte a = box[x];
                y = (byte)(y + a);
                byte b = box[y];
                byte tmp = box[x];
                box[x] = box[y];
                box[y] = tmp;
                byte extra = mask[a ^ b];
                // a + b is computed as an int, so the modulo keeps the index within 0–255.
                output[index] = (byte)(input[index] ^ box[(a + b) % 256] ^ extra);
            }
            // Writing X and Y back lets a later call continue the same keystream.
            state.X = x;
            state.Y = y;
            return length;
        }

        #endregion

        public struct RCState
        {
            public int X;
            public int Y;
            public byte[] Box;
            public byte[] Mask;
        }
    }
}
