/*
 * Sets up the ArchReg module for tests the way a host would. The constructor wraps the given
 * register definitions and a fixed internal-definitions table in one target-definitions XML
 * document. It registers a definitions service read from that document, the event broker and a
 * per-thread target-state service type, and only then calls the module's Initialize. Load builds a
 * device thread and hands its target state to the setup service that Initialize registered. Nav,
 * CacheContainer and Cache read back what that load produced.
 */
using System.IO;
using Intel.Composite.Interface;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.ArchReg.Impl;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Services.TargetTopology;
using Settings = Intel.DAL.Services.ArchReg.Properties.ArchReg;

namespace Intel.DAL.Services.ArchReg.Tests
{
    /// <summary>Joins the module as the host does: registry, event broker, definitions, module Initialize.</summary>
    internal sealed class Host
    {
        /// <summary>
        /// Attribute values are quoted with apostrophes, which the constructor turns into double
        /// quotes. EAX carries a default cache value, two logical children, a side effect, tracking
        /// in group GPRS and write-back ranges that the tests expect to read as 0, 1, 2, 3 and 16.
        /// EBX and ECX bind to the virtual MinState. STATUS appears under both FPU and SSE.
        /// </summary>
        public const string Definitions = @"
<Category Name='GPR'>
  <PhysicalArchRegDef Name='EAX' Length='32' CacheType='eCacheable' DefaultCacheValue='0x12345678'
      TrackWhenWritten='true' TrackRegisterGroups='GPRS' WriteBackRanges='0-3__COMMA__16'>
    <LogicalArchRegDef Name='AX' Length='16' />
    <LogicalArchRegDef Name='AH' Length='8' StartLocation='8' />
    <SideEffects><eWrite Location='eAfter' Method='Flush' /></SideEffects>
  </PhysicalArchRegDef>
  <PhysicalArchRegDef Name='EBX' Length='32' CacheType='eCacheable' BindsToVirtualStateRegister='MinState' />
  <PhysicalArchRegDef Name='ECX' Length='32' CacheType='eCacheable' BindsToVirtualStateRegister='MinState' />
  <PhysicalArchRegDef Name='MinState' VirtualStateRegister='true' RegisterListService='IServiceExecutionControl' />
  <PhysicalIndexArchRegDef Name='MSR' Length='64' CacheType='eIndexed'>
    <LogicalIndexArchRegDef Name='EFER' Length='64' CacheType='eCacheable' />
  </PhysicalIndexArchRegDef>
</Category>
<Category Name='FPU'><PhysicalArchRegDef Name='STATUS' Length='16' /></Category>
<Category Name='SSE'><PhysicalArchRegDef Name='STATUS' Length='32' /></Category>";

        /// <summary>
        /// The tests expect these texts to give EAX a read bitstream of RD_LOW and RD_HIGH and a
        /// write bitstream of WR.
        /// </summary>
        public const string InternalDefinitions = "<EAX><Read>RD_LOW, RD_HIGH</Read><Write>WR</Write></EAX>";

        public readonly ServiceRegistry Registry = new ServiceRegistry();
        public readonly EventBroker EventBroker = new EventBroker();

        public Host(string strDefinitions = Definitions)
        {
            string strPath = Path.GetTempFileName();
            // Every apostrophe becomes a double quote, so a definition can't hold a literal
            // apostrophe in a value. The caller's text lands inside ArchRegDefs, so a test may
            // pass a bare register element with no Category around it.
            File.WriteAllText(strPath, "<TargetDefinitions><ArchRegDefs>" + strDefinitions.Replace('\'', '"')
                + "</ArchRegDefs><ArchRegInternalDefs>" + InternalDefinitions + "</ArchRegInternalDefs></TargetDefinitions>");
            Registry.RegisterInstance<IServiceTargetDefinitions>(new ServiceTargetDefinitions(strPath));
            // ServiceTargetDefinitions parses the whole file in its constructor, so the service
            // stays usable after the file is deleted here.
            File.Delete(strPath);
            Registry.RegisterInstance<IEventBroker>(EventBroker);
            Registry.RegisterServiceTypeByDiscriminator<IServiceTargetState, ServiceTargetState, LNodeThread>();
            new ServiceArchRegModule(Registry).Initialize();
        }

        /// <summary>A device thread with the ArchReg definitions loaded into its target state.</summary>
        public LNodeThread Load(string strStepping = "A0")
        {
            LNodeThread thread = new LNodeThread(Registry, "Thread0", "Core", strStepping);
            ServiceTargetState targetState = (ServiceTargetState)thread.GetService<IServiceTargetState>();
            // ServiceTargetState is both the service and the IStateVertexLoadable. The vertices
            // that the setup loads therefore go into the same state that
            // ResolveStateNavigationLanguageIntoTargetStatePackageList later searches.
            Registry.GetService<IServiceTargetStateSetup>().LoadVertex(targetState, targetState);
            return thread;
        }

        /// <summary>The navigator of the one vertex that the SNL names.</summary>
        public static IStateNav Nav(LNodeThread thread, string strSNL)
        {
            // Only the first match is used. The target state answers null when nothing matches, so
            // an SNL that names no vertex throws here instead of giving null.
            return thread.GetService<IServiceTargetState>().ResolveStateNavigationLanguageIntoTargetStatePackageList(strSNL)[0].TargetStateNav;
        }

        public static IStateContainer CacheContainer(LNodeThread thread)
        {
            string strCache = Settings.Default.ArchRegCacheNamePrefix + Settings.Default.DefaultCacheInvalidationTemporality;
            return thread.GetService<IServiceTargetState>().GetContainer(strCache);
        }

        /// <summary>The data store bound to that vertex in the ArchReg cache container.</summary>
        public static BindDescriptorDataStoreValid Cache(LNodeThread thread, string strSNL)
        {
            // The tests expect null here for ArchReg.MSR and ArchReg.EAX.AX.
            return CacheContainer(thread).GetDataStore(Nav(thread, strSNL).Vertex);
        }
    }
}
