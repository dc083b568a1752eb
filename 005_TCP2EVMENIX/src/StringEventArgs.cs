/*
 * Carries one string payload through an event based on EventArgs.
 */
using System;

namespace TCP2EVMENIX
{
    public class StringEventArgs : EventArgs
    {
        public StringEventArgs(string data)
        { this.data = data; }

        public String data { get; set; }
    }
}
