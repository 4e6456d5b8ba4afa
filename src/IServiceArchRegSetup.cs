using Intel.DAL.Services.TargetState;

namespace Intel.DAL.Services.ArchReg
{
    /// <summary>
    ///     The setup that loads the ArchReg state tree from the target definitions
    /// </summary>
    public interface IServiceArchRegSetup : IServiceTargetStateSetup
    {
    }
}
