// Plays the host of the ArchReg module: registers the stand-in framework services, starts the module, loads the
// definitions for one device thread, then answers a query and runs register-changed events for the names given.
// Usage: dotnet run --project example -- <definitions.xml> <SNL> [<register name>...]
using System;
using System.Linq;
using Intel.Composite.Interface;
using Intel.DAL.Builders;
using Intel.DAL.Services.ArchReg;
using Intel.DAL.Services.ArchReg.Impl;
using Intel.DAL.Services.ArchReg.Private;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Services.TargetTopology;

// Fewer than two arguments is a usage error with exit code 2, kept apart from exit code 1, which
// is used for reported ArchReg and parse failures.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <definitions.xml> <SNL> [<register name>...]");
    return 2;
}

// The catch filter compares exact namespace strings, so it reports with exit code 1 only exception
// types declared directly in Intel.DAL.Services.ArchReg, plus ParseTargetDefinitionException.
// Types in its Impl or Private namespaces and all others, such as an InvalidCastException, escape
// unhandled.
try
{
    ServiceRegistry registry = new ServiceRegistry();
    IEventBroker eventBroker = new EventBroker();
    registry.RegisterInstance<IEventBroker>(eventBroker);
    registry.RegisterInstance<IServiceTargetDefinitions>(new ServiceTargetDefinitions(args[0]));
    // The registry builds one ServiceTargetState per LNodeThread on first request and passes that
    // thread to the constructor parameter that accepts it.
    registry.RegisterServiceTypeByDiscriminator<IServiceTargetState, ServiceTargetState, LNodeThread>();

    new ServiceArchRegModule(registry).Initialize();

    LNodeThread thread = new LNodeThread(registry, "Thread0", "Core", "A0");
    ServiceTargetState targetState = (ServiceTargetState)thread.GetService<IServiceTargetState>();
    registry.GetService<IServiceTargetStateSetup>().LoadVertex(targetState, targetState);

    IServiceArchReg archReg = thread.GetService<IServiceArchReg>();
    foreach (string strPath in archReg.QueryRegisterSNLs(args[1]))
    {
        Console.WriteLine("path: {0}", strPath);
    }
    foreach (BaseArchRegDef def in archReg.QueryRegisterDefs(args[1]))
    {
        // Tags print as space-separated key=value pairs, so tags Length 32 and CacheType
        // eCacheable give "Length=32 CacheType=eCacheable".
        Console.WriteLine("definition: {0} {1}, length {2}, start {3}, {4}, tags {5}", def.GetType().Name, def.Name, def.Length,
            def.StartLocation, def.CacheType, string.Join(" ", def.Tags.Select(tag => tag.Key + "=" + tag.Value)));
    }

    if (args.Length > 2)
    {
        const string strKey = "example";
        // The handler is subscribed before anything is enabled or published. The broker returns
        // one event object per event type and key, so any later request with this key reaches this
        // handler.
        eventBroker.GetEventByDiscriminatorInstance<RegisterChangedEvent, string>(strKey)
            .Subscribe(payload => Console.WriteLine("event: {0}", payload.RegisterName));
        archReg.EnableRegisterChangedEvents(strKey, args.Skip(2).ToArray());
        Console.WriteLine("filter: {0}", string.Join(" ", archReg.GetRegisterChangedEventsFilter(strKey)));

        // The cast requires the ArchReg object to implement the private interface too; otherwise
        // it throws InvalidCastException, which the catch filter does not take.
        IServiceArchRegPrivate archRegPrivate = (IServiceArchRegPrivate)archReg;
        // The keys are copied into a list first, so the loop does not enumerate the returned
        // dictionary while each publish runs.
        foreach (string strPhysicalRegisterName in archRegPrivate.GetRegisterChangedEventsFilter().Keys.ToList())
        {
            Console.WriteLine("publish: {0}", strPhysicalRegisterName);
            archRegPrivate.PublishRegisterChangedEvent(strPhysicalRegisterName);
        }
        archReg.DisableRegisterChangedEvents(strKey);
    }
    return 0;
}
catch (Exception e) when (e.GetType().Namespace == typeof(IServiceArchReg).Namespace || e is ParseTargetDefinitionException)
{
    Console.Error.WriteLine("{0}: {1}", e.GetType().Name, e.Message);
    return 1;
}
