namespace Flower.Actors
{
    /// <summary>
    /// A message carries its own handling logic and runs against the actor's processor.
    /// </summary>
    public interface IMessage<in TProcessor>
    {
        void Process(TProcessor processor);
    }
}
