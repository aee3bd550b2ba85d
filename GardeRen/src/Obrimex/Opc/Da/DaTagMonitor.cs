using Obrimex.Opc.Common;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Obrimex.Opc.Da
{
    /// <summary>
    /// Polls the tags of one client and hands each read to the tag's callback, with an action that
    /// takes the tag off.
    /// </summary>
    public class DaTagMonitor : IDisposable
    {
        private readonly DaClient client;

        private readonly ConcurrentDictionary<string, Action<ReadEvent<object>, Action>> tags = new ConcurrentDictionary<string, Action<ReadEvent<object>, Action>>();

        private Timer timer;

        public DaTagMonitor(DaClient client)
        {
            this.client = client;
        }

        public void Add(string name, Action<ReadEvent<object>, Action> onRead)
        {
            tags[name] = onRead;
        }

        /// <summary>
        /// Polls every interval milliseconds; once started, a second Start changes nothing.
        /// </summary>
        public void Start(int interval)
        {
            lock (tags)
            {
                timer ??= new Timer(_ => Poll(), null, 0, interval);
            }
        }

        public void Stop()
        {
            lock (tags)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
            tags.Clear();
        }

        private void Poll()
        {
            foreach (var tag in tags)
            {
                tag.Value(client.ReadVQT(tag.Key), () => tags.TryRemove(tag.Key, out _));
            }
        }
    }
}
