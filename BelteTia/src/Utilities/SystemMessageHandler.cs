/*
 * Singleton list of on-screen status messages. AddMessage and RemoveMessage run on the UI
 * dispatcher. A one-second timer prunes non-error messages once they are older than three seconds,
 * while errors stay until they are removed explicitly.
 */
using BelteTia.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace BelteTia.Utilities
{
    public sealed class SystemMessageHandler
    {
        public ObservableCollection<Message> Messages { get; set; } = new ObservableCollection<Message>();
        static readonly SystemMessageHandler instance;
        public static SystemMessageHandler Instance { get => instance; }

        static SystemMessageHandler() => instance = new SystemMessageHandler();

        private SystemMessageHandler()
        {
            // A DispatcherTimer ticks on the dispatcher of the thread that first touches Instance,
            // so that thread has to be the UI thread.
            var timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            var toRemove = Messages.Where(x => x.CreationDate.AddSeconds(3) < DateTime.Now && x.IsNoError).ToList();
            foreach (var m in toRemove)
            {
                Messages.Remove(m);
            }
        }

        public static void AddMessage(string text, bool isError = false)
        {
            // Invoke runs synchronously; when there is no current Application the message is
            // dropped.
            Application.Current?.Dispatcher.Invoke(() => Instance.Messages.Add(new Message { Text = text, IsError = isError }));
        }

        public static void RemoveMessage(Message message)
        {
            Application.Current?.Dispatcher.Invoke(() => Instance.Messages.Remove(message));
        }
    }
}
