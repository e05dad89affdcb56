/*
 * These tests cover the tool's start-up options: Chinese text passing through output and the log
 * file unchanged, an error on the main or a worker thread ending in exactly one error answer, the
 * fixed three-line test option, and an unknown option being named in the error.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace WXTextureTools.Tests
{
    public class StartTests
    {
        [Fact]
        public void ChineseTextSurvivesAndTheLogHoldsTheRun()
        {
            string data = Tool.NewDir() + "/data";
            Run run = Tool.Exec("-option=chineseTest", "-dataDir=" + data);
            Assert.Equal(0, run.Code);
            Assert.Contains("[LOG]从前有座山 abc 123", run.Lines);
            Assert.Equal("山里有座庙 ,!@#%^& ！@#￥%……&", run.Done);
            // Substring(12) drops the 12-character "[RECORDFILE]" prefix, leaving the log file
            // path, which must lie under dataDir/log.
            string log = run.Lines.Single(l => l.StartsWith("[RECORDFILE]")).Substring(12);
            Assert.StartsWith(Path.Combine(data, "log"), log);
            Assert.Contains("山里有座庙", File.ReadAllText(log));
        }

        [Theory]
        [InlineData("main", "Test Error.")]
        [InlineData("sub", "Test Thread Error.")]
        public void AnErrorOnAnyThreadEndsInOneErrorAnswer(string thread, string message)
        {
            Run run = Tool.Exec("-option=errorTest", "-thread=" + thread);
            Assert.NotEqual(0, run.Code);
            Assert.Equal(message, run.Error);
            // However the error surfaces, only one line starting with "[DONE" may be printed.
            Assert.Single(run.Lines, l => l.StartsWith("[DONE"));
        }

        [Fact]
        public void TestPrintsItsThreeLines()
        {
            Run run = Tool.Exec("-option=test");
            Assert.Equal(0, run.Code);
            // The three lines must match exactly, with the space in the middle line written as
            // %20.
            Assert.Equal(new[] { "Sunless_BlueSky _02_Cam_4_Up+Y.e23697b9", "Sunless_BlueSky%20_02_Cam_4_Up+Y.e23697b9", "Sunless_BlueSky _02_Cam_4_Up+Y.e23697b9" }, run.Lines);
        }

        [Fact]
        public void AnUnknownOptionIsNamedInTheErrorAnswer()
        {
            Run run = Tool.Exec("-option=nope");
            Assert.NotEqual(0, run.Code);
            Assert.Contains("nope", run.Error);
        }
    }
}
