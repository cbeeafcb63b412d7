namespace Flower.Processing
{
    using System;
    /// <summary>
    /// Tells the processor to wrap the method with the transactional logic.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionalAttribute : Attribute
    { }
}
