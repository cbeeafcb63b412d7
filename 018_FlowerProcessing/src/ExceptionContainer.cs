using Flower.Workflow;

namespace Flower.Processing
{
    
    /// <summary>
    /// Binds an exception type to the activity position of its handler, and keeps the caught
    /// exception for that handler.
    /// </summary>
    internal class ExceptionContainer
    {
        /// <summary>
        /// Тип исключения
        /// </summary>
        public System.Type ExceptionType { get; set; }

        /// <summary>
        /// Номер обработчика
        /// </summary>
        public int HandlerPosition { get; set; }

        /// <summary>
        /// Exception which ocured in this activity
        /// </summary>
        public System.Exception Exception { get; set; }
    }

}
