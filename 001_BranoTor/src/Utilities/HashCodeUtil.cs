using System;

namespace BranoTor.Utilities
{
/**
	 *  Collected methods which allow easy implementation of <code>hashCode</code>.
	 * 
	 * Example use case :
	 *<PRE>
	 *public int hashCode(){
	 *  int result = HashCodeUtil.SEED;
	 *  //collect the contributions of various fields
	 *  result = HashCodeUtil.hash(result, fPrimitive);
	 *  result = HashCodeUtil.hash(result, fObject);
	 *  result = HashCodeUtil.hash(result, fArray);
	 *  return result;
	 *}
	 *</PRE>
	 */
	internal class HashCodeUtil
	{
		/**
		 * An initial value for a <code>hashCode</code>, to which is added contributions
		 * from fields. Using a non-zero value decreases collisions of <code>hashCode</code>
		 * values.
		 */
		public const int SEED = 23;

		/**
		 * booleans.
		 */
		public static int hash(int aSeed, bool aBoolean)
		{
			// Every overload folds in its value as 37 * seed + value, which wraps on overflow
			// unless checked arithmetic is on. True adds 1 and false adds 0, so hash(23, true) =
			// 852.
			return FirstTerm(aSeed) + (aBoolean ? 1 : 0);
		}

		/**
		 * chars.
		 */
		public static int hash(int aSeed, char aChar)
		{
			return FirstTerm(aSeed) + aChar;
		}

		/**
		 * ints.
		 */
		public static int hash(int aSeed, int aInt)
		{
			/*
			 * Implementation Note
			 * Note that byte and short are handled by this method.
			 */
			return FirstTerm(aSeed) + aInt;
		}

		/**
		 * longs.
		 */
		public static int hash(int aSeed, long aLong)
		{
			// Folds the high 32 bits into the low 32 before truncating, so both halves affect the
			// result.
			return FirstTerm(aSeed) + (int) (aLong ^ ((aLong >> 32) & 0xffffffff));
		}

		/**
		 * floats.
		 */
		public static int hash(int aSeed, float aFloat)
		{
			// Hashes the bit pattern, so 0.0f and -0.0f give different results.
			return hash(aSeed, BitConverter.ToInt32(BitConverter.GetBytes(aFloat), 0));
		}

		/**
		 * doubles.
		 */
		public static int hash(int aSeed, double aDouble)
		{
			return hash(aSeed, BitConverter.DoubleToInt64Bits(aDouble));
		}

		/**
		 * <code>aObject</code> is a possibly-null object 
		 * field, and possibly an array.
		 * 
		 * If <code>aObject</code> is an array, then each element may be a primitive 
		 * or a possibly-null object.
		 */

		public static int hash(int aSeed, Object aObject)
		{
			int result = aSeed;
			// Null counts like the int 0, so hash(SEED, null) equals hash(SEED, 0) = 851.
			if (aObject == null)
			{
				result = hash(result, 0);
			}
			else if ((isArray(aObject) == false))
			{
				result = hash(result, aObject.GetHashCode());
			}
			else
			{
				Array objectArray = (Array) aObject;
				int length = objectArray.Length;
				for (int idx = 0; idx < length; ++idx)
				{
					Object item = objectArray.GetValue(idx);
					// Skips only an element that is the array itself. Nested arrays are hashed
					// recursively, and an empty array leaves the seed unchanged.
					if (item != aObject)
					{
						result = hash(result, item); // recursive call!
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Multiply oddprime by hashCode)
		/// </summary>
		/// <returns>The term.</returns>
		/// <param name="aSeed">Odd Prime</param>
		private static int FirstTerm(int aSeed)
		{
			return HashCodeUtil.kOddPrimeNumber * aSeed;
		}

		private const int kOddPrimeNumber = 37;

		/// <summary>
		/// is typeof(Object)
		/// </summary>
		/// <returns><c>true</c>, if array was ised, <c>false</c> otherwise.</returns>
		/// <param name="aObject">A object.</param>
		private static Boolean isArray(Object aObject)
		{
			return aObject is Array;
		}
	}
}
