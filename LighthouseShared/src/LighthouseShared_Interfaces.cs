/*
 * Defines the contracts between the plugin host and its plugins. Every plugin implements IPlugin
 * and is given the host and a settings FileStream in Load. The host interface exposes client and
 * chat pairs, the CCOM plugin, UI panels, chat hooks, moderation sends, command registration and
 * logging. Client plugins pair action methods with events of like names, such as ChatBan with
 * OnChatBan and OnChatBanFailed. ICCOMPlugin holds the command and user lists, whose entries are
 * described by ICommandInfo and IUserInfo.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LighthouseShared
{ 
	public interface IPlugin
	{
		string Name { get; }
		Version Version { get; }
		string Description { get; }
		/// <summary>
		/// Hands the plugin the host it will call into and a FileStream for its settings.
		/// </summary>
		void Load(IPluginHost host, FileStream settingsfile);
		void Unload();
		void ShowProperties();
		void SaveSettings();
	}
	
	/// <summary>
	/// Marks a plug-in that is neither a client nor the command parser; the host loads these last.
	/// </summary>
	public interface IGeneralPlugin
	{
	}
	
	/// <summary>
	/// Exposes two client and chat-info pairs, named CCOM and Owner, alongside the CCOM plugin
	/// itself.
	/// </summary>
	public interface IPluginHost 
	{
		IClientPlugin ClientCCOM{ get; }
		IClientPlugin ClientOwner{ get; }
		IChatInfo ChatInfoCCOM{ get; }
		IChatInfo ChatInfoOwner{ get; }
		ICCOMPlugin CCOMPlugin{ get; }
		void AddUIPanel(IPlugin plugin, LHPanel panel);
		void RemoveUIPanel(IPlugin plugin, LHPanel panel);
		/// <summary>
		/// Each Register hook method returns an opaque object handle, and that same handle must be
		/// passed to the matching Unregister method to remove the hook.
		/// </summary>
		object RegisterChatMessageHook(IPlugin plugin, ChatMessageCallback callback);
		void UnregisterChatMessageHook(object handle);
		object RegisterChatUserJoinHook(IPlugin plugin, ChatUserCallback callback);
		void UnregisterChatUserJoinHook(object handle);
		object RegisterChatUserLeaveHook(IPlugin plugin, ChatUserCallback callback);
		void UnregisterChatUserLeaveHook(object handle);
		/// <summary>
		/// The four overloads take a single item or an array, with an optional single flag; the
		/// meaning of type and single is left to the implementation.
		/// </summary>
		void SendChatMessageByType(string type, string[] items);
		void SendChatMessageByType(string type, string item);
		void SendChatMessageByType(string type, string[] items, bool single);
		void SendChatMessageByType(string type, string item, bool single);
		void SendBan(string screenname);
		void SendUnban(string screenname);
		void SendKick(string screenname);
		void SendClose();
		/// <summary>
		/// Has the same signature as ICCOMPlugin.RegisterCommand, and the returned ICommandInfo is
		/// the token to pass to UnregisterCommand.
		/// </summary>
		ICommandInfo RegisterCommand(string name,string defaulttext,string help,IPlugin plugin, CommandCallback callback);
		void UnregisterCommand(ICommandInfo commandinfo);
		void Log(LogLevel loglevel, string message);
	}
	
	public interface IClientPlugin
	{
		//-- Callback events --
		event StatusUpdateHandler OnStatusUpdate;
		event SignOnHandler OnSignedOn;
		event SignOffHandler OnSignedOff;
		event ErrorCodeHandler OnSignOnError;
		event RawPacketHandler OnRawPacket;
		event ChatJoinHandler OnChatJoin;
		event ChatLeaveHandler OnChatLeave;
		event ChatMessageHandler OnChatMessage;
		event ChatUserHandler OnChatOwnerDetect;
		event ChatUserHandler OnChatBan;
		event ChatUserHandler OnChatBanFailed;
		event ChatUserHandler OnChatUnban;
		event ChatUserHandler OnChatUnbanFailed;
		event ChatUserHandler OnChatKick;
		event ChatUserHandler OnChatKickFailed;
		event ChatUserHandler OnChatUserJoin;
		event ChatUserHandler OnChatUserLeave;
		
		//-- Properties --
		bool SignedOn { get; }
		string ScreenName { get; }
		
		//-- Methods --
		void SignOn(string screenname,string password);
		void SignOff();
		/// <summary>
		/// A chat is joined by room name plus exchange number, while later chat calls take an
		/// IChatInfo, which OnChatJoin delivers.
		/// </summary>
		void ChatJoin(string roomname, ushort exchange);
		void ChatLeave(IChatInfo chatinfo);
		/// <summary>
		/// Returns a ulong, the same type as the icbmcookie that ChatMessageHandler receives.
		/// </summary>
		ulong ChatMessage(IChatInfo chatinfo, string message);
		void ChatBan(IChatInfo chatinfo, string screenname);
		void ChatUnban(IChatInfo chatinfo, string screenname);
		void ChatKick(IChatInfo chatinfo, string screenname);
		void ChatClose(IChatInfo chatinfo);
	}
	
	public interface IChatInfo
	{
		//-- Properties --
		string DisplayName { get; }
		string FullName { get; }
		/// <summary>
		/// As a ushort, the length limit can be at most 65535.
		/// </summary>
		ushort MaxMessageLength { get; }
		ushort Instance { get; }
		string Name { get; }
		ushort Exchange { get; }
		string Owner { get; }
		bool OwnershipAquired { get; }
	}
	
	public interface ICCOMPlugin
	{
		IList<ICommandInfo> List_Commands { get; }
		IList<IUserInfo> List_UsersHere { get; }
		/// <summary>
		/// Unlike the three lists, List_Users is a dictionary keyed by string.
		/// </summary>
		IDictionary<string,IUserInfo> List_Users { get; }
		IList<IUserInfo> List_Bans { get; }
		ICommandInfo RegisterCommand(string name,string defaulttext,string help,IPlugin plugin, CommandCallback callback);
		void UnregisterCommand(ICommandInfo commandinfo);
		//-- Functions for lighthouse to call --
		void UnregisterCommandsByPlugin(IPlugin plugin);
		void HandleMessage(string screenname, string message);
		void HandleUserJoin(string screenname);
		void HandleUserLeave(string screenname);
		void HandleChatJoin(IChatInfo chatinfo);
		/// <summary>
		/// Takes one LeaveReason value, whereas ChatLeaveHandler carries separate banned and closed
		/// flags.
		/// </summary>
		void HandleChatLeave(IChatInfo chatinfo, LeaveReason reason);
		void HandleBan(string screenname);
		void HandleBanFailed(string screenname);
		void HandleUnban(string screenname);
		void HandleUnbanFailed(string screenname);
		void HandleKick(string screenname);
		void HandleKickFailed(string screenname);
	}
	
	public interface IUserInfo
	{
		/// <summary>
		/// Each status flag, including the L-prefixed ones, has a companion string ending in By.
		/// </summary>
		string ScreenName { get; }
		bool Op { get; }
		string OppedBy { get; }
		bool Immune { get; }
		string ImmunedBy { get; }
		bool Here { get; }
		bool Banned { get; }
		string BannedBy { get; }
		bool LOp { get; }
		string LOppedBy { get; }
		bool LImmune { get; }
		string LImmunedBy { get; }
		bool LBanned { get; }
		string LBannedBy { get; }
		/// <summary>
		/// Holds ICommandInfo objects, so a user's permissions refer to registered commands.
		/// </summary>
		ICollection<ICommandInfo> Permissions { get; }
	}
	
	public interface ICommandInfo
	{
		string Name { get; }
		/// <summary>
		/// Command and Enabled are the only settable members, so the command text and enabled state
		/// can change after registration while Name, Help, Callback and Plugin cannot be set.
		/// </summary>
		string Command { get; set; }
		string Help { get; }
		/// <summary>
		/// The callback receives this ICommandInfo, the invoking IUserInfo and the argument string.
		/// </summary>
		CommandCallback Callback { get; }
		IPlugin Plugin { get; }
		bool Enabled { get; set; }
	}
}
