/*
 * Declares two exception types, each keeping only a message that is passed unchanged to Exception.
 */
using System;
using System.Windows.Forms;

namespace LighthouseShared
{
    public class ReloadException : Exception
    {
        public ReloadException(string message)
            : base(message) { }
    }

    public class QuitException : Exception
    {
        public QuitException(string message)
            : base(message) { }
    }
}
