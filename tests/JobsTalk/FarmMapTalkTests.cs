using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsTalk
{
    // The garden, the pens and the map: orders and questions that read the companion's own records.
    public class FarmMapTalkTests
    {
        static string Ask(params string[] phrases)
        {
            var lines = new string[phrases.Length + 1];
            lines[0] = Host.Open;
            for (int i = 0; i < phrases.Length; i++) lines[i + 1] = Host.Say(phrases[i]);
            return Host.Run(lines);
        }

        [Fact]
        public void Garden() => Assert.Contains("I tend a garden here", Ask("tend the garden here"));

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
            string text = Host.Run(Host.Open, Host.Say("feed the animals yourself"), "key Escape\nlc_autowork status");
            Assert.Contains("standing animal feed on", text);
        }

        [Fact]
        public void Travels() => Assert.Contains("Personally explored", Ask("where have you been"));

        [Fact]
        public void GiveMap()
        {
            string text = Ask("give me your map", "give me your map");
            Assert.Contains("Added", text);
            Assert.Contains("No new discoveries", text);
        }

        [Fact]
        public void TakeMap() => Assert.Contains("received", Ask("take my map"));

        [Fact]
        public void ExchangeMaps()
        {
            string text = Ask("exchange maps");
            Assert.Contains("received", text);
            Assert.Contains("Added", text);
        }

        [Fact]
        public void NewAreasOnly()
        {
            string text = Ask("give me only the new discoveries", "give me only the new discoveries");
            Assert.Contains("Added", text);
            Assert.Contains("No new discoveries", text);
        }

        [Fact]
        public void Marking()
        {
            string text = Ask("stop marking the map", "map marker status", "mark the map", "map marker status");
            Assert.Contains("Map marking is off", text);
            Assert.Contains("Nothing is marked", text);
        }

        [Fact]
        public void MarkerStatus() => Assert.Contains("Nothing is marked", Ask("what did you mark on the map"));

        [Fact]
        public void ScoutInRussian()
        {
            string text = Host.Run(Host.Open, Host.Say("сходи на разведку"), "key Escape\nframes 300\nlc_why");
            Assert.Contains("A dry route", text);
            Assert.Contains("State: Scouting the nearest dry area: point", text);
        }

        [Fact]
        public void Survey()
        {
            string text = Host.Run(Host.Open, Host.Say("survey the area within 40 m"), "key Escape\nframes 1500\nlook\nkey E\nframes 2", Host.Say("what did you find"));
            Assert.Contains("Walked in person:", text);
        }

        [Fact]
        public void SurveyReport() => Assert.Contains("radius 40 m", Ask("survey the area within 40 m", "what did you find"));

        [Fact]
        public void SurveyStop()
        {
            string text = Host.Run(Host.Open, Host.Say("survey the area within 40 m"), "key Escape\nframes 300\nlook\nkey E\nframes 2", Host.Say("stop"));
            Assert.Contains("Stopping the survey", text);
        }
    }
}
