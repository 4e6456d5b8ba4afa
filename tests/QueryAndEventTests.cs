/*
 * Tests the architectural register service's name queries and its register-changed event filters,
 * each against a freshly loaded host thread. Queries resolve a dotted name to register definitions
 * or full paths. Enabling events under a client key files each name under its physical register in
 * a shared filter map, and disabling the key removes those entries. Publishing a change fires one
 * general event and, for every client whose filter covers that register, a keyed event per filed
 * name. The final test publishes while another task keeps enabling and disabling a key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Intel.DAL.Builders;
using Intel.DAL.Services.ArchReg.Private;
using Intel.DAL.Services.TargetTopology;
using Xunit;

namespace Intel.DAL.Services.ArchReg.Tests
{
    public class QueryAndEventTests
    {
        private readonly Host _host = new Host();
        private readonly LNodeThread _thread;
        private readonly IServiceArchReg _archReg;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with its own host and no
        /// enabled keys.
        /// </summary>
        public QueryAndEventTests()
        {
            _thread = _host.Load();
            _archReg = _thread.GetService<IServiceArchReg>();
        }

        [Fact]
        public void QueryRegisterDefsGivesTheDefinitionThatADottedNameResolvesTo()
        {
            // Single fails the test if the name resolves to no definition or to more than one.
            BaseArchRegDef ax = _archReg.QueryRegisterDefs("ArchReg.EAX.AX").Single();

            Assert.IsType<LogicalArchRegDef>(ax);
            Assert.Equal("AX", ax.Name);
            Assert.Equal("EAX", ax.ArchRegParent.Name);
        }

        [Fact]
        public void QueryRegisterSNLsGivesEachFullPathThatADottedNameResolvesTo()
        {
            // A short name gains its group and parent in the full path, and an ambiguous name
            // returns every match, here in FPU-then-SSE order.
            Assert.Equal(new[] { "ArchReg.GPR.EAX.AX" }, _archReg.QueryRegisterSNLs("ArchReg.AX"));
            Assert.Equal(new[] { "ArchReg.FPU.STATUS", "ArchReg.SSE.STATUS" }, _archReg.QueryRegisterSNLs("ArchReg.STATUS"));
        }

        [Fact]
        public void QueriesRefuseAnEmptyNameAndGiveNothingForANameThatMatchesNothing()
        {
            // Empty and null names give the same exception, while an unknown name gives an empty
            // result rather than an exception.
            Assert.Throws<ArchRegArgumentNullException>(() => _archReg.QueryRegisterDefs(""));
            Assert.Throws<ArchRegArgumentNullException>(() => _archReg.QueryRegisterSNLs(null));
            Assert.Empty(_archReg.QueryRegisterDefs("ArchReg.NOPE"));
            Assert.Empty(_archReg.QueryRegisterSNLs("ArchReg.NOPE"));
        }

        [Fact]
        public void EnableFilesEachNameUnderItsPhysicalRegisterUntilTheKeyIsDisabled()
        {
            string[] names = { "AX", "EAX", "EFER" };
            // The map is read before enabling and checked afterwards, so it is the live instance
            // the service changes. It is keyed by physical register, then by client key, then
            // holds the names.
            Dictionary<string, Dictionary<string, HashSet<string>>> filters = ((IServiceArchRegPrivate)_archReg).GetRegisterChangedEventsFilter();

            _archReg.EnableRegisterChangedEvents("key", names);

            // The stored filter is the very array passed in.
            Assert.Same(names, _archReg.GetRegisterChangedEventsFilter("key"));
            Assert.True(_archReg.TryGetRegisterChangedEventsFilter("key", out string[] filter));
            Assert.Same(names, filter);
            // AX and EAX both file under EAX, while EFER files under itself.
            Assert.Equal(new[] { "AX", "EAX" }, filters["EAX"]["key"]);
            Assert.Equal(new[] { "EFER" }, filters["EFER"]["key"]);

            _archReg.DisableRegisterChangedEvents("key");

            Assert.False(_archReg.TryGetRegisterChangedEventsFilter("key", out filter));
            Assert.Null(filter);
            // Removing the only key also drops the emptied physical-register entries.
            Assert.Empty(filters);
        }

        [Fact]
        public void EnableAndDisableRefuseBadKeysAndNames()
        {
            _archReg.EnableRegisterChangedEvents("key", new[] { "EAX" });

            // A key can be enabled only once, until it is disabled.
            Assert.Throws<ArchRegSetupException>(() => _archReg.EnableRegisterChangedEvents("key", new[] { "ECX" }));
            Assert.Throws<ArchRegArgumentNullException>(() => _archReg.EnableRegisterChangedEvents("", new[] { "ECX" }));
            Assert.Throws<ArchRegArgumentNullException>(() => _archReg.EnableRegisterChangedEvents("other", new string[0]));
            Assert.Throws<MissingArchRegException>(() => _archReg.EnableRegisterChangedEvents("other", new[] { "NOPE" }));
            // STATUS resolves to two registers, so it is rejected as invalid rather than missing.
            Assert.Throws<InvalidArchRegException>(() => _archReg.EnableRegisterChangedEvents("other", new[] { "STATUS" }));
            // Disabling an unknown key throws, whereas TryGet reports false even for a null key.
            Assert.Throws<ArchRegSetupException>(() => _archReg.DisableRegisterChangedEvents("other"));
            Assert.False(_archReg.TryGetRegisterChangedEventsFilter("other", out _));
            Assert.False(_archReg.TryGetRegisterChangedEventsFilter(null, out _));
        }

        [Fact]
        public void WithoutValidationEachNameIsFiledUnderItself()
        {
            IServiceArchRegPrivate archRegPrivate = (IServiceArchRegPrivate)_archReg;
            // With validation off, names are not resolved, so each name, even an unknown one,
            // becomes its own map key.
            archRegPrivate.SetValidationMode(false);

            _archReg.EnableRegisterChangedEvents("key", new[] { "AX", "NOPE" });

            Assert.Equal(new[] { "AX", "NOPE" }, archRegPrivate.GetRegisterChangedEventsFilter().Keys);
        }

        [Fact]
        public void PublishFiresTheGeneralEventAndOneKeyedEventPerClientName()
        {
            List<RegisterChangedEventPayload> general = new List<RegisterChangedEventPayload>();
            List<string> keyed = new List<string>();
            _host.EventBroker.GetEvent<RegisterChangedEvent>().Subscribe(general.Add);
            _host.EventBroker.GetEventByDiscriminatorInstance<RegisterChangedEvent, string>("key").Subscribe(p => keyed.Add(p.RegisterName));
            _archReg.EnableRegisterChangedEvents("key", new[] { "EAX", "AX" });

            IServiceArchRegPrivate archRegPrivate = (IServiceArchRegPrivate)_archReg;
            // EAX has both filed names under "key", so the keyed event fires twice in enable
            // order. ECX has no filter and fires only the general event.
            archRegPrivate.PublishRegisterChangedEvent("EAX");
            archRegPrivate.PublishRegisterChangedEvent("ECX");

            Assert.Equal(new[] { "EAX", "ECX" }, general.Select(p => p.RegisterName));
            Assert.All(general, p => Assert.Same(_thread, p.DeviceNode));
            Assert.Equal(new[] { "EAX", "AX" }, keyed);
        }

        [Fact]
        public async Task PublishWhileAnotherThreadEnablesAndDisablesKeys()
        {
            IServiceArchRegPrivate archRegPrivate = (IServiceArchRegPrivate)_archReg;
            _archReg.EnableRegisterChangedEvents("key", new[] { "EAX" });
            // AX files under EAX, so each cycle changes the same entry that publishing reads.
            Task toggling = Task.Run(() =>
            {
                for (int i = 0; i < 2000; i++)
                {
                    _archReg.EnableRegisterChangedEvents("other", new[] { "AX" });
                    _archReg.DisableRegisterChangedEvents("other");
                }
            });

            while (!toggling.IsCompleted)
            {
                archRegPrivate.PublishRegisterChangedEvent("EAX");
            }
            // Awaiting rethrows any exception from the toggling task, so a failure there fails the
            // test.
            await toggling;
        }
    }
}
