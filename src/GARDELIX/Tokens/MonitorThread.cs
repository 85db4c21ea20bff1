using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace GARDELIX.Tokens {
    /// <summary>
    /// Поток для работы монитора USB-устройств
    /// </summary>
    class MonitorThread {

        private Thread thread;            // Соотносимый поток
        private BlockingCollection<Event> queue;  // Очередь событий для ввода-вывода сообщений между основным потоком и потоком монитора
        private Dictionary<string, string> usbTokens;
        private IUSBEvent usbEvent;

        /// <summary>
        /// Создает и запускает поток монитора
        /// </summary>
        /// <param name="usbCallback">Обратная связь: оповещение об изменениях состава USB-устройств (опционально)</param>
        public MonitorThread(IUSBEvent usbCallback = null) {
            // The queue and usbTokens must exist before Start, because the thread uses them right
            // away.
            queue = new BlockingCollection<Event>();
            usbEvent = usbCallback;
            usbTokens = new Dictionary<string, string>();
            thread = new Thread(new ParameterizedThreadStart(ThreadFunc));
            thread.Start(this);
        }

        /// <summary>
        /// usbTokens is used only on the monitor thread, so it has no lock. Devices are keyed by
        /// instance id, and a changed description for the same id is not reported.
        /// </summary>
        private void ProcessUSBWatch() {
            List<DeviceEnumerator.DeviceInfo> current = DeviceEnumerator.GetInfo(new List<string> {"Rutoken ECP", "JaCarta", "SafeTouch Rutoken ECP", "SafeTouch JaCarta", "CCID USB Reader", "Virtual USB CCID" } );
            List<DeviceEnumerator.DeviceInfo> added = new List<DeviceEnumerator.DeviceInfo>();
            List<DeviceEnumerator.DeviceInfo> removed = new List<DeviceEnumerator.DeviceInfo>();

            foreach (DeviceEnumerator.DeviceInfo info in current) {
                if (!usbTokens.ContainsKey(info.instanceId)) {
                    usbTokens.Add(info.instanceId, info.busDescription);
                    added.Add(info);
                }
            }
            foreach (KeyValuePair<string, string> kvp in usbTokens) {
                DeviceEnumerator.DeviceInfo searched = new DeviceEnumerator.DeviceInfo {
                    instanceId = kvp.Key,
                    busDescription = kvp.Value
                };
                // DeviceInfo is a struct, so Contains compares both fields by value.
                if (!current.Contains(searched)) {
                    removed.Add(searched);
                }
            }
            // Removal happens after the loop because a dictionary cannot change while it is
            // enumerated.
            foreach (DeviceEnumerator.DeviceInfo info in removed) {
                usbTokens.Remove(info.instanceId);
            }

            // The callback runs on the monitor thread and only when something changed.
            if ((added.Count + removed.Count > 0) && (usbEvent != null)) {
                usbEvent.DevicesChanged(added, removed);
            }
        }

        /// <summary>
        /// Функция потока монитора
        /// </summary>
        /// <param name="data">Параметр функции потока: передается ссылка на объект монитора</param>
        private static void ThreadFunc(object data) {
            Thread.CurrentThread.Name = string.Format("MonitorThread-{0}", Thread.CurrentThread.ManagedThreadId);
            MonitorThread monitor = (MonitorThread)data;

            // Запрашиваем состояние USB-устройств.
            monitor.ProcessUSBWatch();

            // Поток запущен и работает.
            monitor.ready = true;

            // Таймер для повторной проверки.
            Stopwatch sw = new Stopwatch();
            sw.Start();

            bool exit = false;
            while (!exit) {
                Event queueEvent = null;
                // The 100 ms timeout lets the loop fall through to the periodic USB check when no
                // events arrive.
                if (monitor.queue.TryTake(out queueEvent, 100)) {
                    EventType type = queueEvent.Kind;
                    switch (type) {
                        case EventType.EVENT_STOP:
                            exit = true;
                            break;

                        case EventType.EVENT_DEVICE:
                            List<string> result = monitor.GetDevices();
                            queueEvent.Result = result;
                            break;
                    }
                    
                } else {
                    // Раз в полсекунды проверяем состояние USB-устройств.
                    if (sw.IsRunning && (sw.ElapsedMilliseconds > 500) && (monitor.usbEvent != null)) {
                        monitor.ProcessUSBWatch();
                        sw.Restart();
                    }
                }
            }
        }

        /// <summary>
        /// Останавливает поток монитора
        /// </summary>
        public void Stop() {
            // Stop is queued behind pending events, so they are handled before the thread exits
            // and Join returns.
            queue.Add(Event.Stop);
            thread.Join();
        }

        /// <summary>
        /// Запрашивает у монитора информацию о присутствующих USB-устройствах
        /// </summary>
        /// <returns>Список идентификаторов присутствующих на USB-шине устройств</returns>
        public List<string> GetUSBDevices() {
            object locker = new object();

            Event deviceEvent = new Event(EventType.EVENT_DEVICE, locker);

            // Ждем получения ответа от монитора
            lock (locker) {
                queue.Add(deviceEvent);
                Monitor.Wait(locker);
            }

            return (List<string>)deviceEvent.Result;
        }


        /// <summary>
        /// Флаг, позволяющий убедиться в том, что поток монитора запущен и в него можно посылать сообщения
        /// </summary>
        public bool ready = false;


        /// <summary>
        /// Always returns an empty list.
        /// </summary>
        private List<string> GetDevices() {
            List<string> list = new List<string>();
            return list;
        }
    }
}
