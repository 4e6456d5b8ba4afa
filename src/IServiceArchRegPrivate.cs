using System.Collections.Generic;

namespace Intel.DAL.Services.ArchReg.Private
{
    /// <summary>
    ///     The ArchReg service's side for the writer of register values
    /// </summary>
    public interface IServiceArchRegPrivate
    {
        void PublishRegisterChangedEvent(string strPhysicalRegisterName);

        Dictionary<string, Dictionary<string, HashSet<string>>> GetRegisterChangedEventsFilter();

        void SetValidationMode(bool bEnable);
    }
}
