/*
 * Checks that Hash.Key equals SpeechBuilder.GenerateHash for one path with mixed slashes and mixed
 * case.
 */
using audSpeechBuilder;
using rage.ToolLib;

namespace rage.Tests
{
    public class HashTests
    {
        [Fact]
        public void KeyIsSpeechBuildersHash()
        {
            const string text = "Sfx\\Weapons/PISTOL_Fire";

            Assert.Equal(SpeechBuilder.GenerateHash(text), new Hash { Value = text }.Key);
        }
    }
}
