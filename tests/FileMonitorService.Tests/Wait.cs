/*
 * Test helpers: a polling wait that fails the test with a message on timeout, and a unique
 * temporary folder for each call.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace FileMonitorService.Tests
{
    static class Wait
    {
        /// <summary>Polls condition for up to 15 seconds; an exception counts as not yet.</summary>
        public static void Until(Func<bool> condition, string what)
        {
            // Checks every 100 ms until the deadline passes.
            for (DateTime end = DateTime.Now.AddSeconds(15); DateTime.Now < end; Thread.Sleep(100))
            {
                try
                {
                    if (condition())
                        return;
                }
                catch (Exception)
                {
                }
            }
            // One last check after the deadline; unlike inside the loop, an exception here
            // propagates and fails the test.
            Assert.True(condition(), what);
        }

        public static string FreshFolder()
        {
            // A new GUID on each call keeps tests from sharing folders.
            string folder = Path.Combine(Path.GetTempPath(), "FileMonitorTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
