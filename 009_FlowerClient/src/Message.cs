using System;

namespace Flower.Client
{
    /// <summary>
    /// Сообщение с идентификатором, именем и данными.
    /// </summary>
    public class Message<T>
    {
        /// <summary>
        /// Holds the message identifier.
        /// </summary>
        public String Id
        {
            get;
            set;
        }

        public String Name
        {
            get;
            set;
        }

        public T Data
        {
            get;
            set;
        }
    }
}
