using System;
using System.Collections.Generic;
using Flower.Services;
using Flower.Services.Data;
using Flower.Workflow;
using Flower.Logging;
using SortOrder = Flower.Services.Data.SortOrder;

namespace Flower.Client
{
    using Message = Flower.Services.Data.Message;

    /// <summary>
    /// Клиент, позволяющий работать с сервисами Flower или процессами из рабочих потоков.
    /// </summary>
    public interface IFlowerClient : IServicesProvider, ILockManager, IDisposable
    {
        /// <summary>
        /// Получить клиент службы директории.
        /// </summary>
        IDirectory Directory
        {
            get;
        }

        /// <summary>
        /// Запустить процесс.
        /// </summary>
        /// <typeparam name="TIn">Тип аргументов процесса.</typeparam>
        /// <typeparam name="TOut">Тип результата процесса.</typeparam>
        /// <param name="workflow">Имя процесса.</param>
        /// <param name="args">Аргументы процесса.</param>
        /// <param name="log">Ссылка на внешний дескриптор логгирования.</param>
        ProcessStartResult<TOut> StartProcess<TIn, TOut>(String workflow, TIn args, Log log);

        /// <summary>
        /// Вернуть сообщения из сабсета.
        /// </summary>
        /// <typeparam name="TMsg">Тип сообщения.</typeparam>
        /// <param name="subset">Сабсет.</param>
        /// <param name="property">Свойство, по которому упорядочивать элементы.</param>
        /// <param name="order">Порядок.</param>
        /// <param name="offset">Позиция.</param>
        /// <param name="limit">Сколько выбрать.</param>
        IList<Message<TMsg>> GetMessages<TMsg>(String subset, SortProperty property, SortOrder order, long offset,
                                               long limit);

        /// <summary>
        /// Вернуть сообщение из директории.
        /// </summary>
        /// <typeparam name="TMsg">Тип сообщения.</typeparam>
        /// <param name="which">Путь к сообщению.</param>
        Message<TMsg> GetMessage<TMsg>(String which);

        /// <summary>
        /// Положить сообщение в сабсет.
        /// </summary>
        /// <typeparam name="TMsg">Тип сообщения.</typeparam>
        /// <param name="subset">Сабсет.</param>
        /// <param name="name">Имя сообщения, null для авто.</param>
        /// <param name="message">Сообщение.</param>
        /// <param name="format">Формат сериализации.</param>
        bool PutMessage<TMsg>(String subset, String name, TMsg message, BlobFormat format);

        /// <summary>
        /// Положить несколько сообщений в сабсет.
        /// </summary>
        /// <typeparam name="TMsg">Тип сообщения.</typeparam>
        /// <param name="subset">Сабсет</param>
        /// <param name="names">Имена сообщений, null для авто.</param>
        /// <param name="messages">Сообщения.</param>
        /// <param name="format">Формат сериализации.</param>
        int PutMessages<TMsg>(String subset, IList<String> names, IList<TMsg> messages, BlobFormat format);

        void RemoveMessage(String message);

        Script CreateScript();

        void InjectServices(object target);

        void AddRecipient<TMsg>(String recipient, Action<TMsg> handler);

        void RemoveRecipient(String recipient);

        IQueueService GetProcessQueue(String pid);
    }
}
