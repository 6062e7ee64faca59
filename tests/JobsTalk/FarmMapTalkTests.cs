/*
 * Gives garden, pen and map orders and asks about them, checking the companion's answers. Ask
 * opens the window and says each phrase in a single run, so later answers reflect earlier orders.
 * Scouted first lets the player explore its own map, then sends the companion scouting so that
 * there are areas to exchange.
 */
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsTalk
{
    // The garden, the pens and the map: orders and questions that read the companion's own records.
    public class FarmMapTalkTests
    {
        /// <summary>
        /// The array holds Host.Open at index 0, then one Say line for each phrase, in order.
        /// </summary>
        static string Ask(params string[] phrases)
        {
            var lines = new string[phrases.Length + 1];
            lines[0] = Host.Open;
            for (int i = 0; i < phrases.Length; i++) lines[i + 1] = Host.Say(phrases[i]);
            return Host.Run(lines);
        }

        [Fact]
        public void Garden() => Assert.Contains("I tend a garden here", Ask("tend the garden here"));

        /// <summary>
        /// A garden set just now has no plants yet, so the count starts at 0.
        /// </summary>
        [Fact]
        public void GardenStatus() => Assert.Contains("my plants 0 of", Ask("tend the garden here", "garden status"));

        [Fact]
        public void CloseGarden() => Assert.Contains("I have no garden", Ask("tend the garden here", "close the garden", "garden status"));

        [Fact]
        public void OthersCrops()
        {
            string text = Ask("tend the garden here", "you may pick my crops in the garden", "garden status", "do not pick my crops", "garden status");
            Assert.Contains("Other people's crops: allowed", text);
            Assert.Contains("Other people's crops: not allowed", text);
        }

        [Fact]
        public void PenCap() => Assert.Contains("at most 4 (boars) per pen", Ask("keep at most 4 boars"));

        [Fact]
        public void FeedAlways()
        {
            // The status is read from the host command after the window closes, not from the talk.
            string text = Host.Run(Host.Open, Host.Say("feed the animals yourself"), "key Escape\nlc_autowork status");
            Assert.Contains("standing animal feed on", text);
        }

        [Fact]
        public void Travels() => Assert.Contains("Personally explored", Ask("where have you been"));

        // The player walks alone (the game explores its map around it), then stands by the companion.
        const string PlayerWalks = "tp 400 0\nframes 10\ntp 400 300\nframes 10\ntp 0 0\n";

        // The companion scouts where the player has not been, is called back and talked to.
        static string Scouted(params string[] phrases)
        {
            // The companion takes raspberries, gets permission for trips and scouts for 3000
            // frames. It is then called back, given 1500 frames and the window is reopened before
            // the phrases.
            string lines = PlayerWalks + Host.Open + Host.Say("take my raspberries") + Host.Say("allow autonomous trips") + Host.Say("scout the island")
                + "key Escape\nframes 3000\nkey H\nframes 2\n" + Host.Say("come back") + "frames 1500\nlook\nkey E\nframes 2\n";
            foreach (string phrase in phrases) lines += Host.Say(phrase);
            return Host.Run(lines);
        }

        [Fact]
        public void GiveMap()
        {
            // The second request finds nothing beyond the first, so it reports no new discoveries.
            string text = Scouted("give me your map", "give me your map");
            Assert.Contains("Added", text);
            Assert.Contains("No new discoveries", text);
        }

        /// <summary>
        /// The pattern needs a count of at least 1 with no leading zero.
        /// </summary>
        [Fact]
        public void TakeMap() => Assert.Matches("received [1-9][0-9]* new areas", Host.Run(PlayerWalks + Host.Open + Host.Say("take my map")));

        [Fact]
        public void ExchangeMaps()
        {
            string text = Scouted("exchange maps");
            Assert.Matches("Added [1-9][0-9]* new areas", text);
            Assert.Matches("received [1-9][0-9]* new areas", text);
        }

        [Fact]
        public void NewAreasOnly()
        {
            string text = Scouted("give me only the new discoveries", "give me only the new discoveries");
            Assert.Contains("Added", text);
            Assert.Contains("No new discoveries", text);
        }

        [Fact]
        public void Marking()
        {
            // Marking is turned off and checked, then turned on again; nothing has been marked in
            // between.
            string text = Ask("stop marking the map", "map marker status", "mark the map", "map marker status");
            Assert.Contains("Map marking is off", text);
            Assert.Contains("Nothing is marked", text);
        }

        [Fact]
        public void MarkerStatus() => Assert.Contains("Nothing is marked", Ask("what did you mark on the map"));

        [Fact]
        public void ScoutInRussian()
        {
            // The scouting order is given in Russian, and lc_why after 300 frames shows the route
            // and the state.
            string text = Host.Run(Host.Open, Host.Say("сходи на разведку"), "key Escape\nframes 300\nlc_why");
            Assert.Contains("A dry route", text);
            Assert.Contains("State: Scouting the nearest dry area: point", text);
        }

        [Fact]
        public void Survey()
        {
            // A 40 m survey with 1500 frames to walk it, then the report.
            string text = Host.Run(Host.Open, Host.Say("survey the area within 40 m"), "key Escape\nframes 1500\nlook\nkey E\nframes 2", Host.Say("what did you find"));
            Assert.Contains("Walked in person:", text);
        }

        [Fact]
        public void SurveyReport() => Assert.Contains("radius 40 m", Ask("survey the area within 40 m", "what did you find"));

        [Fact]
        public void SurveyStop()
        {
            // "stop" comes 300 frames into the survey and must end it.
            string text = Host.Run(Host.Open, Host.Say("survey the area within 40 m"), "key Escape\nframes 300\nlook\nkey E\nframes 2", Host.Say("stop"));
            Assert.Contains("Stopping the survey", text);
        }
    }
}
