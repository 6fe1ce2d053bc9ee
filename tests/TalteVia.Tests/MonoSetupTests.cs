/*
 * Captures what Check.Run("") writes to the console, restoring Console.Out in finally even if it
 * throws, and expects status 0 with a four-part CLR version and 32 or 64 bits.
 */
using System;
using System.IO;
using TalteVia.MonoSetup;
using Xunit;

namespace TalteVia.Tests
{
    public class MonoSetupTests
    {
        [Fact]
        public void RunUnderMonoReportsRuntimeAndReturnsZero()
        {
            var output = new StringWriter();
            TextWriter old = Console.Out;
            Console.SetOut(output);
            int status;
            try { status = Check.Run(""); }
            finally { Console.SetOut(old); }
            Assert.Equal(0, status);
            Assert.Matches(@"^CLR=\d+\.\d+\.\d+\.\d+ bits=(32|64)", output.ToString());
        }
    }
}
