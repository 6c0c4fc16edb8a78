using Xunit;

namespace PeldaRia.Tests
{
    // The switches the installer is started with; a refusal becomes a message and exit code 2.
    public class OptionsTests
    {
        [Fact]
        public void EachSwitchIsRead()
        {
            var o = Options.Parse(new string[0]);
            Assert.True(o.Mode == Mode.Install && !o.SelfTest && o.ManifestSource == Downloads.ManifestUrl);
            o = Options.Parse(new[] { "/update", "Desktop" });
            Assert.True(o.Mode == Mode.Update && o.Product == "desktop");
            o = Options.Parse(new[] { "-UNINSTALL", "tally", "/manifest", "list.json" });
            Assert.True(o.Mode == Mode.Uninstall && o.Product == "tally" && o.ManifestSource == "list.json");
            o = Options.Parse(new[] { "/selftest", "list.json" });
            Assert.True(o.SelfTest && o.SelfTestFile == "list.json");
            // A switch after /selftest is a switch, not the self-test's file.
            o = Options.Parse(new[] { "/selftest", "/manifest", "list.json" });
            Assert.True(o.SelfTest && o.SelfTestFile == null && o.ManifestSource == "list.json");
        }

        [Fact]
        public void BadSwitchesAreRefused()
        {
            Assert.Equal("Tell the installer what to uninstall: desktop or tally.",
                Assert.Throws<SetupException>(() => Options.Parse(new[] { "/uninstall" })).Message);
            // The word after /uninstall is always taken as the product, even another switch.
            Assert.Throws<SetupException>(() => Options.Parse(new[] { "/uninstall", "/selftest" }));
            Assert.StartsWith("Only Bravara for Windows updates itself this way.",
                Assert.Throws<SetupException>(() => Options.Parse(new[] { "/update", "tally" })).Message);
        }
    }
}
