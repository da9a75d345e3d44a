/*
 * Carries the product ID that player events report to the client.
 */
using System;

namespace Telvovo.Core.Player
{
    public class PlayerEventArgs
    {
        public String ProductID { get; set; }
    }
}
