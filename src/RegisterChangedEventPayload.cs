/*
 * Immutable payload that names the device thread and the register of one change notification; the
 * constructor sets both once.
 */
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.ArchReg
{
    public class RegisterChangedEventPayload
    {
        public RegisterChangedEventPayload(LNodeThread deviceNode, string strRegisterName)
        {
            DeviceNode = deviceNode;
            RegisterName = strRegisterName;
        }

        public LNodeThread DeviceNode { get; }

        public string RegisterName { get; }
    }
}
