namespace Flower.Processing
{

    /// <summary>
    /// Base class of all interruptions
    /// </summary>
    public abstract class Interruption
    {
    }

}
