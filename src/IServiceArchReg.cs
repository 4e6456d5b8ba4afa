using System.Collections.Generic;
using Intel.DAL.Builders;

namespace Intel.DAL.Services.ArchReg
{
    /// <summary>
    ///     The ArchReg service of one device thread: queries on its register definitions and register-changed
    ///     event subscriptions
    /// </summary>
    public interface IServiceArchReg
    {
        List<BaseArchRegDef> QueryRegisterDefs(string strSNL);

        List<string> QueryRegisterSNLs(string strSNL);

        void EnableRegisterChangedEvents(string strKey, string[] listRegisterNames);

        bool TryGetRegisterChangedEventsFilter(string strKey, out string[] PhysicalRegisterNames);

        string[] GetRegisterChangedEventsFilter(string strKey);

        void DisableRegisterChangedEvents(string strKey);
    }
}
