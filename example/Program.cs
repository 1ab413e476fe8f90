using System;
using System.Reactive.Subjects;

namespace GarnoNia.Nirvana.Example
{
    /// <summary>
    /// Feeds a new data group from standard input, one message a line, and prints what an admin
    /// session and a reader session hear of it.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var server = new NirvanaServer();
            var admin = server.CreateSession();
            admin.EnableAdmin = true;
            var reader = server.CreateSession();

            admin.ToDataGroupCreatedObservable().Subscribe(e => Console.WriteLine("created " + e.Group.Name));
            admin.ToStreamAddedObservable().Subscribe(e => Console.WriteLine("added " + e.StreamId + " to " + e.Group.Name));
            admin.ToDataGroupDeletedObservable().Subscribe(e => Console.WriteLine("deleted " + e.Group.Name));
            reader.ToObservable().Subscribe(e => Console.WriteLine(e.Message.Text));

            var source = new Subject<IMessage>();
            var group = admin.CreateDataGroup(source, "example");
            admin.AddStreamToDataGroup(group, reader.StreamId);

            string line;
            while ((line = Console.ReadLine()) != null)
                source.OnNext(new Message(line));

            admin.DeleteDataGroup("example");
        }
    }
}
