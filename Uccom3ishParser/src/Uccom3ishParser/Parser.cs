/*
 * Implements a chat command plugin that registers named commands and tracks user records in a
 * dictionary keyed by lowercased, space-stripped screen names. It also keeps a separate list of
 * users currently in the room. Load must run before any handler, because it stores the plugin host
 * that every reply goes through. The join, leave, ban and unban handlers keep the records and the
 * here-list in step. HandleMessage strips HTML from an op's message, matches it against registered
 * commands by prefix, checks the sender's permission list and invokes the callback. All built-in
 * commands share DoCCOM, which switches on the command's Name.
 */
namespace Uccom3ishParser
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.Windows.Forms;
	using System.Text.RegularExpressions;
	
	using LighthouseShared;

	public class Parser : ICCOMPlugin
	{
		private string m_SearchString = "{0}.*";

		/// <summary>
		/// Order matters: HandleMessage picks the first command whose text prefixes the message.
		/// </summary>
		internal List<ICommandInfo> m_Commands;
		private IPluginHost m_PluginHost;
		/// <summary>
		/// User records keyed by normalized screen name; no method here removes an entry, so ban,
		/// op and permission state survive a leave.
		/// </summary>
		private IDictionary<string, IUserInfo> m_Users;
		/// <summary>
		/// Records of users currently in the room, kept by HandleUserJoin and HandleUserLeave; the
		/// partial-name searches in DoCCOM scan only this list.
		/// </summary>
		private IList<IUserInfo> m_UsersHere;

		public IList<ICommandInfo> Commands
		{
			get
			{
				return m_Commands as IList<ICommandInfo>;
			}
		}

		public IDictionary<string, IUserInfo> UserList
		{
			get
			{
				// Returns the live dictionary, so changes made through it affect the parser's own
				// lookups.
				return m_Users;
			}
		}

		// constructor
		public Parser() : base()
		{
			m_Commands = new List<ICommandInfo>();
			m_Users = new Dictionary<string, IUserInfo>();
			m_UsersHere = new List<IUserInfo>();

			// Seed an entry under this key.
			UserInfo ui = new UserInfo();
			// Seeded under a fixed key whose ScreenName matches that key, the same pairing the
			// handlers create.
			ui.m_ScreenName = "buttfuck";
			m_Users.Add("buttfuck", ui as IUserInfo);
		}

		//
		// IPlugin implementation
		//

		public string Name
		{
			get { return "Uccom3ish Parser"; }
		}

		public Version Version
		{
			get { return new Version("0.1"); }
		}

		public string Description
		{
			get { return "Command parser similar to Uccom3's"; }
		}

		//
		// ICCOMPlugin implementation
		//

		// register a command
		public ICommandInfo RegisterCommand(string name, string defaultcommand, string help, IPlugin plugin, CommandCallback callback)
		{
			// Duplicates are not checked: registering the same text twice adds two entries, and
			// the earlier one wins in HandleMessage's prefix search.
			CommandInfo ci = new CommandInfo(name, defaultcommand, help, plugin, callback);
			m_Commands.Add(ci as ICommandInfo);
			return ci as ICommandInfo;
		}
		// remove a command
		public void UnregisterCommand(ICommandInfo commandinfo)
		{
			// Removes the first equal entry only; users' Permissions lists are not touched and may
			// still hold it.
			m_Commands.Remove(commandinfo);
		}
		// remove all commands registered by a specified LH3 plugin
		public void UnregisterCommandsByPlugin(IPlugin plugin)
		{
			// The object casts force reference comparison, so only commands registered with that
			// exact plugin instance are removed.
			m_Commands.RemoveAll(ci => (object)ci.Plugin == (object)plugin);
		}

		public void Load(IPluginHost host)
		{
			// Stored first because every command reply and the UI panel go through the host.
			m_PluginHost = host;

			RegisterCommand("Help", "help", "Usage: {0} [command].\n Displays information about a command. With no argument, lists commands.", this, DoCCOM);
			RegisterCommand("UserInfo", "info", "Usage: {0} [user].\n Displays information about a user. With no argument, displays info about yourself.", this, DoCCOM);

			RegisterCommand("AddOp", "op", "Usage: {0} user.\n Adds a user to the op list and gives them the default permissions.", this, DoCCOM);
			RegisterCommand("RemoveOp", "unop", "Usage: {0} user.\n Removes a user from the op list.", this, DoCCOM);

			RegisterCommand("AddImmune", "imm", "Usage: {0} user.\n Adds a user to the immune list.", this, DoCCOM);
			RegisterCommand("RemoveImmune", "unimm", "Usage: {0} user.\n Removes a user from the immune list.", this, DoCCOM);

			RegisterCommand("Ban", "ban", "Usage: {0} user.\n Bans a user from the chat.", this, DoCCOM);
			RegisterCommand("Unban", "unban", "Usage: {0} user.\n Unbans a user from the chat.", this, DoCCOM);

			RegisterCommand("Kick", "kick", "Usage: {0} user.\n Kicks a user from the chat.", this, DoCCOM);

			RegisterCommand("SetPermissions", "setperms", "Usage: {0} user permissions.\n Sets the permissions of a user. Permissions should be given in a space-delimited list, in the format permission:y/n", this, DoCCOM);

			m_PluginHost.AddUIPanel(new PanelCCOMs(this) as LHPanel);
		}

		public void Unload()
		{
			
		}

		// the actual callback for a command
		private void DoCCOM(ICommandInfo commandinfo, IUserInfo userinfo, string args)
		{
			// Lowercases and removes all spaces, so "Bob Smith" becomes "bobsmith", the dictionary
			// key form; cases that need word boundaries split the raw args instead.
			string normalizedArgs = args.ToLower().Replace(" ", "");

			switch (commandinfo.Name)
			{
				case "Help":
					// With no argument, lists only the caller's own Permissions, each followed by
					// ", "; the Remove below cuts the final separator.
					if (normalizedArgs.Length < 1)
					{
						StringBuilder sb = new StringBuilder();
						foreach (ICommandInfo ci in userinfo.Permissions)
						{
							sb.Append(String.Format("{0}, ", ci.Command));
						}
						sb.Remove(sb.Length - 2, 2);
						m_PluginHost.SendChatMessageByType("Command List", sb.ToString(), true);
					}
					else
					{
						foreach (ICommandInfo ci in userinfo.Permissions)
						{
							// Exact match among the caller's permitted commands only, so a command
							// the caller lacks is reported as not existing.
							if (ci.Command == normalizedArgs)
							{
								// The help text's {0} takes the command text, e.g. with text ban
								// it reads "Usage: ban user."
								m_PluginHost.SendChatMessageByType("Help", String.Format(ci.Help, ci.Command), true);
								return;
							}
						}
						m_PluginHost.SendChatMessageByType("Error", String.Format("Command \"{0}\" does not exist.", normalizedArgs), false);
					}
					break;
				case "UserInfo":
					if (normalizedArgs.Length > 0)
					{
						// find user
						string uiUser = normalizedArgs;
						// Resolves a partial name to the first in-room user whose name contains
						// it, so "bo" becomes "bob" when bob is here; absent users need the full
						// normalized name.
						foreach (IUserInfo ui in m_UsersHere)
						{
							if ((uiUser == ui.ScreenName) || (ui.ScreenName.Contains(uiUser)))
							{
								uiUser = ui.ScreenName;
								break;
							}
						}
						if (m_Users.ContainsKey(uiUser))
						{
							IUserInfo u = m_Users[uiUser];
							if ((u.ScreenName == normalizedArgs) || u.ScreenName.Contains(normalizedArgs))
							{
								// we found the fucker >:)
								StringBuilder sb = new StringBuilder();
								if (u.Here)
								{
									sb.Append("Here, ");
								}
								if (u.Banned)
								{
									// A ban notice names no banner.
									sb.AppendFormat("Banned (by {0}), ", u.BannedBy?.ScreenName);
								}
								if (u.Immune)
								{
									sb.AppendFormat("Immune (by {0}), ", u.ImmunedBy.ScreenName);
								}
								// Permissions are listed only for ops, each command text followed
								// by a space.
								if (u.Op)
								{
									sb.AppendFormat("Op (by {0}), ", u.OppedBy.ScreenName);
									sb.Append("Permissions: ");
									foreach (ICommandInfo ci in u.Permissions)
									{
										sb.AppendFormat("{0} ", ci.Command);
									}
								}
								m_PluginHost.SendChatMessageByType(String.Format("Info {0}", u.ScreenName), sb.ToString(), true);
							}
						}
						else
						{
							m_PluginHost.SendChatMessageByType("Error", String.Format("Unable to view info: user {0} not found", uiUser), false);
						}
					}
					break;
				case "SetPermissions":
					if (normalizedArgs.Length > 0)
					{
						// Splits the lowercased raw args on single spaces: the first token is the
						// target's key, later tokens are command:y or command:n, e.g. "bob ban:y
						// kick:n".
						string[] spArgs = args.ToLower().Split(" ".ToCharArray());
						if (spArgs.Length >= 2)
						{
							if (m_Users.ContainsKey(spArgs[0]))
							{
								// get user
								IUserInfo spUser = m_Users[spArgs[0]];
								// The caller, not the target, must be an op.
								if (userinfo.Op)
								{
									// analyze arguments
									for (int i = 1; i < spArgs.Length; i++)
									{
										string[] cPerm = spArgs[i].Split(":".ToCharArray());
										if (cPerm.Length == 2)
										{
											// find command
											foreach (ICommandInfo ci in m_Commands)
											{
												// Pairs naming an unknown command, or with a value
												// other than y or n, are skipped without a message;
												// only tokens not split into exactly two parts
												// report an error.
												if (ci.Command == cPerm[0])
												{
													if (cPerm[1] == "y")
													{
														try
														{
															// Exceptions from the list change are swallowed, so
															// the remaining pairs are still processed.
															spUser.Permissions.Add(ci);
														}
														catch (Exception) { }
													}
													else if (cPerm[1] == "n")
													{
														try
														{
															spUser.Permissions.Remove(ci);
														}
														catch (Exception) { }
													}
													break;
												}
											}
										}
										else
										{
											m_PluginHost.SendChatMessageByType("Error", "Unable to set permissions: invalid argument format", false);
										}
									}
									// Sent after the loop even when some pairs were skipped or
									// rejected.
									m_PluginHost.SendChatMessageByType("Set Permissions", String.Format("Permissions set for {0}", spUser.ScreenName), false);
								}
								else
								{
									m_PluginHost.SendChatMessageByType("Error", "Unable to set permissions: user is not an op", false);
								}
							}
							else
							{
								m_PluginHost.SendChatMessageByType("Error", "Unable to set permissions: user not found", false);
							}
						}
						else
						{
							m_PluginHost.SendChatMessageByType("Error", "Unable to set permissions: not enough arguments", false);
						}
					}
					break;
				case "RemoveImmune":
					if (normalizedArgs.Length > 0)
					{
						// find user on the chat
						UserInfo friendToBeRemoved = null;
						// Takes the first in-room user who both contains the argument and is
						// immune; non-immune matches are passed over.
						foreach (IUserInfo ui in m_UsersHere)
						{
							if ((ui.ScreenName == normalizedArgs) || (ui.ScreenName.Contains(normalizedArgs)))
							{
								if (ui.Immune)
								{
									friendToBeRemoved = ui as UserInfo;
									break;
								}
							}
						}
						if (friendToBeRemoved == null)
						{
							//check the dictionary
							if (m_Users.ContainsKey(normalizedArgs))
							{
								friendToBeRemoved = m_Users[normalizedArgs] as UserInfo;
							}
						}
						if (friendToBeRemoved != null)
						{
							if (friendToBeRemoved.Immune)
							{
								friendToBeRemoved.m_Immune = false;
								m_PluginHost.SendChatMessageByType("Remove Immune", friendToBeRemoved.ScreenName, false);
								// This break leaves the switch, not just the if.
								break;
							}
							else
							{
								m_PluginHost.SendChatMessageByType("Error", String.Format("Unable to remove immune: {0} is not immune", friendToBeRemoved.ScreenName), false);
							}
						}
					}
					break;
				// inspect the actual command and perform what needs to be done
				case "Ban":
					if (normalizedArgs.Length > 0)
					{
						// Bans every non-immune in-room user whose name contains the argument, so
						// "bo" bans both bob and bobby.
						foreach (IUserInfo ui in m_UsersHere)
						{
							Console.WriteLine("normalized: {0}, screenname: {1}", normalizedArgs, ui.ScreenName);
							if (!ui.Immune)
							{
								if ((ui.ScreenName == normalizedArgs) || (ui.ScreenName.Contains(normalizedArgs)))
								{
									try
									{
										m_PluginHost.SendBan(ui.ScreenName);
									}
									catch (Exception ex)
									{
										m_PluginHost.SendChatMessageByType("Error", String.Format("Unable to ban {0}: {1}", ui.ScreenName, ex.Message), false);
										// The first failed SendBan is reported and ends the loop,
										// leaving later matches unbanned.
										break;
									}
								}
							}
						}
					}
					break;
				default:
					// Any registered command without a case above, such as Kick, lands here.
					m_PluginHost.SendChatMessageByType("Error", "I dunno how to handle that command yet :(", false);
					break;
			}
		}

		//
		// chat message handlers
		//

		// handle a ban
		public void HandleBan(string screenname)
		{
			// Keyed in the normalized form, as HandleUserJoin stores entries.
			screenname = screenname.ToLower().Replace(" ", "");
			// An unknown name gets a new banned record with an empty permission list, so a ban
			// seen before a join is remembered; it is not added to the here-list.
			if (m_Users.ContainsKey(screenname))
			{
				((UserInfo)m_Users[screenname]).m_Banned = true;
			}
			else
			{
				UserInfo ui = new UserInfo();
				ui.m_ScreenName = screenname;
				ui.m_Banned = true;
				ui.m_Permissions = new List<ICommandInfo>();
				m_Users.Add(screenname, ui as IUserInfo);
			}
		}

		// handle an unban
		public void HandleUnban(string screenname)
		{
			screenname = screenname.ToLower().Replace(" ", "");
			// Unknown names are ignored; a known record is kept with only Banned cleared.
			if (m_Users.ContainsKey(screenname))
			{
				((UserInfo)m_Users[screenname]).m_Banned = false;
			}
		}

		// handle a chat message
		public void HandleMessage(string screenname, string message)
		{
			screenname = screenname.ToLower().Replace(" ", "");
			// Skips the plugin's own messages; the comparison is case-sensitive against the
			// client's ScreenName as the host reports it.
			if (!screenname.Equals(m_PluginHost.ClientCCOM.ScreenName))
			{
				if (m_Users.ContainsKey(screenname))
				{
					IUserInfo user = m_Users[screenname];

					// we only care if a user is an op
					if (user.Op)
					{
						// strip html
						message = Regex.Replace(message, "<(.|\\n)*?>", String.Empty);

						// search for the command
						ICommandInfo st = null;
						// No separator is required after the prefix, so "banana" matches a command
						// whose text is "ban".
						foreach (ICommandInfo ci in m_Commands)
						{
							if (message.Length >= ci.Command.Length)
							{
								if (message.Substring(0, ci.Command.Length) == ci.Command)
								{
									// command found
									st = ci;
									break;
								}
							}
						}
						if (st != null)
						{
							Console.WriteLine("command matched");
							// Permission means this exact command object is in the sender's list.
							if (user.Permissions.Contains(st))
							{
								Console.WriteLine("has permission");
								// Arguments are the text after the command with leading spaces
								// trimmed: "ban bob" gives "bob"; the prefix match guarantees
								// IndexOf returns 0.
								string args = message.Substring(message.IndexOf(st.Command) + st.Command.Length).TrimStart(" ".ToCharArray());
								try
								{
									Console.WriteLine("executing callback");
									// Callback exceptions are logged and reported in chat rather
									// than propagating to the host.
									st.Callback(st, user, args);
								}
								catch (Exception ex)
								{
									Console.WriteLine("callback error" + ex.Message + ex.StackTrace);
									m_PluginHost.SendChatMessageByType("Error", String.Format("Exception while executing callback for {0}", st.Command), false);
								}
							}
							else
							{
								m_PluginHost.SendChatMessageByType("Error", String.Format("{0} does not have permission to use {1}", screenname, st.Command), false);
							}
						}
					}
				}
			}
		}

		// handle a user join
		public void HandleUserJoin(string screenname)
		{
			// Looked up in the normalized form that new entries are keyed by.
			screenname = screenname.ToLower().Replace(" ", "");
			// see if we can fetch existing userinfo
			if (m_Users.ContainsKey(screenname))
			{
				((UserInfo)m_Users[screenname]).m_Here = true;
				// Two joins without a leave still list the user once.
				if (!m_UsersHere.Contains(m_Users[screenname]))
					m_UsersHere.Add(m_Users[screenname]);
			}
			else
			{
				// A first join creates the record and puts it on the here-list in one step.
				UserInfo ui = new UserInfo();
				// New entries are keyed by the normalized name, as the existing-user branch above
				// looks it up.
				ui.m_ScreenName = screenname.ToLower().Replace(" ", "");
				ui.m_Here = true;
				// A name seen for the first time is not banned.
				ui.m_Permissions = new List<ICommandInfo>();
				m_Users.Add(ui.ScreenName, ui as IUserInfo);
				m_UsersHere.Add(ui as IUserInfo);
			}
		}

		// handle a user leaving
		public void HandleUserLeave(string screenname)
		{
			// Unknown names are ignored; known users keep their record but leave the here-list.
			screenname = screenname.ToLower().Replace(" ", "");
			// also, see if we can fetch existing userinfo
			if (m_Users.ContainsKey(screenname))
			{
				((UserInfo)m_Users[screenname]).m_Here = false;
				m_UsersHere.Remove(m_Users[screenname]);
			}
		}

		// handle when WE join a room
		public void HandleChatJoin(IChatInfo chatinfo)
		{
		}

		// handle when WE leave a room
		public void HandleChatLeave(IChatInfo chatinfo, LeaveReason reason)
		{
		}
	}
}
