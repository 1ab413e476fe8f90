/*
 * Runs xUnit tests against the in-memory server. Each test starts with an admin session and a
 * reader session, drives its sources by hand through observers it captures, and checks what lands
 * in seen. The stub raises every event with a direct call, so the order in seen follows the order
 * of calls. The last test checks the disposable helpers on their own.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace GarnoNia.Nirvana.Tests
{
    public class NirvanaRxTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with an empty server and
        /// an empty seen list. The name g can then be created once per test without the server's
        /// dictionary rejecting it as a duplicate.
        /// </summary>
        private readonly NirvanaServer server = new NirvanaServer();
        private readonly DataGroupSession admin;
        private readonly DataGroupSession reader;
        private readonly List<string> seen = new List<string>();

        public NirvanaRxTests()
        {
            // Order matters: admin is created first and gets stream-1, and the reader second gets
            // stream-2, the id that StreamsAddedAndRemovedAreObserved expects. Only admin hears
            // changes to groups, since the server notifies only sessions with EnableAdmin set.
            admin = server.CreateSession();
            admin.EnableAdmin = true;
            reader = server.CreateSession();
        }

        // A source that hands its observer to the test, so that the test plays the source.
        private static IObservable<IMessage> Source(Action<IObserver<IMessage>> subscribed)
        {
            return RxBridge.Create<IMessage>(o =>
            {
                subscribed(o);
                // Unsubscribing does nothing here, so whether a later OnNext is dropped depends on
                // the code under test, not on this source.
                return () => { };
            });
        }

        // A group whose only member is the reader's stream, with the reader's messages going to seen.
        private IDataGroup ReaderGroup()
        {
            // The reader's stream is the only member of the group, so a producer for g delivers to
            // the reader and to no other session.
            var group = admin.CreateDataGroup("g");
            admin.AddStreamToDataGroup(group, reader.StreamId);
            reader.ToObservable().Subscribe(e => seen.Add(e.Message.Text));
            return group;
        }

        [Fact]
        public void ConsumerMessagesArriveInOrderUntilDisposed()
        {
            var consumer = server.CreateConsumer("topic");
            var subscription = consumer.ToObservable().Subscribe(e => seen.Add(e.Message.Text));
            // Publish reaches only consumers whose topic matches. The message c is published after
            // the dispose and must not be seen.
            server.Publish("topic", new Message("a"));
            server.Publish("topic", new Message("b"));
            subscription.Dispose();
            server.Publish("topic", new Message("c"));
            Assert.Equal(new[] { "a", "b" }, seen);
            // Ending the subscription detached its handler: the consumer is left with none.
            Assert.Null(consumer.GetType().GetField("MessageReceived", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(consumer));
        }

        [Fact]
        public void SessionMessagesArriveInOrderUntilDisposed()
        {
            // The admin's producer sends into g, and delivery goes by stream membership, so the
            // reader receives the messages and the admin does not.
            admin.AddStreamToDataGroup(admin.CreateDataGroup("g"), reader.StreamId);
            var subscription = reader.ToObservable().Subscribe(e => seen.Add(e.Message.Text));
            var producer = admin.CreateProducer("g");
            producer.Send(new Message("a"));
            producer.Send(new Message("b"));
            subscription.Dispose();
            producer.Send(new Message("c"));
            Assert.Equal(new[] { "a", "b" }, seen);
        }

        [Fact]
        public void StreamsAddedAndRemovedAreObserved()
        {
            var group = admin.CreateDataGroup("g");
            // Subscribing after g is created keeps its creation out of seen, and the records show
            // each event raised during the call that caused it.
            admin.ToStreamAddedObservable().Subscribe(e => seen.Add("added " + e.StreamId + " to " + e.Group.Name));
            admin.ToStreamRemovedObservable().Subscribe(e => seen.Add("removed " + e.StreamId + " from " + e.Group.Name));
            admin.AddStreamToDataGroup(group, reader.StreamId);
            admin.RemoveStreamFromDataGroup(group, reader.StreamId);
            Assert.Equal(new[] { "added stream-2 to g", "removed stream-2 from g" }, seen);
        }

        [Fact]
        public void DataGroupsAddedAndRemovedAreObserved()
        {
            var parent = admin.CreateDataGroup("parent");
            var child = admin.CreateDataGroup("child");
            admin.ToDataGroupAddedObservable().Subscribe(e => seen.Add("added " + e.Group.Name + " to " + e.Parent.Name));
            admin.ToDataGroupRemovedObservable().Subscribe(e => seen.Add("removed " + e.Group.Name + " from " + e.Parent.Name));
            admin.AddDataGroupToDataGroup(parent, child);
            admin.RemoveDataGroupFromDataGroup(parent, child);
            Assert.Equal(new[] { "added child to parent", "removed child from parent" }, seen);
        }

        [Fact]
        public void DataGroupsCreatedAndDeletedAreObserved()
        {
            admin.ToDataGroupCreatedObservable().Subscribe(e => seen.Add("created " + e.Group.Name));
            admin.ToDataGroupDeletedObservable().Subscribe(e => seen.Add("deleted " + e.Group.Name));
            admin.CreateDataGroup("g");
            admin.DeleteDataGroup("g");
            Assert.Equal(new[] { "created g", "deleted g" }, seen);
        }

        [Fact]
        public void RegisteredSourcesFeedTheGroupUntilDisposedOrDeleted()
        {
            IObserver<IMessage> byGroup = null, byName = null;
            // Two registrations feed the same group, one given the group and one given its name.
            // Both a and b reaching the reader shows that each form works.
            var registration = admin.RegisterObservable(Source(o => byGroup = o), ReaderGroup());
            admin.RegisterObservable(Source(o => byName = o), "g");
            byGroup.OnNext(new Message("a"));
            byName.OnNext(new Message("b"));
            // Only the by-group registration ends here, so c is dropped while the by-name
            // registration stays live.
            registration.Dispose();
            byGroup.OnNext(new Message("c"));
            // Deleting g must end the by-name registration through the deleted event that admin
            // hears. If d reached that producer, the disposed producer would throw
            // ObjectDisposedException, and a live one would fail to look up the deleted group.
            admin.DeleteDataGroup("g");
            byName.OnNext(new Message("d"));
            Assert.Equal(new[] { "a", "b" }, seen);
        }

        [Fact]
        public void CreatedDataGroupIsFedByTheSource()
        {
            IObserver<IMessage> source = null;
            // The reader is made admin only so that it hears the creation. The expected order
            // shows the creation is reported before any message.
            reader.EnableAdmin = true;
            reader.ToDataGroupCreatedObservable().Subscribe(e => seen.Add("created " + e.Group.Name));
            var group = admin.CreateDataGroup(Source(o => source = o), "g");
            admin.AddStreamToDataGroup(group, reader.StreamId);
            reader.ToObservable().Subscribe(e => seen.Add(e.Message.Text));
            source.OnNext(new Message("a"));
            Assert.Equal(new[] { "created g", "a" }, seen);
        }

        [Fact]
        public void ArgumentsAreCheckedInOrderAndAdminIsRequiredFirst()
        {
            IDataGroupSession none = null;
            var subscribed = false;
            var source = Source(o => subscribed = true);

            // Here none is null, yet the error names source, so the source argument is checked
            // before the session.
            Assert.Equal("source", Assert.Throws<ArgumentNullException>(() => none.RegisterObservable(null, "g")).ParamName);
            Assert.Equal("session", Assert.Throws<ArgumentNullException>(() => none.RegisterObservable(source, "g")).ParamName);
            // A blank name counts as missing and is reported with ArgumentNullException.
            Assert.Equal("groupName", Assert.Throws<ArgumentNullException>(() => admin.RegisterObservable(source, " ")).ParamName);

            // The reader lacks EnableAdmin, so registering is refused even for the root group,
            // which every server has.
            Assert.Throws<InvalidOperationException>(() => reader.RegisterObservable(source, admin.Root));
            Assert.Throws<InvalidOperationException>(() => reader.CreateDataGroup(source, "g"));
            // The refusal comes before the source is subscribed and before g is created, as the
            // lookup that follows finds no such key.
            Assert.False(subscribed);
            Assert.Throws<KeyNotFoundException>(() => admin.GetDataGroup("g"));
        }

        [Fact]
        public void CompletedSourceSendsNothingMore()
        {
            IObserver<IMessage> source = null;
            admin.RegisterObservable(Source(o => source = o), ReaderGroup());
            // After OnCompleted the registration must send nothing more, so the later a never
            // reaches the reader.
            source.OnCompleted();
            source.OnNext(new Message("a"));
            Assert.Empty(seen);
        }

        [Fact]
        public void FailingSourceRethrowsTheExceptionItFailedWith()
        {
            IObserver<IMessage> source = null;
            // The root group has no streams, so only the error path matters here.
            admin.RegisterObservable(Source(o => source = o), admin.Root);
            var error = new TimeoutException("boom");
            // OnError must throw the very exception instance it was given, out to the caller of
            // OnError.
            Assert.Same(error, Assert.Throws<TimeoutException>(() => source.OnError(error)));
        }

        [Fact]
        public void LateValuesAreDisposedAtOnceAndSingleAssignmentRefusesASecond()
        {
            var disposed = 0;
            var composite = new CompositeDisposable();
            // Adding to an already disposed composite disposes the new item at once, which raises
            // the count to 1.
            composite.Dispose();
            composite.Add(Disposable.Create(() => disposed++));
            Assert.Equal(1, disposed);

            var mutable = new MutableDisposable();
            // Setting a disposable after its holder is disposed disposes it at once, which makes
            // the count 2.
            mutable.Dispose();
            mutable.Disposable = Disposable.Create(() => disposed++);
            Assert.Equal(2, disposed);

            // With single assignment the first set is accepted and the second throws.
            var single = new MutableDisposable(AssignmentBehavior.SingleAssignment);
            single.Disposable = Disposable.Create(() => { });
            Assert.Throws<InvalidOperationException>(() => single.Disposable = Disposable.Create(() => { }));
        }
    }
}
