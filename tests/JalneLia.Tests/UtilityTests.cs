/*
 * Tests the helper extensions and small utilities used by the models: culture token replacement,
 * size text, command-line splitting, version reading, nullable conversion, folder copying, file
 * moving, property copying, retry backoff delays, and the baseline and validation rules of an
 * Updates list read from XML. Culture-dependent checks run inside InCulture, which swaps both
 * CurrentCulture and CurrentUICulture and restores them afterwards. File tests work in fresh
 * folders from NewDir, so they never see each other's files.
 */
#pragma warning disable CS0612
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using JalneLia.Models;
using JalneLia.Models.Enums;
using Xunit;

namespace JalneLia.Tests
{
    public class UtilityTests
    {
        private static string NewDir() => Path.Combine(TestEnvironment.Root, "util-" + Guid.NewGuid().ToString("N"));

        private static void InCulture(string i_Culture, Action i_Check)
        {
            // Both cultures are saved as one tuple so the finally can put them back together even
            // when the check throws.
            var saved = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo(i_Culture);
            try { i_Check(); }
            finally { (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = saved; }
        }

        /// <summary>
        /// Token names match in any letter case. ShortName gives "de" for de-DE but the full
        /// "zh-TW" for Traditional Chinese, as the second row expects.
        /// </summary>
        [Theory]
        [InlineData("de-DE", "{Culture.Name}/{culture.shortname}/{CULTURE.LONGNAME}", "de-DE/de/de-DE")]
        [InlineData("zh-TW", "{Culture.ShortName}", "zh-TW")]
        public void DeTokenize_ReplacesCultureTokens(string i_Culture, string i_Text, string i_Expected)
        {
            InCulture(i_Culture, () => Assert.Equal(i_Expected, i_Text.DeTokenize()));
        }

        [Theory]
        [InlineData(1536, "1.5 KB")]
        [InlineData(3L << 50, "3,072.0 TB")]
        public void ToMb_ScalesToTheLargestUnitUpToTb(long i_Size, string i_Expected)
        {
            InCulture("", () => Assert.Equal(i_Expected, i_Size.ToMb()));
        }

        /// <summary>
        /// Quoted sections in either quote style keep their spaces and their quote marks. A doubled
        /// double quote inside a quoted section becomes a single quote. Empty input gives no
        /// arguments, and leading or repeated spaces are dropped.
        /// </summary>
        [Theory]
        [InlineData("a.exe /q /n", "a.exe|/q|/n")]
        [InlineData("\"C:\\Program Files\\a.exe\" /s", "\"C:\\Program Files\\a.exe\"|/s")]
        [InlineData("'say \"hi\" now' x", "'say \"hi\" now'|x")]
        [InlineData("\"a \"\"b\"\" c\" d", "\"a \"b\" c\"|d")]
        [InlineData("", "")]
        [InlineData("  a.exe  /q", "a.exe|/q")]
        public void SplitArguments_KeepsQuotedSectionsTogether(string i_CommandLine, string i_Expected)
        {
            Assert.Equal(i_Expected, string.Join("|", i_CommandLine.SplitArguments()));
        }

        [Theory]
        [InlineData("1,2,3", "1.2.3")]
        [InlineData("abc", null)]
        public void ToVersion_ReadsCommasAsDotsAndRejectsOtherText(string i_Text, string i_Expected)
        {
            // Commas are read as dot separators, so "1,2,3" becomes 1.2.3, while other text throws
            // exactly ArgumentException.
            if (i_Expected == null) Assert.Throws<ArgumentException>(() => i_Text.ToVersion());
            else Assert.Equal(new Version(i_Expected), i_Text.ToVersion());
        }

        [Fact]
        public void ToVersion_PicksTheRequestedFileVersionField()
        {
            var info = FileVersionInfo.GetVersionInfo(typeof(UtilityTests).Assembly.Location);
            // The test assembly's ComputedProduct version is expected to be 1.0.0.0. An undefined
            // field value such as 99 gives an empty Version instead of an error.
            Assert.Equal(new Version(1, 0, 0, 0), info.ToVersion(VersionLocationTypes.ComputedProduct));
            Assert.Equal(new Version(), info.ToVersion((VersionLocationTypes)99));
        }

        [Theory]
        [InlineData("42", 42)]
        [InlineData("4x", null)]
        [InlineData(" ", null)]
        public void ToNullable_GivesNullForBlankOrUnconvertibleText(string i_Text, int? i_Expected)
        {
            // Whitespace-only text counts as blank and gives null, just like text that does not
            // convert.
            Assert.Equal(i_Expected, i_Text.ToNullable<int>());
        }

        [Fact]
        public void CopyFolderTo_CopiesTheTreeAndRefusesToOverwrite()
        {
            var (source, target) = (NewDir(), NewDir());
            Directory.CreateDirectory(Path.Combine(source, "sub", "empty"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");

            source.CopyFolderTo(target);

            Assert.Equal("a", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
            Assert.True(Directory.Exists(Path.Combine(target, "sub", "empty")));
            // A second copy into the now-filled target throws IOException, so existing files are
            // never overwritten.
            Assert.Throws<IOException>(() => source.CopyFolderTo(target));
        }

        [Fact]
        public void MoveFileTo_CreatesTheFolderReplacesTheTargetAndWrapsErrors()
        {
            var dir = NewDir();
            var target = Path.Combine(dir, "new", "t.txt");
            Directory.CreateDirectory(dir);
            // Both files are moved to the same target. The first move also creates the missing
            // "new" folder, and the second replaces the file left by the first.
            foreach (var content in new[] { "first", "second" })
            {
                File.WriteAllText(Path.Combine(dir, content), content);
                Path.Combine(dir, content).MoveFileTo(target);
                Assert.Equal(content, File.ReadAllText(target));
            }

            // Moving a missing file throws a plain Exception whose message names the target and
            // which wraps the FileNotFoundException.
            var error = Assert.Throws<Exception>(() => Path.Combine(dir, "gone").MoveFileTo(target));
            Assert.Contains(target, error.Message);
            Assert.IsType<FileNotFoundException>(error.InnerException);
        }

        private class CopySource
        {
            public string Name { get; set; } = "source";
            public string Kept { get; set; } = "source";
            public string Fixed { get; set; } = "source";
        }

        private class CopyTarget
        {
            public string Name { get; set; }
            public string Kept { get; set; } = "kept";
            /// <summary>
            /// Fixed has no setter, so the copy cannot write it even though its value is null.
            /// </summary>
            public string Fixed => null;
        }

        [Fact]
        public void CopyPropertiesTo_FillsOnlyNullWritableTargetProperties()
        {
            var target = new CopyTarget();

            new CopySource().CopyPropertiesTo(target);

            // Name was null and takes the source value. Kept already had a value and is left as it
            // was. The read-only Fixed stays null.
            Assert.Equal(("source", "kept", null), (target.Name, target.Kept, target.Fixed));
        }

        [Theory]
        [InlineData(3, 8000, 16000)]
        [InlineData(40, 30000, 60000)]
        public void BackoffDelayMs_StaysBetweenHalfTheCapAndTheCap(int i_Attempt, int i_Low, int i_High)
        {
            // Attempt 3 must land in 8000–16000 ms and attempt 40 in 30000–60000 ms. Three hundred
            // samples check that the random part never leaves the range.
            Assert.All(Enumerable.Range(0, 300), i_X => Assert.InRange(RandomTimer.BackoffDelayMs(i_Attempt), i_Low, i_High));
        }

        private static Updates ReadUpdates(string i_Attributes, string i_Updates)
        {
            // Each "file=version" pair becomes one Update element. Splitting on '=' keeps empty
            // sides, so "a.xml=" gives an empty Version and "=1.2" an empty file name.
            var updates = i_Updates.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(i_X => i_X.Split('='))
                .Select(i_X => $"<Update><RemoteDownloadInfoFilename>{i_X[0]}</RemoteDownloadInfoFilename><Version>{i_X[1]}</Version></Update>");
            var xml = $"<Updates {i_Attributes}>{string.Concat(updates)}</Updates>";
            return (Updates)new XmlSerializer(typeof(Updates)).Deserialize(new StringReader(xml));
        }

        [Theory]
        [InlineData("", "1.0.0")]
        [InlineData("BaseLineInfoFilename='b.xml'", "1.1")]
        [InlineData("BaseLineInfoFilename='c.xml'", null)]
        public void BaseLineFullVersion_IsTheNamedUpdateElseTheFirst(string i_Attributes, string i_Expected)
        {
            // Without BaseLineInfoFilename the first update's version, 1.0.0, is used. With b.xml
            // it is that update's 1.1. With c.xml, which no update names, the result is null.
            Assert.Equal(i_Expected, ReadUpdates(i_Attributes, "a.xml=1.0.0,b.xml=1.1").BaseLineFullVersion());
        }

        /// <summary>
        /// Each row lists the expected problems in order, joined by "|", with {0} filled in with
        /// the test folder. Only a.xml and b.xml exist there, so c.xml and d.xml are reported
        /// missing and "0.0" is rejected as a version. An empty list yields the single "No updates
        /// listed" message.
        /// </summary>
        [Theory]
        [InlineData("BaseLineVersion='1.0' BaseLineInfoFilename='a.xml'", "a.xml=1.0,b.xml=1.1", "")]
        [InlineData("BaseLineVersion='1.0' BaseLineInfoFilename='c.xml'", "b.xml=0.0,d.xml=1.2", "Baseline: ({0}\\c.xml) info file does not exist|0.0 not a valid version|{0}\\d.xml does not exist")]
        [InlineData("", "a.xml=,=1.2", "No baselineVersion set|No BaseLineInfoFilename set|No StringVersion set| not a valid version|No RemoteDownloadInfoFilename set|{0}\\ does not exist")]
        [InlineData("BaseLineVersion='1.0' BaseLineInfoFilename='a.xml'", "", "No updates listed. Should have at least one")]
        public void Validate_ListsEveryProblemOfTheUpdateList(string i_Attributes, string i_Updates, string i_Expected)
        {
            var dir = NewDir();
            // The paths use a backslash to match the folder format in the expected validation
            // messages.
            File.WriteAllText(dir + "\\a.xml", "");
            File.WriteAllText(dir + "\\b.xml", "");

            Assert.Equal(string.Format(i_Expected, dir), string.Join("|", ReadUpdates(i_Attributes, i_Updates).Validate(dir)));
        }
    }
}
