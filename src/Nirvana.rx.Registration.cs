using System;

namespace GarnoNia.Nirvana
{
    public static partial class NirvanaRx
    {
        /// <summary>
        /// Sends every message of the source through a producer for the group. Disposing the
        /// registration stops the sending and releases the producer, and the registration ends by
        /// itself once the session reports that the group was deleted.
        /// </summary>
        private static IDisposable RegisterObservableInternal(IDataGroupSession session, IObservable<IMessage> source, IDataGroup group)
        {
            var producer = session.CreateProducer(group.Name);
            var registration = new CompositeDisposable();

            registration.Add(source.Subscribe(message => producer.Send(message)));
            registration.Add(producer);
            registration.Add(session.ToDataGroupDeletedObservable().Subscribe(e =>
            {
                if (e.Group.Name == group.Name)
                    registration.Dispose();
            }));

            return registration;
        }
    }
}
