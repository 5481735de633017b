/*
 * Checks three rules of the tool assembly: how a license key is picked from command-line
 * arguments, how user-code method names are screened, and how a learned-code file is merged and
 * cut to its top counts. Private statics are reached by reflection through CallStatic, and the
 * learned-code case writes a temporary file that the call both rewrites and turns into JSON.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace CALVELIO.Tests
{
    public class RulesTests
    {
        static object CallStatic(System.Type type, string name, params object[] args)
        {
            // Only static methods are searched, public or not; GetMethod returns null for an
            // unknown name, so a renamed target fails here with a NullReferenceException rather
            // than an assertion.
            return type.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);
        }

        /// <summary>
        /// No license argument gives the empty string; text before -license=, as in x-license=B,
        /// still counts, and the last match wins, so A then B gives B.
        /// </summary>
        [Theory]
        [InlineData(new[] { "-i" }, "")]
        [InlineData(new[] { "-i", "-license=ABC" }, "ABC")]
        [InlineData(new[] { "-license=A", "x-license=B" }, "B")]
        public void GetLicenseTakesTheLastKey(string[] args, string license)
        {
            Assert.Equal(license, CallStatic(typeof(tool).Assembly.GetType("CALVELIO.Program"), "GetLicense", new object[] { args }));
        }

        /// <summary>
        /// App/Type::Method passes without a namespace dot; a dot in place of the slash, an empty
        /// method or a second slash is a format error, and a space or angle brackets are invalid
        /// characters.
        /// </summary>
        [Theory]
        [InlineData("App/Ns.Type::Method", false, false)]
        [InlineData("App/Type::Method", false, false)]
        [InlineData("App.Type::Method", false, true)]
        [InlineData("App/Ns.Type::", false, true)]
        [InlineData("App/A/B::M", false, true)]
        [InlineData("App/Ns.Type::Met hod", true, false)]
        [InlineData("App/Ns.Type<T>::Method", true, false)]
        public void UserCodeInputRules(string input, bool invalidChar, bool wrongFormat)
        {
            Assert.Equal(invalidChar, tool.HasInvalidChar(input));
            // The format rule is only asserted when the characters pass, so wrongFormat in the
            // space and generic rows is never checked.
            if (!invalidChar) Assert.Equal(wrongFormat, tool.WrongInputFormat(input));
        }

        [Fact]
        public void LearnedCodeIsMergedAndCutToTheTopCounts()
        {
            string file = Path.GetTempFileName();
            // 1000 methods with count 1, one Lib method listed twice (7 and 5), one App method
            // with 9, and a line that is not count-tab-name.
            var lines = Enumerable.Range(0, 1000).Select(i => "1\tLib/Lib.Rare::M" + i).ToList();
            lines.Add("7\tLib/Lib.Hot::A");
            lines.Add("5\tLib/Lib.Hot::A");
            lines.Add("9\tApp/App.Hot::B");
            lines.Add("not a line");
            File.WriteAllLines(file, lines);
            string json = (string)CallStatic(typeof(tool), "codeToLearn", file, false);
            Assert.Contains("12\tLib/Lib.Hot::A", File.ReadAllLines(file));
            // 1000 rare lines plus one merged Lib.Hot::A and one App.Hot::B give 1002; the second
            // A line and the malformed line are gone.
            Assert.Equal(1002, File.ReadAllLines(file).Length);
            Assert.Contains("\"App\":[[\"App.Hot::B\"]],", json);
            Assert.Contains("[\"Lib.Hot::A\"]", json);
            // Each listed method opens with [", so this counts entries: the 1002 distinct methods
            // are cut to 1000, and as A (12) and B (9) are both present, two count-1 methods are
            // dropped.
            Assert.Equal(1000, json.Split(new[] { "[\"" }, System.StringSplitOptions.None).Length - 1);
        }
    }
}
