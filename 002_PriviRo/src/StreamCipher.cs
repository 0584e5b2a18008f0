/*
 * Implements a byte-oriented stream cipher with a keyed 256-entry permutation. Initialize fills a
 * CipherState from a key, and Transform then XORs input bytes with a keystream drawn from that
 * state, so the same call both encrypts and decrypts. Transform must follow Initialize, and one
 * state must be used in order, because every call advances the permutation and indices.
 */
using System;

internal class StreamCipher
{
    public struct CipherState
    {
        public Int32 FirstIndex, SecondIndex; 
        public Byte[] Permutation, Mask; 
    }

    /// <summary>
    /// keyLength must be between 1 and key.Length, because the key bytes are read cyclically from
    /// index 0.
    /// </summary>
    public static void Initialize(ref StreamCipher.CipherState state, Byte[] key, Int32 keyLength)
    {
        Int32 position; Byte[] permutation, mask; 
        
        state.FirstIndex = 0;
        state.SecondIndex = 0;
        state.Permutation = new Byte[256];
        state.Mask = new Byte[256];
        permutation = state.Permutation;
        mask = state.Mask;
        
        for (position = 0; position < 256; ++position)
        {
            permutation[position] = (Byte)position;
            // Because 255 - p equals p ^ 255 for a byte, mask[x] is the bitwise complement of x.
            mask[position] = (Byte)(255 - position);
        }
        
        Int32 swapIndex = 0, keyIndex = 0;
        Byte salt = 105;
        
        for (Int32 round = 0; round < 3; ++round)
        {
            for (position = 0; position < 256; ++position)
            {
                // The Byte cast wraps the index into 0..255, e.g. 250 + 10 + 0 + 105 = 365 becomes
                // 109.
                swapIndex = (Byte)(swapIndex + permutation[position] + key[keyIndex] + salt);
                
                Byte swapped = permutation[position];
                permutation[position] = permutation[swapIndex];
                permutation[swapIndex] = swapped;
                
                if (++keyIndex >= keyLength)
                {
                    keyIndex = 0;
                }
            }
            
            // Each round ends by folding one permutation entry into the salt (indices 31, 48, 65),
            // so later rounds mix differently.
            salt ^= permutation[(round * 17 + 31) % 256];
        }
    }

    /// <summary>
    /// The indices are saved back into state, so successive calls continue one keystream. Output
    /// must hold at least length bytes.
    /// </summary>
    public static Int32 Transform(ref StreamCipher.CipherState state, Byte[] input, ref Byte[] output, Int32 length)
    {
        Int32 position; Byte[] permutation, mask; 
        Byte first, second, firstValue, secondValue, swapped;  
        
        permutation = state.Permutation;
        mask = state.Mask;
        first = (Byte)state.FirstIndex;
        second = (Byte)state.SecondIndex;
        
        for (position = 0; position < length; ++position)
        {
            // The Byte type makes first wrap from 255 to 0.
            first = (Byte)(first + (Byte)1); firstValue = permutation[first];
            second += firstValue;
            secondValue = permutation[second];
            
            swapped = permutation[first];
            permutation[first] = permutation[second];
            permutation[second] = swapped;
            
            // The sum is taken mod 256, e.g. 200 + 100 gives entry 44.
            output[position] = (Byte)(input[position] ^ permutation[(firstValue + 
                secondValue) % 256] ^ 
                mask[firstValue ^ secondValue]);
        }
        
        state.FirstIndex = first;
        state.SecondIndex = second;
        return length;
    }
}
