#define ASYNC_BATCH_SIGNING

#if ASYNC_BATCH_SIGNING
using System;
using System.Runtime.InteropServices;

namespace GARDELIX
{
    /// <summary>
    /// Пачка документов для асинхронного подписания
    /// </summary>
    [ComVisible(false)]
    public class DocumentsBatch
    {
        /// <summary>
        /// Id пачки
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Ключ подписания
        /// </summary>
        public KeyInstance Key { get; set; }

        /// <summary>
        /// Число документов в пачке
        /// </summary>
        public int DocumentsCount { get; set; }

        /// <summary>
        /// Урл получения документа
        /// </summary>
        public string GardelixGetUrl { get; set; }

        /// <summary>
        /// Урл для отправки подписи
        /// </summary>
        public string GardelixPostUrl { get; set; }

        /// <summary>
        /// Урл для сообщения об ошибке или отказе
        /// </summary>
        public string GardelixCancelUrl { get; set; }

        /// <summary>
        /// MAC-адреса сетевых карт компьютера
        /// </summary>
        public string MacAddress { get; set; }

        /// <summary>
        /// Срок ожидания
        /// </summary>
        public DateTime Deadline { get; set; }
    }
}
#endif
