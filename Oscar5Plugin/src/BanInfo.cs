/*
 * Pairs a chat room with a screen name and a kick flag.
 */
namespace Oscar5Plugin
{
    internal class BanInfo
    {
        public ChatInfo ChatInfo;

        public string ScreenName;
        public bool IsKick;
        
    }
}
