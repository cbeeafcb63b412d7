/*
 * Defines the base of every workflow step: Do runs the step against a Processor and returns an
 * Interruption or null, each subclass declares IsBlocking, and Convert maps message formats to
 * blob formats.
 */
using System.Collections.Generic;
using Flower.Services.Data;
using Flower.Workflow;

namespace Flower.Processing
{
    /// <summary>
    ///     Базовый класс для произвольного процесса.
    /// </summary>
    public abstract class Activity : IActivity
    {
        protected Activity()
        {
            ExceptionContainers = new List<ExceptionContainer>();
        }

        /// <summary>
        ///     Имя процесса.
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        ///     Расположения в исходном коде рабочего процесса.
        /// </summary>
        public ActivityLocation Location { get; internal set; }

        /// <summary>
        /// Set only in the constructor, so it starts as an empty list on every activity.
        /// </summary>
        internal List<ExceptionContainer> ExceptionContainers { get; private set; }

        public abstract bool IsBlocking { get; }

        public abstract Interruption Do(Processor processor);

        /// <summary>
        /// Maps each MessageFormat case to the BlobFormat of the same name; any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        protected static BlobFormat Convert(MessageFormat format)
        {
            switch (format)
            {
                case MessageFormat.BinXml:
                    return BlobFormat.BinXml;
                case MessageFormat.Json:
                    return BlobFormat.Json;
                case MessageFormat.TextXml:
                    return BlobFormat.TextXml;
                default:
                    throw new System.ArgumentOutOfRangeException("format");
            }
        }
    }
}
