/*
 * Declares logging verbosity levels, numbered 0 to 3, and reasons for leaving a chat.
 */
using System.Resources;
using System.Windows.Forms;
namespace LighthouseShared
{
	public enum LogLevel{Minimal=0,Normal=1,Extra=2,Everything=3}
	public enum LeaveReason{None,Banned,ChatClosed}
}
