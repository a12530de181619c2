/*
 * Checks SimpleCCOM's command registry directly, with no server running. A command registered
 * under a word that is already taken comes back disabled. UnregisterCommandsByPlugin frees only
 * the words that were registered with that plug-in as their owner. Nothing is an empty callback,
 * so only the registration itself is under test.
 */
using LighthouseShared;
using Uccom3ishParser;
using Xunit;

namespace Lighthouse.Tests
{
    public class CommandParserTests
    {
        static void Nothing(ICommandInfo command, IUserInfo user, string args) { }

        [Fact]
        public void ACommandWhoseWordIsTakenStartsDisabled()
        {
            var ccom = new SimpleCCOM();
            ICommandInfo first = ccom.RegisterCommand("First", "xword", "", ccom, Nothing);
            ICommandInfo second = ccom.RegisterCommand("Second", "xword", "", ccom, Nothing);
            ICommandInfo third = ccom.RegisterCommand("Third", "xother", "", ccom, Nothing);

            Assert.True(first.Enabled);
            Assert.False(second.Enabled);
            Assert.True(third.Enabled);
        }

        [Fact]
        public void UnregisteringAPluginRemovesOnlyItsCommands()
        {
            var ccom = new SimpleCCOM();
            var other = new TestPlugin.TestPlugin();
            ccom.RegisterCommand("Mine", "xmine", "", ccom, Nothing);
            ccom.RegisterCommand("Theirs", "xtheirs", "", other, Nothing);

            // Only "xtheirs" was registered with other as its owner, and "xmine" stays with ccom.
            ccom.UnregisterCommandsByPlugin(other);

            // The freed word can be taken again; the plug-in's own word is still taken.
            Assert.True(ccom.RegisterCommand("Again", "xtheirs", "", ccom, Nothing).Enabled);
            // Disabled here, which shows that "xmine" is still taken after the unregister.
            Assert.False(ccom.RegisterCommand("Clash", "xmine", "", ccom, Nothing).Enabled);
        }
    }
}
