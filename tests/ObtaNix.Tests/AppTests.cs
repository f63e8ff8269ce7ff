/*
 * Checks three helpers. Cipher must round-trip text with its password and throw on a wrong
 * password or a changed byte. Utils.GetDateString must build the "start - end | length | day"
 * label. XmlSettings must trim and reorder its program lists and drop expired entries when it
 * loads. The XmlSettings tests point the config folder at a new temporary directory and build each
 * instance by reflection, so no test shares settings with another test or with a real user
 * profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace ObtaNix.Tests
{
    public class CipherTests
    {
        [Fact]
        public void RoundTripsAndFailsWithAnotherPasswordOrDamage()
        {
            // The result is Base64, since the damage step below decodes it back to bytes.
            string text = Cipher.Encrypt("логин user", "enEN1234");
            Assert.Equal("логин user", Cipher.Decrypt(text, "enEN1234"));
            // A wrong password must fail with some CryptographicException subtype rather than
            // return other text.
            Assert.ThrowsAny<CryptographicException>(() => Cipher.Decrypt(text, "other"));
            var damaged = Convert.FromBase64String(text);
            // Flipping the lowest bit of one byte past the start must make decryption throw, so
            // the ciphertext has to be longer than 40 bytes.
            damaged[40] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() => Cipher.Decrypt(Convert.ToBase64String(damaged), "enEN1234"));
        }
    }

    public class UtilsTests
    {
        [Fact]
        public void DateStringGivesTimesLengthAndDay()
        {
            var today = DateTime.Today;
            // 2.5 hours shows as hours plus minutes, and a whole 3 hours shows no minutes part.
            Assert.Equal("20:00 - 22:30  |  2 ч. 30 мин.  |  Сегодня", Utils.GetDateString(today.AddHours(20), today.AddHours(22.5)));
            Assert.Equal("10:00 - 13:00  |  3 ч.  |  Завтра", Utils.GetDateString(today.AddDays(1).AddHours(10), today.AddDays(1).AddHours(13)));
            // A 1.5-hour span yesterday is expected as "90 мин." rather than in hours.
            Assert.Equal("10:00 - 11:30  |  90 мин.  |  Вчера", Utils.GetDateString(today.AddDays(-1).AddHours(10), today.AddDays(-1).AddHours(11.5)));
            // Five days back falls outside today, tomorrow and yesterday, so the label ends with
            // the formatted weekday, day and month of the current culture.
            var other = today.AddDays(-5).AddHours(9);
            Assert.EndsWith("|  " + other.ToString("dddd dd MMMM"), Utils.GetDateString(other, other.AddHours(1)));
        }
    }

    /// <summary>
    /// Each test works on a fresh XmlSettings, kept in a temporary ApplicationData folder that
    /// has no obtanix folder yet, as on a first run.
    /// </summary>
    public class XmlSettingsTests
    {
        static XmlSettingsTests()
        {
            string home = Path.Combine(Path.GetTempPath(), "obtanix-tests-" + Guid.NewGuid().ToString("N"));
            // On .NET under Unix the ApplicationData folder comes from XDG_CONFIG_HOME. Setting it
            // in the static constructor places it before any test here creates an XmlSettings.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(home).FullName);
        }

        private static XmlSettings Fresh()
        {
            // Passing true allows a non-public parameterless constructor, and every call returns a
            // new instance.
            return (XmlSettings)Activator.CreateInstance(typeof(XmlSettings), true);
        }

        /// <summary>
        /// All entries share channel "1", so they differ only by name and start time.
        /// </summary>
        private static XmlSettings.EpgSerialized Epg(string Name, DateTime Start, string RegHours = "24")
        {
            return new XmlSettings.EpgSerialized() { ChannelID = "1", ProgName = Name, ProgStart = Start, RegHours = RegHours };
        }

        [Fact]
        public void MyProgramsRefuseDuplicatesAndDropTheOldestPastTheLimit()
        {
            var settings = Fresh();
            settings.Options.MyPrograms = new List<XmlSettings.EpgSerialized>();
            settings.Options.MY_PROGS_MAX_NUM = 2;
            var start = DateTime.Today;
            Assert.True(settings.AddMyProgram(Epg("a", start)));
            // The same name and start on the same channel is a duplicate, and AddMyProgram reports
            // it with false.
            Assert.False(settings.AddMyProgram(Epg("a", start)));
            settings.AddMyProgram(Epg("b", start));
            settings.AddMyProgram(Epg("c", start));
            settings.AddMyProgram(Epg("d", start));
            // With the limit at 2, adding a, b, c and d leaves three entries, and the oldest, "a",
            // is removed.
            Assert.Equal(new[] { "b", "c", "d" }, settings.Options.MyPrograms.Select(e => e.ProgName));
        }

        [Fact]
        public void LastProgramsMoveARepeatToTheEndAndKeepTheLimit()
        {
            var settings = Fresh();
            settings.Options.LastPrograms = new List<XmlSettings.EpgSerialized>();
            settings.Options.LAST_PROGS_MAX_NUM = 3;
            var start = DateTime.Today;
            foreach (var name in new[] { "a", "b", "c", "a", "d" })
                settings.AddLastProgram(Epg(name, start));
            // Trace: a,b,c gives [a,b,c]; the repeated a moves to the end, giving [b,c,a]; d makes
            // four, so the oldest b goes, leaving [c,a,d].
            Assert.Equal(new[] { "c", "a", "d" }, settings.Options.LastPrograms.Select(e => e.ProgName));
        }

        [Fact]
        public void EntriesPastTheirArchiveAreDroppedAtLoad()
        {
            var settings = Fresh();
            var now = DateTime.Now;
            settings.Options.LastPrograms = new List<XmlSettings.EpgSerialized>()
            {
                Epg("old", now.AddHours(-48)), Epg("recent", now.AddHours(-1)), Epg("kept", now.AddHours(-1000), "0")
            };
            // The first save makes the missing obtanix folder, so the next instance reads the file.
            settings.SaveSettings();
            // "old" began 48 hours ago with a 24-hour archive, so it is dropped. "kept" has
            // RegHours "0" and stays despite being 1000 hours old.
            Assert.Equal(new[] { "recent", "kept" }, Fresh().Options.LastPrograms.Select(e => e.ProgName));
        }
    }
}
