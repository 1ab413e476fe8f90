/*
 * Turns the events of IConsumer and IDataGroupSession into IObservable sequences, lets an
 * IObservable<IMessage> be attached to a data group, and supplies the small observer and
 * disposable helpers these rely on. Each To…Observable method passes RxBridge.Create a function
 * that attaches a handler forwarding event args to OnNext and returns an action that detaches it.
 * RxBridge wraps that action in a Disposable and the function in an AnonymousObservable. On
 * Subscribe, AnonymousObservable wraps the caller's observer in an AutoDetachObserver and keeps
 * the returned disposable in a single-assignment MutableDisposable, so disposing the subscription,
 * or a completion or error, detaches the handler. AbstractObserver's stop flag lets at most one
 * terminal call through and drops later OnNext calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GarnoNia.Nirvana
{
    public static partial class NirvanaRx
    {
        /// <summary>
        /// Nothing is attached to the event until Subscribe runs, and each subscription attaches
        /// its own handler. The handler only calls OnNext, so the sequence never completes or
        /// errors; it ends only when the subscription is disposed.
        /// </summary>
        public static IObservable<MessageEventArgs> ToObservable(this IConsumer source)
        {
            return RxBridge.Create<MessageEventArgs>(o =>
            {
                // The handler is held in a local so the detach action removes this same delegate
                // instance; a freshly built lambda would not be equal to it and would leave the
                // handler attached.
                var h = new EventHandler<MessageEventArgs>((s, e) => o.OnNext(e));
                source.MessageReceived += h;
                return () => { source.MessageReceived -= h; };
            });
        }

        /// <summary>
        /// Same attach-on-subscribe, detach-on-dispose pattern as the IConsumer overload, here on
        /// the session's MessageReceived event.
        /// </summary>
        public static IObservable<MessageEventArgs> ToObservable(this IDataGroupSession source)
        {
            return RxBridge.Create<MessageEventArgs>(o =>
            {
                var h = new EventHandler<MessageEventArgs>((s, e) => o.OnNext(e));
                source.MessageReceived += h;
                return () => { source.MessageReceived -= h; };
            });
        }

        /// <summary>
        /// StreamAdded is bridged with the same pattern; the sibling methods below do the same for
        /// StreamRemoved and the DataGroup added, removed, created and deleted events.
        /// </summary>
        public static IObservable<DataGroupStreamEventArgs> ToStreamAddedObservable(this IDataGroupSession source)
        {
            return RxBridge.Create<DataGroupStreamEventArgs>(o =>
            {
                var h = new EventHandler<DataGroupStreamEventArgs>((s, e) => o.OnNext(e));
                source.StreamAdded += h;
                return () => { source.StreamAdded -= h; };
            });
        }
        
        public static IObservable<DataGroupStreamEventArgs> ToStreamRemovedObservable(this IDataGroupSession source)
        {
            return RxBridge.Create<DataGroupStreamEventArgs>(o =>
            {
                var h = new EventHandler<DataGroupStreamEventArgs>((s, e) => o.OnNext(e));
                source.StreamRemoved += h;
                return () => { source.StreamRemoved -= h; };
            });
        }

        public static IObservable<DataGroupAddedEventArgs> ToDataGroupAddedObservable(this IDataGroupSession source)
        {
            return RxBridge.Create<DataGroupAddedEventArgs>(o =>
            {
                var h = new EventHandler<DataGroupAddedEventArgs>((s, e) => o.OnNext(e));
                source.DataGroupAdded += h;
                return () => { source.DataGroupAdded -= h; };
            });
        }

        public static IObservable<DataGroupRemovedEventArgs> ToDataGroupRemovedObservable(this IDataGroupSession source)
        {
            return RxBridge.Create<DataGroupRemovedEventArgs>(o =>
            {
                var h = new EventHandler<DataGroupRemovedEventArgs>((s, e) => o.OnNext(e));
                source.DataGroupRemoved += h;
                return () => { source.DataGroupRemoved -= h; };
            });
        }

        public static IObservable<DataGroupCreatedEventArgs> ToDataGroupCreatedObservable(this IDataGroupSession source)
        {
            return RxBridge.Create<DataGroupCreatedEventArgs>(o =>
            {
                var h = new EventHandler<DataGroupCreatedEventArgs>((s, e) => o.OnNext(e));
                source.DataGroupCreated += h;
                return () => { source.DataGroupCreated -= h; };
            });
        }

        public static IObservable<DataGroupDeletedEventArgs> ToDataGroupDeletedObservable(this IDataGroupSession source)
        {
            return RxBridge.Create<DataGroupDeletedEventArgs>(o =>
            {
                var h = new EventHandler<DataGroupDeletedEventArgs>((s, e) => o.OnNext(e));
                source.DataGroupDeleted += h;
                return () => { source.DataGroupDeleted -= h; };
            });
        }

        /// <summary>
        /// Arguments are checked in the order source, session, group. A session without EnableAdmin
        /// is refused with InvalidOperationException before anything is registered. The IDisposable
        /// from RegisterObservableInternal is handed back to the caller.
        /// </summary>
        public static IDisposable RegisterObservable(this IDataGroupSession session, IObservable<IMessage> source, IDataGroup group)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            if (session == null)
                throw new ArgumentNullException("session");

            if (group == null)
                throw new ArgumentNullException("group");

            if (!session.EnableAdmin)
            {
                throw new InvalidOperationException("IDataGroupSession.EnableAdmin must be true to use this feature.");
            }

            return RegisterObservableInternal(session, source, group);
        }

        public static IDisposable RegisterObservable(this IDataGroupSession session, IObservable<IMessage> source, string groupName)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            if (session == null)
                throw new ArgumentNullException("session");
            
            // An empty name stands for the root group; a missing or blank one is refused.
            if (string.IsNullOrWhiteSpace(groupName) && groupName != "")
                throw new ArgumentNullException("groupName");

            if (!session.EnableAdmin)
            {
                throw new InvalidOperationException("IDataGroupSession.EnableAdmin must be true to use this feature.");
            }

            // Example: "" selects session.Root, while "Prices" is looked up with
            // session.GetDataGroup("Prices"). Null and whitespace-only names never reach this line
            // because the check above throws for them.
            IDataGroup group = groupName == "" ? session.Root : session.GetDataGroup(groupName);

            return RegisterObservableInternal(session, source, group);
        }

        /// <summary>
        /// The name is not validated here and goes straight to the session. The group is created
        /// first and then registered. The IDisposable from RegisterObservableInternal is not kept,
        /// so the caller gets only the group back.
        /// </summary>
        public static IDataGroup CreateDataGroup(this IDataGroupSession session, IObservable<IMessage> source, string name)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            if (source == null)
                throw new ArgumentNullException("source");

            if (!session.EnableAdmin)
            {
                throw new InvalidOperationException("IDataGroupSession.EnableAdmin must be true to use this feature.");
            }

            // The call has one argument, so it binds to the session's own CreateDataGroup(string)
            // and not back to this extension method.
            IDataGroup group = session.CreateDataGroup(name);
            RegisterObservableInternal(session, source, group);
            return group;
        }
    }

    /// <summary>
    /// Subclasses supply Completed, Error and Next. The base class decides whether they run, using
    /// the isStopped flag shared by all three entry points and Dispose.
    /// </summary>
    internal abstract class AbstractObserver<T> : IObserver<T>, IDisposable
    {
        // 0 - not stopped, 1 - stopped
        private int isStopped;

        protected abstract void Completed();
        protected abstract void Error(Exception error);
        protected abstract void Next(T value);

        protected AbstractObserver()
        {
            isStopped = 0;
        }

        /// <summary>
        /// Dispose sets the flag without calling Completed, so any later OnNext, OnCompleted or
        /// OnError is dropped silently. It is virtual so AutoDetachObserver can also release its
        /// subscription.
        /// </summary>
        public virtual void Dispose()
        {
            isStopped = 1;
        }

        public void OnCompleted()
        {
            // Interlocked.Exchange returns the previous value, so only the first caller to see 0
            // runs its handler. Example: if OnCompleted and OnError race, one reads 0 and runs,
            // and the other reads 1 and does nothing.
            if (Interlocked.Exchange(ref isStopped, 1) == 0)
            {
                Completed();
            }
        }

        public void OnError(Exception error)
        {
            // A null error is rejected even when the observer has already stopped.
            if (error == null)
                throw new ArgumentNullException("error");

            if (Interlocked.Exchange(ref isStopped, 1) == 0)
            {
                Error(error);
            }
        }

        public void OnNext(T value)
        {
            // A plain read, not atomic with Next: an OnNext racing a terminal call can still reach
            // Next.
            if (isStopped == 0)
            {
                Next(value);
            }
        }
    }

    /// <summary>
    /// Every Subscribe call runs the stored function again, so each subscriber gets its own event
    /// hookup.
    /// </summary>
    internal class AnonymousObservable<T> : IObservable<T>
    {
        private readonly Func<IObserver<T>, IDisposable> subscribe;

        public AnonymousObservable(Func<IObserver<T>, IDisposable> subscribe)
        {
            this.subscribe = subscribe;
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            if (observer == null)
                throw new ArgumentNullException("observer");

            // The wrapper is built before the function runs and is what the function sees, so
            // every notification passes through the stop flag. If the function completes the
            // observer synchronously, Completed disposes the empty MutableDisposable first; the
            // assignment on the next line then finds it disposed and disposes the returned value
            // at once instead of storing it.
            var autoDetachObserver = new AutoDetachObserver(observer);
            autoDetachObserver.Disposable = subscribe(autoDetachObserver);
            // The wrapper itself is the subscription handle: disposing it stops forwarding and
            // then disposes whatever the function returned.
            return autoDetachObserver;
        }

        class AutoDetachObserver : AbstractObserver<T>
        {
            private readonly MutableDisposable subscription;
            private readonly IObserver<T> observer;

            public AutoDetachObserver(IObserver<T> observer)
            {
                // SingleAssignment makes a second non-null assignment throw
                // InvalidOperationException, so the subscription is set only once.
                subscription = new MutableDisposable(AssignmentBehavior.SingleAssignment);
                this.observer = observer;
            }

            protected override void Completed()
            {
                // The inner observer is told first, and only then is the underlying subscription
                // released.
                observer.OnCompleted();
                subscription.Dispose();
            }

            public override void Dispose()
            {
                // The stop flag is set before detaching, so no further Next is forwarded while the
                // handler is being removed.
                base.Dispose();
                subscription.Dispose();
            }

            protected override void Error(Exception exception)
            {
                observer.OnError(exception);
                subscription.Dispose();
            }

            protected override void Next(T value)
            {
                observer.OnNext(value);
            }

            public IDisposable Disposable
            {
                get { return subscription.Disposable; }
                set { subscription.Disposable = value; }
            }
        }
    }

    /// <summary>
    /// The delegates are not null-checked here; the RxBridge.Subscribe overloads check them before
    /// constructing this class.
    /// </summary>
    internal class AnonymousObserver<T> : AbstractObserver<T>
    {
        private Action onCompleted;
        private Action<Exception> onError;
        private Action<T> onNext;

        public AnonymousObserver(Action<T> onNext, Action<Exception> onError, Action onCompleted)
        {
            this.onNext = onNext;
            this.onError = onError;
            this.onCompleted = onCompleted;
        }

        protected override void Completed()
        {
            onCompleted();
        }

        protected override void Error(Exception exception)
        {
            onError(exception);
        }

        protected override void Next(T value)
        {
            onNext(value);
        }
    }

    /// <summary>
    /// SingleAssignment throws when a non-null value is already held. ReplacePrevious swaps in the
    /// new value and leaves the old one undisposed. ReplaceAndDisposePrevious swaps and then
    /// disposes the old value.
    /// </summary>
    internal enum AssignmentBehavior
    {
        SingleAssignment,
        ReplacePrevious,
        ReplaceAndDisposePrevious,
    }

    /// <summary>
    /// A thread-safe set of disposables that locks on the list itself. Items are always disposed
    /// after the lock is released, working from a snapshot array.
    /// </summary>
    internal sealed class CompositeDisposable : ICollection<IDisposable>, IDisposable
    {
        private readonly List<IDisposable> disposables;
        private bool disposed;

        public CompositeDisposable()
        {
            disposables = new List<IDisposable>(16);
        }

        public CompositeDisposable(IEnumerable<IDisposable> disposables)
        {
            if (disposables == null)
                throw new ArgumentNullException("disposables");

            this.disposables = new List<IDisposable>(disposables);
        }

        public CompositeDisposable(params IDisposable[] disposables)
        {
            if (disposables == null)
                throw new ArgumentNullException("disposables");

            this.disposables = new List<IDisposable>(disposables);
        }

        public CompositeDisposable(int capacity)
        {
            if (capacity < 0)
                throw new ArgumentOutOfRangeException("capacity");

            disposables = new List<IDisposable>(capacity);
        }

        /// <summary>
        /// After Dispose the composite no longer stores items: an added item is disposed
        /// immediately instead.
        /// </summary>
        public void Add(IDisposable item)
        {
            if (item == null)
                throw new ArgumentNullException("item");

            var shouldDispose = false;
            lock (disposables)
            {
                shouldDispose = disposed;
                if (!disposed)
                {
                    disposables.Add(item);
                }
            }

            if (shouldDispose)
                item.Dispose();
        }

        /// <summary>
        /// Clear disposes the current items but does not mark the composite disposed, so a later
        /// Add still stores its item.
        /// </summary>
        public void Clear()
        {
            IDisposable[] old = null;
            lock (disposables)
            {
                old = disposables.ToArray();
                disposables.Clear();
            }

            foreach (var d in old)
                d.Dispose();
        }

        public bool Contains(IDisposable item)
        {
            lock (disposables)
            {
                return disposables.Contains(item);
            }
        }

        public void CopyTo(IDisposable[] array, int arrayIndex)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            // An arrayIndex equal to array.Length is refused even when there is nothing to copy.
            // Array.Copy throws if the remaining room is smaller than Count.
            if (arrayIndex < 0 || arrayIndex >= array.Length)
                throw new ArgumentOutOfRangeException("arrayIndex");

            lock (disposables)
            {
                Array.Copy(disposables.ToArray(), 0, array, arrayIndex, disposables.Count);
            }
        }

        /// <summary>
        /// Only the first call takes the snapshot and disposes the items. Later calls find disposed
        /// already true, leave old null and do nothing.
        /// </summary>
        public void Dispose()
        {
            IDisposable[] old = null;

            lock (disposables)
            {
                if (!disposed)
                {
                    disposed = true;
                    old = disposables.ToArray();
                    disposables.Clear();
                }
            }

            if (old != null)
                foreach (var d in old)
                    d.Dispose();
        }

        /// <summary>
        /// Enumeration runs over a copied array, so it holds no lock and is not affected by later
        /// Add, Remove or Clear calls.
        /// </summary>
        public IEnumerator<IDisposable> GetEnumerator()
        {
            lock (disposables)
            {
                return ((IEnumerable<IDisposable>)disposables.ToArray()).GetEnumerator();
            }
        }

        /// <summary>
        /// Returns true only when the item was present and has been disposed. After Dispose it
        /// always returns false and disposes nothing.
        /// </summary>
        public bool Remove(IDisposable item)
        {
            if (item == null)
                throw new ArgumentNullException("item");

            var shouldDispose = false;

            lock (disposables)
            {
                if (!disposed)
                {
                    shouldDispose = disposables.Remove(item);
                }
            }

            if (shouldDispose)
                item.Dispose();

            return shouldDispose;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public int Count
        {
            // Read without taking the lock.
            get { return disposables.Count; }
        }

        public bool IsDisposed
        {
            get { return disposed; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }
    }

    internal static class Disposable
    {
        /// <summary>
        /// The returned object runs the action on every Dispose call, with no guard against
        /// repeats. Inside AnonymousObservable it sits behind a MutableDisposable, whose Dispose
        /// passes it on at most once.
        /// </summary>
        public static IDisposable Create(Action action)
        {
            return new Anonymous(action);
        }

        class Anonymous : IDisposable
        {
            private readonly Action _action;
            public Anonymous(Action action)
            {
                _action = action;
            }
            public void Dispose()
            {
                _action();
            }
        }
    }

    /// <summary>
    /// Holds one replaceable disposable, guarded by gate. The constructor without arguments uses
    /// ReplaceAndDisposePrevious.
    /// </summary>
    internal sealed class MutableDisposable : IDisposable
    {
        private IDisposable current;
        private bool disposed;
        private readonly object gate;
        private readonly AssignmentBehavior options;

        public MutableDisposable()
            : this(AssignmentBehavior.ReplaceAndDisposePrevious)
        {
        }

        public MutableDisposable(AssignmentBehavior options)
        {
            gate = new object();
            this.options = options;
        }

        /// <summary>
        /// The held value is taken out under the lock and disposed outside it, and only on the
        /// first call.
        /// </summary>
        public void Dispose()
        {
            IDisposable copy = null;

            lock (gate)
            {
                if (!disposed)
                {
                    disposed = true;
                    copy = current;
                    current = null;
                }
            }

            if (copy != null)
                copy.Dispose();
        }

        public IDisposable Disposable
        {
            // Read without the lock; returns null after Dispose.
            get { return current; }
            set
            {
                var shouldDispose = false;
                IDisposable old = null;

                lock (gate)
                {
                    // After Dispose, current is null, so a SingleAssignment instance does not
                    // throw here. The assignment falls through to being disposed below.
                    if (options == AssignmentBehavior.SingleAssignment && current != null)
                        throw new InvalidOperationException("Disposable has already been assigned.");

                    shouldDispose = disposed;
                    if (!shouldDispose)
                    {
                        old = current;
                        current = value;
                    }
                }

                // Example: holding A with ReplaceAndDisposePrevious, assigning B stores B and then
                // disposes A. Under ReplacePrevious, A is left for the caller to dispose.
                if (options == AssignmentBehavior.ReplaceAndDisposePrevious && old != null)
                    old.Dispose();

                // Assigning to a disposed instance never stores the value; it is disposed
                // immediately, so late assignments cannot leak.
                if (shouldDispose && value != null)
                    value.Dispose();
            }
        }

        public bool IsDisposed
        {
            get
            {
                lock (gate)
                {
                    return disposed;
                }
            }
        }
    }

    /// <summary>
    /// Entry points for building observables from subscribe functions and for subscribing with
    /// plain delegates.
    /// </summary>
    internal static class RxBridge
    {
        private static readonly System.Reflection.MethodInfo prepForRemoting;

        static RxBridge()
        {
            // The lookup runs once and its result is cached; null is allowed and simply turns
            // PrepareForRethrow into a pass-through.
            prepForRemoting = typeof(Exception).GetMethod("PrepForRemoting", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        }

        public static IObservable<TSource> Create<TSource>(Func<IObserver<TSource>, IDisposable> subscribe)
        {
            if (subscribe == null)
            {
                throw new ArgumentNullException("subscribe");
            }

            return new AnonymousObservable<TSource>(subscribe);
        }

        /// <summary>
        /// Adapts a function that returns a detach Action: the Action is wrapped with
        /// Disposable.Create so it runs when the subscription is disposed.
        /// </summary>
        public static IObservable<TSource> Create<TSource>(Func<IObserver<TSource>, Action> subscribe)
        {
            if (subscribe == null)
            {
                throw new ArgumentNullException("subscribe");
            }

            return Create<TSource>(o => Disposable.Create(subscribe(o)));
        }

        /// <summary>
        /// Values and completion are ignored. An error is rethrown from inside OnError, so it
        /// surfaces on whatever thread signalled it.
        /// </summary>
        public static IDisposable Subscribe<TSource>(this IObservable<TSource> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            return Subscribe<TSource>(
                source,
                _ => { },
                ex => { throw PrepareForRethrow(ex); },
                () => { }
            );
        }

        public static IDisposable Subscribe<TSource>(this IObservable<TSource> source, Action<TSource> onNext)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            if (onNext == null)
            {
                throw new ArgumentNullException("onNext");
            }

            return Subscribe<TSource>(
                source,
                onNext,
                ex => { throw PrepareForRethrow(ex); },
                () => { }
            );
        }

        /// <summary>
        /// Source is not checked here, but the four-argument overload below still rejects a null
        /// source with ArgumentNullException. The same applies to the overload taking onNext and
        /// onCompleted.
        /// </summary>
        public static IDisposable Subscribe<TSource>(this IObservable<TSource> source, Action<TSource> onNext, Action<Exception> onError)
        {

            if (onNext == null)
            {
                throw new ArgumentNullException("onNext");
            }

            if (onError == null)
            {
                throw new ArgumentNullException("onError");
            }

            return Subscribe<TSource>(
                source,
                onNext,
                onError,
                () => { }
            );
        }

        public static IDisposable Subscribe<TSource>(this IObservable<TSource> source, Action<TSource> onNext, Action onCompleted)
        {
            if (onNext == null)
            {
                throw new ArgumentNullException("onNext");
            }

            if (onCompleted == null)
            {
                throw new ArgumentNullException("onCompleted");
            }

            return Subscribe<TSource>(
                source,
                onNext,
                ex => { throw PrepareForRethrow(ex); },
                onCompleted
            );
        }

        public static IDisposable Subscribe<TSource>(this IObservable<TSource> source, Action<TSource> onNext, Action<Exception> onError, Action onCompleted)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            if (onNext == null)
            {
                throw new ArgumentNullException("onNext");
            }

            if (onError == null)
            {
                throw new ArgumentNullException("onError");
            }

            if (onCompleted == null)
            {
                throw new ArgumentNullException("onCompleted");
            }

            // When the source is an AnonymousObservable, this observer is wrapped again in an
            // AutoDetachObserver, so a notification passes two stop flags.
            return source.Subscribe(new AnonymousObserver<TSource>(onNext, onError, onCompleted));
        }

        /// <summary>
        /// Returns the same exception instance so callers can write throw ex.PrepareForRethrow().
        /// </summary>
        public static Exception PrepareForRethrow(this Exception exception)
        {
            if (exception == null)
                throw new ArgumentNullException("exception");

            // Exception's non-public PrepForRemoting is called, where the runtime has it, so the
            // original stack trace is kept when the exception is thrown again.
            if (prepForRemoting != null)
                prepForRemoting.Invoke(exception, new object[0]);

            return exception;
        }
    }
}
