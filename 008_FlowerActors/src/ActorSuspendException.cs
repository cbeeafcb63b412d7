using System;

namespace Flower.Actors
{
    /// <summary>
    /// Thrown from Process to suspend the actor until Resume; the message is kept and run again.
    /// </summary>
    public class ActorSuspendException : Exception
    {
        public ActorSuspendException()
        {
        }
    }
}
