using System;

namespace SudarHost
{
	public static class ArrayExtension
	{
		/// <summary>
		/// Copies length elements from index into a new array.
		/// </summary>
		public static T[] SubArray<T>(this T[] data, int index, int length)
		{
			T[] result = new T[length];
			Array.Copy(data, index, result, 0, length);
			return result;
		}
	}
}
