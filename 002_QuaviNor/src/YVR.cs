/*
 * Declares P/Invoke bindings to two native functions in the library named by dll.
 */
using System.Runtime.InteropServices;

namespace QuaviNor
{
	public class YVR
	{
		[DllImport(dll)]
		public static extern void SetLOWPASS(int lowpass);

		[DllImport(dll)]
		public static extern void VR(byte[] buffer, int size, byte[] buffer2, int flag);

		/// <summary>
		/// If the library cannot be loaded, the first call throws DllNotFoundException.
		/// </summary>
		private const string dll = "YVR.dll";
	}
}
