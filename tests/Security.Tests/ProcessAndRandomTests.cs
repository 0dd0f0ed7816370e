/*
 * Checks that PFProcess runs a shell program, captures its output and exit code, and stops a
 * program that passes its time limit, and that RandomBytes returns exactly the number of bytes or
 * characters asked for.
 */
using System;
using System.IO;
using PFProcessObjects;
using PFRandomData;
using Xunit;

namespace Security.Tests
{
    public class ProcessAndRandomTests
    {
        [Fact]
        public void PFProcess_RunsProgram_CapturesOutputAndExitCode()
        {
            PFProcess p = new PFProcess();
            p.ExecutableToRun = "/bin/sh";
            // more output than a pipe holds, which is read while the program runs
            p.Arguments = "-c \"echo hello from sh; yes | head -c 200000; exit 3\"";
            p.RedirectStandardOutput = true;
            p.MaxProcessRunSeconds = 10;
            p.Run();
            Assert.Contains("hello from sh", p.ProcessMessages);
            Assert.DoesNotContain("exceeding maximum allowed runtime", p.ProcessMessages);
            // The echo line plus 200000 bytes from head must all be captured, so the text can only
            // exceed 200000 characters if nothing was lost.
            Assert.True(p.ProcessMessages.Length > 200000);
            // The script's final exit 3 must come back as ProcessExitCode.
            Assert.Equal(3, p.ProcessExitCode);
        }

        [Fact]
        public void PFProcess_StopsProgramPastItsTimeLimit()
        {
            PFProcess p = new PFProcess();
            p.ExecutableToRun = "/bin/sleep";
            p.Arguments = "30";
            p.MaxProcessRunSeconds = 1;
            p.Run();
            Assert.Contains("exceeding maximum allowed runtime", p.ProcessMessages);
            // Sleep would take 30 seconds, so finishing under 10 shows the program was stopped
            // near its 1-second limit rather than waited out.
            Assert.True(p.ElapsedTime.TotalSeconds < 10);
        }

        [Fact]
        public void RandomBytes_GivesTheAskedCount()
        {
            RandomBytes r = new RandomBytes();
            Assert.Equal(37, r.GenerateRandomBytes(37).Length);
            Assert.Equal(11, r.GenerateRandomChars(11).Length);
        }
    }
}
