/*
 * Checks that the module registers its setup and per-thread ArchReg services, building a fresh
 * Host in each test. It also checks that loading a thread turns the definitions into register
 * definitions, cache stores, tracking registers and virtual state registers. The theories feed in
 * single malformed registers or virtual state registers. They check that Load, not Host
 * construction, fails with the expected exception type and message text.
 */
using System;
using System.Linq;
using Intel.DAL.Builders;
using Intel.DAL.Builders.ArchReg;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.ArchReg.Private;
using Intel.DAL.Services.ArchReg.Impl;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Services.TargetTopology;
using Xunit;

namespace Intel.DAL.Services.ArchReg.Tests
{
    public class ModuleAndLoadingTests
    {
        /// <summary>
        /// No Load is needed here. Looking up services on unloaded threads shows one setup object
        /// behind both setup interfaces, and one ArchReg service per thread that stays the same on
        /// repeated lookups.
        /// </summary>
        [Fact]
        public void InitializeRegistersOneSetupUnderBothInterfacesAndOneArchRegServicePerThread()
        {
            Host host = new Host();
            LNodeThread thread0 = new LNodeThread(host.Registry, "Thread0", "Core", "A0");
            LNodeThread thread1 = new LNodeThread(host.Registry, "Thread1", "Core", "A0");

            Assert.IsType<ServiceArchRegSetup>(host.Registry.GetService<IServiceArchRegSetup>());
            Assert.Same(host.Registry.GetService<IServiceArchRegSetup>(), host.Registry.GetService<IServiceTargetStateSetup>());
            Assert.IsType<ServiceArchReg>(thread0.GetService<IServiceArchReg>());
            Assert.Same(thread0.GetService<IServiceArchReg>(), thread0.GetService<IServiceArchReg>());
            Assert.NotSame(thread0.GetService<IServiceArchReg>(), thread1.GetService<IServiceArchReg>());
        }

        [Fact]
        public void LoadVertexBuildsRegistersWithChildrenSideEffectsBitstreamsAndWriteBackRanges()
        {
            // The path names the category, ArchReg.GPR.EAX, while other tests leave GPR out,
            // ArchReg.EAX, and still find the register.
            PhysicalArchRegDef eax = (PhysicalArchRegDef)new Host().Load().GetService<IServiceArchReg>().QueryRegisterDefs("ArchReg.GPR.EAX").Single();

            Assert.Equal(32, eax.Length);
            Assert.Equal(ECacheType.eCacheable, eax.CacheType);
            // Children keep definition order, AX then AH. AX gives no StartLocation, while AH
            // starts at bit 8.
            Assert.Equal(new[] { "AX", "AH" }, eax.ArchRegChildren.Keys);
            Assert.Equal(8, eax.ArchRegChildren["AH"].StartLocation);
            Assert.Equal(16, eax.ArchRegChildren["AX"].Length);
            Assert.Equal("Flush", eax.SideEffects[EArchRegOperation.eWrite][EArchRegSideEffectLocation.eAfter].Single().Method);
            // RD_LOW, RD_HIGH in the internal definitions reads as two names without the space
            // after the comma.
            Assert.Equal(new[] { "RD_LOW", "RD_HIGH" }, eax.ReadBitstream.BitStreamDefinition);
            Assert.Equal(new[] { "WR" }, eax.WriteBitstream.BitStreamDefinition);
            // 0-3__COMMA__16 gives the range 0 through 3, both ends included, followed by 16.
            Assert.Equal(new[] { 0, 1, 2, 3, 16 }, eax.WriteBackRanges);
        }

        [Fact]
        public void CacheHoldsTheDefaultValueWhereOneIsGivenAndAnInvalidZeroElsewhere()
        {
            LNodeThread thread = new Host().Load();

            // Only EAX gives a DefaultCacheValue, so its store starts valid at 0x12345678. EFER
            // gives none and gets an invalid store that still spans its 64 bits.
            BindDescriptorDataStoreValid eax = Host.Cache(thread, "ArchReg.EAX");
            Assert.True(eax.IsValid);
            Assert.Equal(0x12345678, (long)eax.Data.Value);

            BindDescriptorDataStoreValid efer = Host.Cache(thread, "ArchReg.MSR.EFER");
            Assert.False(efer.IsValid);
            Assert.Equal(64u, efer.Data.Bits);
            // The indexed MSR and the logical AX get no store of their own in the cache.
            Assert.Null(Host.Cache(thread, "ArchReg.MSR"));
            Assert.Null(Host.Cache(thread, "ArchReg.EAX.AX"));
        }

        [Fact]
        public void TrackedRegisterGetsTrackRegisterPathsForItselfAndItsGroups()
        {
            LNodeThread thread = new Host().Load();
            BaseArchRegDef eax = thread.GetService<IServiceArchReg>().QueryRegisterDefs("ArchReg.EAX").Single();

            // The tag joins two paths with a comma, EAX's own EAX_Track and its group's
            // GPRS_Track, both under ArchReg.TrackRegister.ewrite. The group path is also found
            // through ArchReg.GPRS_Track.
            Assert.Equal("ArchReg.TrackRegister.ewrite.EAX_Track,ArchReg.TrackRegister.ewrite.GPRS_Track", eax.Tags["TrackWhenWrittenRegister"]);
            Assert.Equal(new[] { "ArchReg.TrackRegister.ewrite.GPRS_Track" }, thread.GetService<IServiceArchReg>().QueryRegisterSNLs("ArchReg.GPRS_Track"));
            // The TrackRegister vertex has 2 bit indices, as many as the track paths in EAX's tag,
            // and its store starts valid.
            Assert.Equal(2, Host.Nav(thread, "ArchReg.TrackRegister").Size);
            Assert.True(Host.Cache(thread, "ArchReg.TrackRegister").IsValid);
        }

        [Fact]
        public void RootLogicalIndexRegisterIsTrackedAndFiledUnderItself()
        {
            // IDX is a logical index register sitting straight under a category with no physical
            // parent, yet it still gets a track path named after itself.
            IServiceArchReg archReg = new Host("<Category Name='C'><LogicalIndexArchRegDef Name='IDX' Length='8' TrackWhenWritten='true' /></Category>")
                .Load().GetService<IServiceArchReg>();

            Assert.Equal("ArchReg.TrackRegister.ewrite.IDX_Track", archReg.QueryRegisterDefs("ArchReg.IDX").Single().Tags["TrackWhenWrittenRegister"]);
            archReg.EnableRegisterChangedEvents("key", new[] { "IDX" });
            // The filter is keyed by IDX itself. The cast relies on the service also implementing
            // IServiceArchRegPrivate.
            Assert.Equal(new[] { "IDX" }, ((IServiceArchRegPrivate)archReg).GetRegisterChangedEventsFilter().Keys);
        }

        [Fact]
        public void LoadsWhereTheDefinitionsHaveNoInternalDefinitionsTable()
        {
            Host host = new Host();
            // This is registered after Host construction but before Load, and the test relies on
            // Load seeing this wrapper.
            host.Registry.RegisterInstance<IServiceTargetDefinitions>(new WithoutInternalDefinitions(host.Registry.GetService<IServiceTargetDefinitions>()));

            PhysicalArchRegDef eax = (PhysicalArchRegDef)host.Load().GetService<IServiceArchReg>().QueryRegisterDefs("ArchReg.EAX").Single();

            Assert.Equal(32, eax.Length);
            Assert.Null(eax.ReadBitstream);
        }

        /// <summary>Target definitions that answer null for the ArchRegInternalDefs table, as a target without one may.</summary>
        private sealed class WithoutInternalDefinitions : IServiceTargetDefinitions
        {
            private readonly IServiceTargetDefinitions _tdefs;

            public WithoutInternalDefinitions(IServiceTargetDefinitions tdefs)
            {
                _tdefs = tdefs;
            }

            public IStateNavIterator GetTables(LNode node, string strTableName)
            {
                // The wrapper returns null, not an empty iterator, for the internal-definitions
                // table, and every other table comes from the wrapped service.
                return strTableName == "ArchRegInternalDefs" ? null : _tdefs.GetTables(node, strTableName);
            }
        }

        [Fact]
        public void VirtualStateRegisterLaysItsBoundRegistersSideBySideInOneStore()
        {
            LNodeThread thread = new Host().Load();
            BaseArchRegDef minState = thread.GetService<IServiceArchReg>().QueryRegisterDefs("ArchReg.MinState").Single();
            BindDescriptorDataStoreValid minStateStore = Host.Cache(thread, "ArchReg.MinState");
            BindDescriptorDataStoreValid ecxStore = Host.Cache(thread, "ArchReg.GPR.ECX");

            // MinState's 64 bits are the 32 of EBX plus the 32 of ECX. ECX's store shares
            // MinState's data object at offset 32.
            Assert.Equal(64, minState.Length);
            Assert.Equal(new[] { "EBX_Track", "ECX_Track" }, minState.ArchRegChildren.Keys);
            Assert.Same(minStateStore.Data, ecxStore.Data);
            Assert.Equal(32, ecxStore.Offset);

            IStateNav ecx = Host.Nav(thread, "ArchReg.GPR.ECX");
            // Nav gives a navigator with no container, and Write throws when no store is bound, so
            // the cache container must be set first.
            ecx.Container = Host.CacheContainer(thread);
            ecx.Write(new BitData(32, 0xAB));
            // The cast comes before the shift. An int 0xAB shifted by 32 would shift by 0 and stay
            // 0xAB, while a long gives 0xAB00000000.
            Assert.Equal((long)0xAB << 32, (long)minStateStore.Data.Value);
        }

        [Theory]
        [InlineData("<LogicalArchRegDef Name='L' Length='16' />", typeof(ParseTargetDefinitionException), "longer than its parent")]
        [InlineData("<LogicalArchRegDef Name='L' Length='8' StartLocation='4' />", typeof(ParseTargetDefinitionException), "outside its parent")]
        [InlineData("<LogicalArchRegDef Name='L' Length='4' CacheType='eCacheable' />", typeof(ParseTargetDefinitionException), "can't be cacheable")]
        [InlineData("<SideEffects><eRead Location='eBefore' /></SideEffects>", typeof(ParseTargetDefinitionException), "Unable to load register side effects")]
        public void InvalidRegisterChildFailsTheLoad(string strChild, Type exceptionType, string strMessage)
        {
            Host host = new Host("<PhysicalArchRegDef Name='R' Length='8'>" + strChild + "</PhysicalArchRegDef>");

            Exception e = Assert.Throws(exceptionType, () => host.Load());
            Assert.Contains(strMessage, e.Message);
        }

        [Theory]
        [InlineData("", "names no register list service")]
        [InlineData("RegisterListService='IServiceOther'", "is not supported")]
        public void VirtualStateRegisterNeedsASupportedRegisterListService(string strAttribute, string strMessage)
        {
            Host host = new Host("<PhysicalArchRegDef Name='V' VirtualStateRegister='true' " + strAttribute + " />");

            Assert.Contains(strMessage, Assert.Throws<ArchRegSetupException>(() => host.Load()).Message);
        }

        [Fact]
        public void DeviceWithoutSteppingIsRefused()
        {
            // The LNodeThread constructor accepts a null stepping without a check, so the
            // exception comes from later inside Load.
            Assert.Throws<ArchRegArgumentNullException>(() => new Host().Load(null));
        }
    }
}
