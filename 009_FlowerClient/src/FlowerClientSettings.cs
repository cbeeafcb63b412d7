using System;

namespace Flower.Client
{

    /// <summary>
    /// Конфигурация <see cref="FlowerClient"/>.
    /// </summary>
    public class FlowerClientSettings
    {

        /// <summary>
        /// Defaults: four loader threads, a 15 second expiration check and a one minute transaction
        /// timeout. CallbackEndpointAddress stays null and EnableCallbacks stays false until set.
        /// </summary>
        public FlowerClientSettings()
        {
            ApplicationContextLoadersCount = 4;
            ApplicationContextExpirationCheckInterval = TimeSpan.FromSeconds(15);
            TransactionTimeout = TimeSpan.FromMinutes(1);
        }

        /// <summary>
        /// Количество потоков, поддерживающих контекты процессов и обрабатывающих коллбэки рабочих потоков.
        /// </summary>
        public int ApplicationContextLoadersCount
        {
            get;
            set;
        }

        /// <summary>
        /// Периодичность проверки контекстов приложения на устаревание.
        /// </summary>
        public TimeSpan ApplicationContextExpirationCheckInterval
        {
            get;
            set;
        }

        /// <summary>
        /// Таймаут транзакций, работающих с AppDomain'ами рабочих потоков.
        /// </summary>
        public TimeSpan TransactionTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// Адрес, по которому доступна WCF-реализация <see cref="Flower.Services.IQueueService"/> для коллбэков.
        /// </summary>
        public string CallbackEndpointAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Разрешить очередь коллбэков. Требуется, чтобы рабочие потоки по факту обработки какого-либо события
        /// могли размещать в очереди на стороне клиента свои исходящие сообщения. Например, увеличили
        /// счётчик в процессе.
        /// </summary>
        public bool EnableCallbacks
        {
            get;
            set;
        }

    }

}
