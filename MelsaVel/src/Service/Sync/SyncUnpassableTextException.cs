/*
 * Exception carrying a name, used both as its message and as Name.
 */
using System;

namespace MelsaVel.Source.Service.Sync
{
    internal sealed class SyncUnpassableTextException : Exception
    {
        public string Name { get; }
        public SyncUnpassableTextException(string name) : base(name)
        {
            Name = name;
        }
    }
}
