namespace Flower.Processing
{
    using System;

    /// <summary>
    /// Tells the processor to save the state after the method execution.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SaveAfterAttribute : Attribute
    { }
}
