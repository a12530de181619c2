using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        readonly List<string> m_Lines = new List<string>();

        public override void WriteLine(string value)
        {
            lock (m_Lines)
                m_Lines.Add(value);
        }

        public int Count
        {
            get { lock (m_Lines) return m_Lines.Count; }
        }

        /// <summary>
        /// Whether a line from the from-th on holds all of these texts.
        /// </summary>
        public bool Has(int from, params string[] texts)
        {
            lock (m_Lines)
                return m_Lines.Skip(from).Any(line => texts.All(line.Contains));
        }

        public string[] Lines(string text)
        {
            lock (m_Lines)
                return m_Lines.Where(line => line.Contains(text)).ToArray();
        }

        public bool Has(string text)
        {
            return Has(0, text);
        }
    }
}
