using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Lighthouse.Tests
{
    /// <summary>
    /// Helpers: wait for what arrives over loopback, and keep what the stand-in server prints.
    /// </summary>
    static class Wait
    {
        public static void For(Func<bool> condition, string what, int seconds = 20)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    Assert.Fail("Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        public static FileStream Settings(int port)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "Server=127.0.0.1\nPort=" + port + "\n");
            return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        }
    }

    /// <summary>
    /// What the stand-in server prints of its rooms, one line each.
    /// </summary>
    class Transcript : StringWriter
    {
        public override void WriteLine(string value)
        {
            lock (this)
                base.WriteLine(value);
        }

        public bool Has(string text)
        {
            lock (this)
                return ToString().Contains(text);
        }
    }
}
