using System.Runtime.InteropServices;
using System.Threading;



namespace GARDELIX.Tokens {
    /// <summary>
    /// Класс, описывающий события, идущие в поток монитора
    /// </summary>
    [ComVisible(false)]
    public class Event {
        /// <summary>
        /// Создает событие требуемого типа
        /// </summary>
        /// <param name="type">Тип создаваемого события: EVENT_STOP - остановка монитора, EVENT_DEVICE - запрос устройств</param>
        public Event(EventType type) {
            // Events are created once and only read afterwards; Result is the only value that
            // changes.
            this.type = type;
        }

        /// <summary>
        /// Создает событие требуемого типа
        /// </summary>
        /// <param name="type">Тип создаваемого события: EVENT_STOP - остановка монитора, EVENT_DEVICE - запрос устройств</param>
        /// <param name="locker">Объект для синхронизации потоков при получении результата события</param>
        public Event(EventType type, object locker) : this(type) {
            this.locker = locker;
        }

        private EventType type;     // Тип события
        private static Event stopEvent;   // Общее на все потоки событие остановки монитора

        /// <summary>
        /// Объект для синхронизации, позволяющий запармить поток, пославший запрос события для ожидания получения результата
        /// </summary>
        private object locker;

        private object result; // Свойство для хранения результата при ответном событии

        /// <summary>
        /// Результат, возвращаемый монитором на запрошенное событие.
        /// Для запросов на остановку потока и списка устройств не задается
        /// </summary>
        public object Result {
            // Result is stored before Pulse, so the thread woken from Wait on locker already sees
            // the value.
            set {
                result = value;
                if (locker != null) {
                    lock (locker) {
                        Monitor.Pulse(locker);
                    }
                }
            }

            get {
                return result;
            }
        }

        /// <summary>
        /// Тип события
        /// </summary>
        public EventType Kind {
            get {
                return type;
            }
        }

        /// <summary>
        /// Событие остановки потока
        /// </summary>
        public static Event Stop {
            // Lazy creation without a lock can build two instances if several threads race. Stop
            // handling checks only Kind, so either instance works.
            get {
                if (stopEvent == null) {
                    stopEvent = new Event(EventType.EVENT_STOP);
                }
                return stopEvent;
            }
        }
    };
}
