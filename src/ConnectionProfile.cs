/*
 * Holds one saved connection target; its display text is host:port, or the name followed by
 * host:port in parentheses.
 */
using System;

namespace ClearRemote
{
    sealed class ConnectionProfile
    {
        public string Name = "";
        public string Host = "";
        public int Port = 55510;
        public string Password = "";
        public override string ToString() { return String.IsNullOrEmpty(Name) ? Host + ":" + Port : Name + "  (" + Host + ":" + Port + ")"; }
    }
}
