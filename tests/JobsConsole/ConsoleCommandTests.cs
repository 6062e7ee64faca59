/*
 * Checks the lc_* console commands through whole sessions: each test hands Host.Run a list of
 * console lines and asserts on the single text it returns. Most tests call a command bare, then
 * with each subcommand, and finally with "bogus". That way the status replies, the state changes
 * and the usage line are all checked in one run. Order matters inside a run, because later lines
 * see the state left by earlier ones, such as a companion made by lc_spawn or diagnostics turned
 * on.
 */
using System.IO;
using Altarex.Valheim.LivingCompanion.Tests.Start;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.JobsConsole
{
    // The console commands (lc_*), each run through the host's start as a player types them.
    public class ConsoleCommandTests
    {
        [Fact]
        public void SpawnMakesOneCompanion()
        {
            // The second lc_spawn comes after the first companion exists, so it must be refused
            // rather than make a copy.
            string text = Host.Run("lc_spawn", "frames 60", "lc_spawn");
            Assert.Contains("appeared with an empty inventory", text);
            Assert.Contains("A second copy was not created", text);
        }

        [Fact]
        public void ReloadLanguageReadsTheOwnersTranslation()
        {
            // The translation is written into a LivingCompanion folder under the host's config
            // folder before the run, so lc_reload_language has a file to read.
            string folder = Path.Combine(Host.ConfigFolder, "LivingCompanion");
            Host.Config("");
            Directory.CreateDirectory(folder);
            // The file holds a single entry, which is why the reply must count 1 phrase. Its key
            // is the one lc_respawn now prints when nothing waits, so the custom wording has to
            // show up in the text.
            File.WriteAllText(Path.Combine(folder, "translation.en.json"),
                "{\"schema\":1,\"language\":\"en\",\"entries\":[{\"key\":\"soul.console.none\",\"value\":\"Nobody waits to come back.\"}]}");
            string text = Host.Run("lc_spawn", "lc_reload_language", "lc_respawn now");
            Assert.Contains("1 phrase(s)", text);
            Assert.Contains("Nobody waits to come back.", text);
        }

        [Fact]
        public void Debug()
        {
            // Status is read after 200 frames with diagnostics on and one companion spawned, so it
            // reports one tracked companion. The config and bogus calls come after diagnostics are
            // turned off.
            string text = Host.Run("lc_debug", "lc_debug on", "lc_spawn", "frames 200", "lc_debug status", "lc_debug off", "lc_debug config", "lc_debug bogus");
            Assert.Contains("diagnostics disabled", text);
            Assert.Contains("tracked=1/8", text);
            Assert.Contains("Usage: lc_debug", text);
        }

        [Fact]
        public void DumpPrintsTheJournal()
        {
            string text = Host.Run("lc_debug on", "lc_spawn", "frames 200", "lc_dump", "lc_dump bogus");
            // The HP line has to appear twice. The second IndexOf starts one past the first match,
            // so a single occurrence returns -1 and fails, and first > 0 rules out a missing line.
            int first = text.IndexOf("HP=100.0/100.0");
            Assert.True(first > 0 && text.IndexOf("HP=100.0/100.0", first + 1) > first, text);
            Assert.Contains("LC_DIAG npc#1", text);
        }

        [Fact]
        public void PerfMeasures()
        {
            // Measurement runs for 200 frames, so status must count Exec n=200 and reset must
            // bring it to n=0. The bare lc_perf before on gives the disabled reply.
            string text = Host.Run("lc_spawn", "lc_perf", "lc_perf on", "frames 200", "lc_perf status", "lc_perf reset", "lc_perf bogus");
            Assert.Contains("disabled", text);
            Assert.Contains("Exec n=200", text);
            Assert.Contains("Exec n=0", text);
            Assert.Contains("Usage: lc_perf", text);
        }

        [Fact]
        public void SitStatus()
        {
            string text = Host.Run("lc_spawn", "lc_sit status", "lc_sit bogus");
            Assert.Contains("mode Follow): sit Rest/Standing", text);
            Assert.Contains("Sit settings:", text);
        }

        [Fact]
        public void CommandersShowTheGuestsRight()
        {
            // The guests right is read before and after the spoken permission, so the text must
            // hold both the closed and the allowed state.
            string text = Host.Run("lc_spawn", "lc_commanders", Host.Open, Host.Say("allow guests to talk"), "lc_commanders status", "lc_commanders bogus");
            Assert.Contains("guests closed", text);
            Assert.Contains("guests allowed", text);
        }

        [Fact]
        public void AcceptWithNoOffer()
        {
            string text = Host.Run("lc_spawn", "frames 60", "look", "lc_accept_npc", "lc_accept_npc bogus");
            // With no offer, both the plain and the bogus call must print the refusal, which is
            // why the message is searched for twice.
            int first = text.IndexOf("There is no transfer offer");
            Assert.True(first > 0 && text.IndexOf("There is no transfer offer", first + 1) > first, text);
        }

        [Fact]
        public void NameIsCleanedAndCut()
        {
            // "Ulf!! the-Bold" must come back as "Ulf the-Bold": the exclamation marks go and the
            // hyphen stays. The long name must end after "Named", and the trailing newline in the
            // check proves "Warrior" was cut. The bare lc_name prints the stored name.
            string text = Host.Run("lc_spawn", "lc_name Ulf!! the-Bold", "lc_name Olaf the Very Long Named Warrior", "lc_name");
            Assert.Contains("Ulf the-Bold", text);
            Assert.Contains("name: Olaf the Very Long Named\n", text);
        }

        [Fact]
        public void FishWhenNotFishing()
        {
            string text = Host.Run("lc_spawn", "look", "lc_fish", "lc_fish probe", "lc_fish release", "lc_fish bogus");
            Assert.Contains("not fishing now", text);
            Assert.Contains("feature off", text);
            Assert.Contains("No fishing record", text);
            Assert.Contains("Usage: lc_fish", text);
        }

        [Fact]
        public void RespawnChoices()
        {
            // off is set before status, so status shows the commander's choice as off while the
            // setting reads on. now, with no dead companion, must report that no respawn waits.
            string text = Host.Run("lc_spawn", "lc_respawn", "lc_respawn off", "lc_respawn status", "lc_respawn auto", "lc_respawn now", "lc_respawn release confirm", "lc_respawn bogus");
            Assert.Contains("setting: on", text);
            Assert.Contains("choice: off", text);
            Assert.Contains("no respawn waiting", text);
            Assert.Contains("lc_respawn [status|now", text);
        }

        [Fact]
        public void AutoworkStatusAndForget()
        {
            string text = Host.Run("lc_spawn", "lc_autowork", "lc_autowork forget", "lc_autowork bogus");
            Assert.Contains("economy autonomy no", text);
            Assert.Contains("the back-off is cleared", text);
            Assert.Contains("Usage: lc_autowork", text);
        }

        [Fact]
        public void WhyRescan()
        {
            // frames 60 comes between the spawn and lc_why rescan, and the state line must then
            // read Following you.
            string text = Host.Run("lc_spawn", "frames 60", "lc_why rescan", "lc_why bogus");
            Assert.Contains("Following you", text);
            Assert.Contains("What is wrong", text);
            Assert.Contains("Usage: lc_why", text);
        }

        [Fact]
        public void FarmManageWithNoGarden()
        {
            string text = Host.Run("lc_spawn", "look", "lc_farm_manage", "lc_farm_manage markers", "lc_farm_manage stop", "lc_farm_manage bogus");
            Assert.Contains("I have no garden", text);
            Assert.Contains("disabled", text);
            Assert.Contains("stopped", text);
        }

        [Fact]
        public void CollectWithNothingReady()
        {
            // The first lc_collect runs before lc_spawn, so it must report that there is no
            // companion. The later calls see a companion with no targets and no hungry tame.
            string text = Host.Run("lc_collect", "lc_spawn", "lc_collect", "lc_collect start", "lc_collect feed", "lc_collect cancel", "lc_collect bogus");
            Assert.Contains("No companion", text);
            Assert.Contains("targets 0", text);
            Assert.Contains("no hungry tame", text);
            Assert.Contains("Usage: lc_collect", text);
        }

        [Fact]
        public void ActiveWorldKillSwitch()
        {
            // The kill switch is turned on, checked and resumed in that order, while the first
            // bare call reports no fault.
            string text = Host.Run("lc_spawn", "lc_activeworld", "lc_activeworld kill", "lc_activeworld status", "lc_activeworld resume", "lc_activeworld bogus");
            Assert.Contains("no fault", text);
            Assert.Contains("kill switch ON", text);
            Assert.Contains("Usage: lc_activeworld", text);
        }
    }
}
