/// <summary>
/// XORs data with a keystream drawn from a key-shuffled 256-byte permutation. Initialize must run
/// first, and Transform saves both indices back into the state so that later calls continue one
/// stream.
/// </summary>
internal class StreamCipher
{
	public struct CipherState
	{
		public int First;

		public int Second;

		public byte[] Permutation;

		public byte[] Mask;
	}

	public static void Initialize(ref CipherState state, byte[] key, int keyLength)
	{
		state.First = 0;
		state.Second = 0;
		state.Permutation = new byte[256];
		state.Mask = new byte[256];
		byte[] permutation = state.Permutation;
		byte[] mask = state.Mask;
		for (int i = 0; i < 256; i++)
		{
			permutation[i] = (byte)i;
			mask[i] = (byte)(255 - i);
		}
		int j = 0;
		int keyIndex = 0;
		byte salt = 0x69;
		for (int round = 0; round < 3; round++)
		{
			for (int i = 0; i < 256; i++)
			{
				byte current = permutation[i];
				// The byte cast wraps j into 0..255, and the key index cycles through the first
				// keyLength key bytes.
				j = (byte)(j + current + key[keyIndex] + salt);
				byte swap = permutation[i];
				permutation[i] = permutation[j];
				permutation[j] = swap;
				if (++keyIndex >= keyLength)
				{
					keyIndex = 0;
				}
			}
			salt ^= permutation[(round * 17 + 31) % 256];
		}
	}

	public static int Transform(ref CipherState state, byte[] input, ref byte[] output, int length)
	{
		byte[] permutation = state.Permutation;
		byte[] mask = state.Mask;
		byte i = (byte)state.First;
		byte j = (byte)state.Second;
		for (int n = 0; n < length; n++)
		{
			i = (byte)(i + 1);
			byte a = permutation[i];
			j += a;
			byte b = permutation[j];
			byte swap = permutation[i];
			permutation[i] = permutation[j];
			permutation[j] = swap;
			// Mask holds 255 - x, so k is the complement of a ^ b; for example, a=3 and b=5 give
			// index 6 and k=249.
			byte k = mask[a ^ b];
			// Only XOR is applied, so a state freshly initialized with the same key turns output
			// back into input.
			output[n] = (byte)(input[n] ^ permutation[(a + b) % 256] ^ k);
		}
		state.First = i;
		state.Second = j;
		return length;
	}
}
