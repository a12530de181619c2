/*
 * Declares the delegate types for client-plugin events, for host chat hooks and for command
 * callbacks. Every event delegate takes the raising IClientPlugin as its sender, while the hook
 * delegates return bool and take their text by ref.
 */
namespace LighthouseShared
{
	public delegate bool RawPacketHandler(IClientPlugin sender,byte[] packet);
	public delegate void StatusUpdateHandler(IClientPlugin sender,string status);
	public delegate void SignOnHandler(IClientPlugin sender);
	public delegate void SignOffHandler(IClientPlugin sender);
	public delegate void ErrorCodeHandler(IClientPlugin sender,int code,string description);
	//-- Chat event delegates --
	public delegate void ChatJoinHandler(IClientPlugin sender,IChatInfo chatinfo);
	/// <summary>
	/// banned and closed are independent bools, so a handler may see both set or neither.
	/// </summary>
	public delegate void ChatLeaveHandler(IClientPlugin sender, IChatInfo chatinfo, bool banned, bool closed);
	public delegate void ChatMessageHandler(IClientPlugin sender, IChatInfo chatinfo, string screenname, ulong icbmcookie, string message);
	public delegate void ChatUserHandler(IClientPlugin sender, IChatInfo chatinfo, string screenname);
	//-- Chat hook delegates --
	public delegate bool ChatMessageCallback(IChatInfo chatinfo, ref string screenname, ref string message);
	/// <summary>
	/// The screen name is passed by ref, so a hook can replace the value in the caller's variable.
	/// </summary>
	public delegate bool ChatUserCallback(IChatInfo chatinfo, ref string screenname);
	//-- Command handler delegates --
	public delegate void CommandCallback(ICommandInfo commandinfo, IUserInfo userinfo, string args);
}
