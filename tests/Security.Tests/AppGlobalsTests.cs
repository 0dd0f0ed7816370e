using System;
using System.IO;
using AppGlobals;
using Xunit;

namespace Security.Tests
{
    public class AppGlobalsTests
    {
        [Fact]
        public void ConsoleMessages_AppendsLoggedMessagesToItsLogFile()
        {
            string log = Path.GetTempFileName();
            string before = ConsoleMessages.AppLogFilename;
            try
            {
                ConsoleMessages.AppLogFilename = log;
                ConsoleMessages.DisplayErrorMessage("first logged", true);
                ConsoleMessages.DisplayInfoMessage("not logged");
                ConsoleMessages.DisplayInfoMessage("second logged", true);
                string text = File.ReadAllText(log);
                Assert.Contains("first logged", text);
                Assert.Contains("second logged", text);
                Assert.DoesNotContain("not logged", text);
            }
            finally
            {
                ConsoleMessages.AppLogFilename = before;
                File.Delete(log);
            }
        }

        [Fact]
        public void AppTextGlobals_ReturnsTheDefaultForTextThatDoesNotParse()
        {
            Assert.Equal(-1, AppTextGlobals.ConvertStringToInt("abc", -1));
            Assert.Equal(2048, AppTextGlobals.ConvertStringToInt("2048", -1));
            Assert.Equal(-1L, AppTextGlobals.ConvertStringToLong("12x", -1));
            Assert.Equal(DateTime.MaxValue, AppTextGlobals.ConvertStringToDateTime("not a date", DateTime.MaxValue));
            Assert.Equal(new DateTime(2030, 12, 31), AppTextGlobals.ConvertStringToDateTime("2030-12-31", DateTime.MaxValue));
        }
    }
}
