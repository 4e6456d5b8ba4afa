using Intel.Composite.Interface;

namespace Intel.DAL.Services.ArchReg
{
    /// <summary>
    ///     Published on each register write: unkeyed for every register, keyed for the registers a key subscribed to
    /// </summary>
    public class RegisterChangedEvent : BrokerEvent<RegisterChangedEventPayload>
    {
    }
}
