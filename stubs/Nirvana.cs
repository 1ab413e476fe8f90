// Stands in for the GarnoNia.Nirvana messaging client and its server, which can't be had here.
// NirvanaServer keeps its data groups, sessions and consumers in memory, and every event is
// delivered synchronously on the caller's thread.
using System;
using System.Collections.Generic;

namespace GarnoNia.Nirvana
{
    public interface IMessage
    {
        string Text { get; }
    }

    public interface IDataGroup
    {
        string Name { get; }
    }

    public interface IProducer : IDisposable
    {
        void Send(IMessage message);
    }

    public interface IConsumer
    {
        event EventHandler<MessageEventArgs> MessageReceived;
    }

    public interface IDataGroupSession
    {
        event EventHandler<MessageEventArgs> MessageReceived;
        event EventHandler<DataGroupStreamEventArgs> StreamAdded;
        event EventHandler<DataGroupStreamEventArgs> StreamRemoved;
        event EventHandler<DataGroupAddedEventArgs> DataGroupAdded;
        event EventHandler<DataGroupRemovedEventArgs> DataGroupRemoved;
        event EventHandler<DataGroupCreatedEventArgs> DataGroupCreated;
        event EventHandler<DataGroupDeletedEventArgs> DataGroupDeleted;

        bool EnableAdmin { get; set; }
        IDataGroup Root { get; }

        IDataGroup GetDataGroup(string name);
        IDataGroup CreateDataGroup(string name);
        IProducer CreateProducer(string groupName);
    }

    public class Message : IMessage
    {
        public Message(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(IMessage message)
        {
            Message = message;
        }

        public IMessage Message { get; private set; }
    }

    public class DataGroupStreamEventArgs : EventArgs
    {
        public DataGroupStreamEventArgs(IDataGroup group, string streamId)
        {
            Group = group;
            StreamId = streamId;
        }

        public IDataGroup Group { get; private set; }
        public string StreamId { get; private set; }
    }

    /// <summary>
    /// Group was added to Parent.
    /// </summary>
    public class DataGroupAddedEventArgs : EventArgs
    {
        public DataGroupAddedEventArgs(IDataGroup parent, IDataGroup group)
        {
            Parent = parent;
            Group = group;
        }

        public IDataGroup Parent { get; private set; }
        public IDataGroup Group { get; private set; }
    }

    /// <summary>
    /// Group was removed from Parent.
    /// </summary>
    public class DataGroupRemovedEventArgs : EventArgs
    {
        public DataGroupRemovedEventArgs(IDataGroup parent, IDataGroup group)
        {
            Parent = parent;
            Group = group;
        }

        public IDataGroup Parent { get; private set; }
        public IDataGroup Group { get; private set; }
    }

    public class DataGroupCreatedEventArgs : EventArgs
    {
        public DataGroupCreatedEventArgs(IDataGroup group)
        {
            Group = group;
        }

        public IDataGroup Group { get; private set; }
    }

    public class DataGroupDeletedEventArgs : EventArgs
    {
        public DataGroupDeletedEventArgs(IDataGroup group)
        {
            Group = group;
        }

        public IDataGroup Group { get; private set; }
    }

    /// <summary>
    /// The server: its data groups by name (the root among them), its sessions, and its consumers.
    /// </summary>
    public class NirvanaServer
    {
        internal readonly Dictionary<string, DataGroup> Groups = new Dictionary<string, DataGroup>();
        internal readonly List<DataGroupSession> Sessions = new List<DataGroupSession>();
        private readonly List<Consumer> consumers = new List<Consumer>();

        public NirvanaServer()
        {
            Root = new DataGroup("root");
            Groups.Add(Root.Name, Root);
        }

        internal DataGroup Root { get; private set; }

        /// <summary>
        /// Each session gets a stream id of its own.
        /// </summary>
        public DataGroupSession CreateSession()
        {
            var session = new DataGroupSession(this, "stream-" + (Sessions.Count + 1));
            Sessions.Add(session);
            return session;
        }

        public IConsumer CreateConsumer(string topic)
        {
            var consumer = new Consumer(topic);
            consumers.Add(consumer);
            return consumer;
        }

        public void Publish(string topic, IMessage message)
        {
            foreach (var consumer in consumers.ToArray())
            {
                if (consumer.Topic == topic)
                    consumer.Receive(message);
            }
        }
    }

    public class DataGroupSession : IDataGroupSession
    {
        private readonly NirvanaServer server;

        internal DataGroupSession(NirvanaServer server, string streamId)
        {
            this.server = server;
            StreamId = streamId;
        }

        public event EventHandler<MessageEventArgs> MessageReceived;
        public event EventHandler<DataGroupStreamEventArgs> StreamAdded;
        public event EventHandler<DataGroupStreamEventArgs> StreamRemoved;
        public event EventHandler<DataGroupAddedEventArgs> DataGroupAdded;
        public event EventHandler<DataGroupRemovedEventArgs> DataGroupRemoved;
        public event EventHandler<DataGroupCreatedEventArgs> DataGroupCreated;
        public event EventHandler<DataGroupDeletedEventArgs> DataGroupDeleted;

        public string StreamId { get; private set; }
        public bool EnableAdmin { get; set; }

        public IDataGroup Root
        {
            get { return server.Root; }
        }

        public IDataGroup GetDataGroup(string name)
        {
            return server.Groups[name];
        }

        public IDataGroup CreateDataGroup(string name)
        {
            var group = new DataGroup(name);
            server.Groups.Add(name, group);
            Notify(s => s.DataGroupCreated?.Invoke(s, new DataGroupCreatedEventArgs(group)));
            return group;
        }

        /// <summary>
        /// The group leaves every group it was nested in, and its producers can no longer send.
        /// </summary>
        public void DeleteDataGroup(string name)
        {
            var group = server.Groups[name];
            server.Groups.Remove(name);
            foreach (var parent in server.Groups.Values)
                parent.Groups.Remove(group);
            Notify(s => s.DataGroupDeleted?.Invoke(s, new DataGroupDeletedEventArgs(group)));
        }

        public void AddStreamToDataGroup(IDataGroup group, string streamId)
        {
            server.Groups[group.Name].Streams.Add(streamId);
            Notify(s => s.StreamAdded?.Invoke(s, new DataGroupStreamEventArgs(group, streamId)));
        }

        public void RemoveStreamFromDataGroup(IDataGroup group, string streamId)
        {
            server.Groups[group.Name].Streams.Remove(streamId);
            Notify(s => s.StreamRemoved?.Invoke(s, new DataGroupStreamEventArgs(group, streamId)));
        }

        public void AddDataGroupToDataGroup(IDataGroup parent, IDataGroup group)
        {
            server.Groups[parent.Name].Groups.Add(server.Groups[group.Name]);
            Notify(s => s.DataGroupAdded?.Invoke(s, new DataGroupAddedEventArgs(parent, group)));
        }

        public void RemoveDataGroupFromDataGroup(IDataGroup parent, IDataGroup group)
        {
            server.Groups[parent.Name].Groups.Remove(server.Groups[group.Name]);
            Notify(s => s.DataGroupRemoved?.Invoke(s, new DataGroupRemovedEventArgs(parent, group)));
        }

        public IProducer CreateProducer(string groupName)
        {
            return new Producer(server, groupName);
        }

        /// <summary>
        /// Raises MessageReceived on every session whose stream is in the group, directly or
        /// through a group nested in it.
        /// </summary>
        internal static void Deliver(NirvanaServer server, string groupName, IMessage message)
        {
            var streams = new HashSet<string>();
            server.Groups[groupName].CollectStreams(streams);
            foreach (var s in server.Sessions.ToArray())
            {
                if (streams.Contains(s.StreamId))
                    s.MessageReceived?.Invoke(s, new MessageEventArgs(message));
            }
        }

        // Only sessions with EnableAdmin set hear of changes to the data groups.
        private void Notify(Action<DataGroupSession> raise)
        {
            foreach (var s in server.Sessions.ToArray())
            {
                if (s.EnableAdmin)
                    raise(s);
            }
        }
    }

    internal class DataGroup : IDataGroup
    {
        public readonly HashSet<string> Streams = new HashSet<string>();
        public readonly HashSet<DataGroup> Groups = new HashSet<DataGroup>();

        public DataGroup(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public void CollectStreams(HashSet<string> streams)
        {
            streams.UnionWith(Streams);
            foreach (var group in Groups)
                group.CollectStreams(streams);
        }
    }

    /// <summary>
    /// Sends into its group, looked up by name on every send, until it is disposed.
    /// </summary>
    internal class Producer : IProducer
    {
        private readonly NirvanaServer server;
        private readonly string groupName;
        private bool disposed;

        public Producer(NirvanaServer server, string groupName)
        {
            this.server = server;
            this.groupName = groupName;
        }

        public void Send(IMessage message)
        {
            if (disposed)
                throw new ObjectDisposedException("IProducer");

            DataGroupSession.Deliver(server, groupName, message);
        }

        public void Dispose()
        {
            disposed = true;
        }
    }

    internal class Consumer : IConsumer
    {
        public Consumer(string topic)
        {
            Topic = topic;
        }

        public event EventHandler<MessageEventArgs> MessageReceived;

        public string Topic { get; private set; }

        public void Receive(IMessage message)
        {
            MessageReceived?.Invoke(this, new MessageEventArgs(message));
        }
    }
}
