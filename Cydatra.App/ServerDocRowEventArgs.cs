/*
 * Event data that carries one slot string, stored unchecked at construction and never reassigned.
 */
using System;

namespace Cydatra.App {
    public sealed class ServerDocRowEventArgs : EventArgs {
        public ServerDocRowEventArgs(string slot) {
            Slot = slot;
        }
        public string Slot { get; private set; }
    }
}
