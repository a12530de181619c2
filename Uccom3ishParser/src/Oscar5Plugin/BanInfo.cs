/*
 * Data holder: a screen name plus IsKick and IsClear flags.
 */
using SimpleAutoban;

namespace Oscar5Plugin
{
	internal class BanInfo
	{

		public string ScreenName;
		public bool IsKick;
		public bool IsClear;
		
	}

}
