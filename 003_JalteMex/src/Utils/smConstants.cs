/*
 * Private window message numbers, offset from WM_USER so they avoid system-defined messages.
 */
namespace JalteMex.Utils
{
	public static class smConstants
	{
		public const int WM_USER = 0x400;
		public const int WM_SHAREDDATAPOINT = WM_USER + 128;
		public const int WM_SHAREDDATARESET = WM_USER + 129;
	}//cls
}//ns
