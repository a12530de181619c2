using System.Threading;
using Xunit;

namespace Lighthouse.Tests
{
    /// <summary>
    /// Voteban: an op turns it on, and a majority of the room votes a user out. Votes count only
    /// from a minute in the room, so the test waits that long.
    /// </summary>
    public class VotebanTests
    {
        [Fact]
        public void AMajorityVotesAUserOut()
        {
            using (var bot = new Bot().Start())
            {
                bot.Op("voter1", true);
                bot.Join("voter2");
                bot.Join("target");

                bot.Say("voter1", "votebanenabled");
                bot.Hears("Voteban » Enabled");
                Thread.Sleep(6 * 1000);
                bot.Say("voter1", "voteban target");
                bot.Hears("Error » voter1 has not been in the chat long enough to use voteban");

                Thread.Sleep(70 * 1000);
                bot.Say("voter1", "voteban target");
                bot.Hears("Voteban » 3 votes will be required to ban target");
                bot.Say("voter2", "Vote Ban Target");
                bot.Mark();
                bot.Host.ClientOwner.ChatMessage(bot.Host.ChatInfoOwner, "voteban target");
                bot.Hears("Sorry, target, you have been voted off the island");
                bot.Prints(bot.Owner + " bans target");

                bot.Say("voter1", "votebanenabled");
                bot.Hears("Voteban » Disabled");
            }
        }
    }
}
