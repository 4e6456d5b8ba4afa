/*
 * Builds a tree of architectural-register state for the current device and hands it to a loadable
 * vertex. LoadVertex holds a lock and calls _Initialize to set up per-load state: the state
 * factory, a root vertex tagged for read access, a navigator, the definitions and cache
 * containers, and empty tracking sets. It then walks the "ArchRegDefs" tables from the target
 * definitions service, and _GetArchRegStateRootHelper turns each definition node recursively into
 * a category vertex, a register definition with its own vertex and bindings, a side-effect list or
 * a deferred virtual register. After the walk, a hidden tracking register is built from the
 * track-when-read and track-when-written tags. Virtual state registers and storage-owning
 * cacheable registers are then bound to the cache container, and the root is loaded.
 * _NavigatorIndex is the shared lookup that the later steps search, and _Cleanup empties all
 * per-load fields in a finally block, so the helpers only work inside LoadVertex.
 */
using System;
using System.Collections.Generic;
using Intel.DAL.Common.IState;
using Intel.DAL.Common.IState.Lib;
using Intel.DAL.Builders;
using Intel.DAL.Builders.ArchReg;
using Intel.DAL.Builders.Common.Impl;
using Intel.DAL.Services.ArchReg.Properties;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.TargetDefinitions;
using Intel.DAL.Common.BinaryUtilities;
using Intel.DAL.Services.TargetState.Properties;
using Intel.Composite.Interface;
using log4net;

namespace Intel.DAL.Services.ArchReg.Impl
{
  /// <summary>
  /// Implements both setup interfaces with one instance. Only the type-name map, the service
  /// registry and the cached target definitions service survive from one LoadVertex call to the
  /// next; every other field is rebuilt by _Initialize and cleared by _Cleanup.
  /// </summary>
  public class ServiceArchRegSetup : MarshalByRefObject, IServiceArchRegSetup, IServiceTargetStateSetup
  {
    #region Logger

    static readonly ILog s_logger = LogManager.GetLogger(typeof(ServiceArchRegSetup));

    #endregion

    #region Ctor


    /// <summary>
    /// Maps the text of a definition node's "type" tag to the kind of node it is. The default
    /// comparer makes the lookup case-sensitive. A node whose type is missing or not listed here
    /// becomes neither a category nor a register, but its children are still walked.
    /// </summary>
    private Dictionary<string, ETargetDefNodeName> dictTargetDefNodeNames = new Dictionary<string, ETargetDefNodeName>();
    /// <summary>
    /// Keeps the registry so LoadVertex can look up the target definitions service on first use; no
    /// service is resolved at construction.
    /// </summary>
    public ServiceArchRegSetup(IServiceRegistry serviceRegistry)
    {
      this._serviceRegistry = serviceRegistry;
      s_logger.InfoFormat("ServiceArchRegSetup()");

      dictTargetDefNodeNames.Add("Category", ETargetDefNodeName.Category);
      dictTargetDefNodeNames.Add("LogicalArchRegDef", ETargetDefNodeName.LogicalArchRegDef);
      dictTargetDefNodeNames.Add("LogicalIndexArchRegDef", ETargetDefNodeName.LogicalIndexArchRegDef);
      dictTargetDefNodeNames.Add("PhysicalArchRegDef", ETargetDefNodeName.PhysicalArchRegDef);
      dictTargetDefNodeNames.Add("PhysicalIndexArchRegDef", ETargetDefNodeName.PhysicalIndexArchRegDef);
      dictTargetDefNodeNames.Add("SideEffects", ETargetDefNodeName.SideEffects);
    }

    #endregion

    #region Private Data

    private IStateFactory _StateFactory = null;

    private ITargetStateContainer _DefinitionsContainer = null;
    private ITargetStateContainer _CacheContainer = null;

    private IServiceTargetState _TargetStateService = null;

    private IStateVertex _VertexStateRoot = null;
    private IStateNav _StateRootNav = null;
    private LNode _LogicalNode = null;

    /// <summary>
    /// Holds, for each operation, the distinct storage-owning definitions whose track-when tag is
    /// true. _AddTrackRegister fills it, and _HandleTrackingRegister builds a track register only
    /// when either set is non-empty.
    /// </summary>
    private Dictionary<EArchRegOperation, HashSet<BaseArchRegDef>> _RegistersToTrack = null;
    /// <summary>
    /// Holds, for each operation, the names that each get one tracking bit: every tracked
    /// register's own name plus its comma-separated group names. Being a set, a group name shared
    /// by several registers gets a single bit. The two counts together give the track register's
    /// length.
    /// </summary>
    private Dictionary<EArchRegOperation, HashSet<string>> _RegisterTrackGroups = null;

    /// <summary>
    /// Maps a vertex name to every navigator/definition pair created under that name. Names can
    /// repeat in different branches, so each value is a list. The _GetRegisterDef fallback, the
    /// virtual-register search and cache setup all enumerate it.
    /// </summary>
    private Dictionary<string, List<KeyValuePair<IStateNav, BaseArchRegDef>>> _NavigatorIndex = null;

    /// <summary>
    /// Definitions tagged as virtual state registers. They get no vertex during the walk;
    /// _SetupCachingContainerForAllRegisters builds them once all real registers exist.
    /// </summary>
    private HashSet<BaseArchRegDef> _VirtualStateRegisters = null;

    private IServiceRegistry _serviceRegistry;
    /// <summary>
    /// Resolved on the first LoadVertex call and kept afterwards, because _Cleanup does not clear
    /// it.
    /// </summary>
    private IServiceTargetDefinitions _tdefs=null;
    #endregion

    #region Helpers

    /// <summary>
    /// Serializes LoadVertex, because all per-load state lives in shared instance fields.
    /// </summary>
    object _objSynchronization = new object();

    /// <summary>
    /// Each step depends on the one before: the factory comes from the target state service, and
    /// the root vertex, navigator and containers come from the factory. Any null result throws at
    /// once, and LoadVertex's finally block still clears whatever was already set.
    /// </summary>
    private void _Initialize(IServiceTargetState TargetStateService, IStateVertexLoadable LoadableVertex)
    {
      this._TargetStateService = TargetStateService;
      if (this._TargetStateService == null)
      {
        throw new ArchRegArgumentNullException("this._TargetStateService");
      }

      if (LoadableVertex == null)
      {
        throw new ArchRegArgumentNullException("LoadableVertex");
      }

      this._StateFactory = this._TargetStateService.GetTargetStateFactory();
      if (this._StateFactory == null)
      {
        throw new ArchRegArgumentNullException("this._StateFactory");
      }

      // The root vertex's access-type tag holds the enum name of ERead, so the whole tree is
      // created with read access.
      Dictionary<string, string> Tags = new Dictionary<string, string>();
      Tags.Add(TargetState.Properties.TargetState.Default.EStateAccessTypeTag, EStateAccessType.ERead.ToString());
      this._VertexStateRoot = this._StateFactory.CreateVertex(new NodeProps() { Tags = Tags }, ArchReg.Properties.ArchReg.Default.LoadableVertexName);
      if (this._VertexStateRoot == null)
      {
        throw new ArchRegArgumentNullException("this._VertexStateRoot");
      }

      this._StateRootNav = this._StateFactory.CreateNavAtFirstInstances(this._VertexStateRoot);
      if (this._StateRootNav == null)
      {
        throw new ArchRegArgumentNullException("this._StateRootNav");
      }

      this._LogicalNode = this._TargetStateService.GetDeviceNode() as LNode;
      if (this._LogicalNode == null)
      {
        throw new ArchRegArgumentNullException("this._LogicalNode");
      }
                  // The device node must have a device type. Stepping may be null only when the
                  // AllowNullSteppingInDeviceFamilyName setting permits it.
                  if (_LogicalNode.DeviceType == null)
                      throw new ArchRegArgumentNullException("LogicalNode.DeviceType");
                  if (_LogicalNode.Stepping == null && !ArchReg.Properties.ArchReg.Default.AllowNullSteppingInDeviceFamilyName)
                      throw new ArchRegArgumentNullException("LogicalNode.Stepping");

        
      // Both operations get empty sets here, so later indexing by eRead or eWrite never finds a
      // missing key.
      this._RegistersToTrack = new Dictionary<EArchRegOperation, HashSet<BaseArchRegDef>>();
      this._RegistersToTrack.Add(EArchRegOperation.eRead, new HashSet<BaseArchRegDef>());
      this._RegistersToTrack.Add(EArchRegOperation.eWrite, new HashSet<BaseArchRegDef>());

      this._RegisterTrackGroups = new Dictionary<EArchRegOperation, HashSet<string>>();
      this._RegisterTrackGroups.Add(EArchRegOperation.eRead, new HashSet<string>());
      this._RegisterTrackGroups.Add(EArchRegOperation.eWrite, new HashSet<string>());

      this._NavigatorIndex = new Dictionary<string, List<KeyValuePair<IStateNav, BaseArchRegDef>>>();

      // The definitions container is created with the default (zero) temporality and scope if it
      // does not exist yet. It carries the object bindings from each register vertex to its
      // definition.
      this._DefinitionsContainer = this._ObtainTargetStateContainerTemplate(ArchReg.Properties.ArchReg.Default.ArchRegDefinitionsContainerName, 0, 0);
      if (this._DefinitionsContainer == null)
      {
        throw new ArchRegSetupException(ArchReg.Properties.ArchReg.Default.UnableToCreateDefinitionsContainerException);
      }

      // The cache container is the per-thread container whose name and invalidation temporality
      // come from settings; see _ObtainTargetStateContainerTemplate.
      this._CacheContainer = this._ObtainTargetStateContainerCacheTemplate();
      if (this._CacheContainer == null)
      {
        throw new ArchRegSetupException(ArchReg.Properties.ArchReg.Default.UnableToCreateCacheContainerException);
      }

      this._VirtualStateRegisters = new HashSet<BaseArchRegDef>();
    }

    /// <summary>
    /// Drops every per-load reference so nothing from one load reaches the next.
    /// dictTargetDefNodeNames, _serviceRegistry and _tdefs are deliberately left as they are.
    /// </summary>
    private void _Cleanup()
    {
      this._StateFactory = null;

      this._DefinitionsContainer = null;
      this._CacheContainer = null;

      this._TargetStateService = null;

      this._VertexStateRoot = null;

      this._StateRootNav = null;

      this._LogicalNode = null;

      this._RegistersToTrack = null;

      this._RegisterTrackGroups = null;

      this._NavigatorIndex = null;

      this._VirtualStateRegisters = null;
    }
    #endregion

    #region IServiceArchRegSetup Members

    /// <summary>
    /// Runs the whole build under the lock: initialize, walk definitions, build tracking, bind
    /// caches, then load. Any exception passes to the caller, but _Cleanup always runs, so a failed
    /// load leaves no half-built state in the fields.
    /// </summary>
    public void LoadVertex(IServiceTargetState TargetStateService, IStateVertexLoadable LoadableVertex)
    {
      lock (this._objSynchronization)
      {
        try
        {
          this._Initialize(TargetStateService, LoadableVertex);

          // The device node is fetched again here and used as the key when asking the target
          // definitions service for tables.
          LNode logicalNode = TargetStateService.GetDeviceNode() as LNode;
          if (this._LogicalNode == null)
          {
            throw new ArchRegArgumentNullException("TargetStateService.GetDeviceNode()");
          }
          // Looks up the target definitions service only once, then reuses it on later loads; a
          // missing registry or a null service throws.
          if (this._tdefs == null)
          {
            if (this._serviceRegistry == null)
            {
              throw new ArchRegSetupException("ServiceRegistry is null, can't ask for TargetDefinitions.");
            }
            this._tdefs = _serviceRegistry.GetService<IServiceTargetDefinitions>();
            if (this._tdefs == null)
            {
              throw new ArchRegSetupException("ArchReg Service received a null instance of TDefs Service from MF");
            }
          }
          // ArchRegDefs supplies the register definition trees. ArchRegInternalDefs supplies extra
          // per-register definitions, matched by register name in GetInternalDefNav, and
          // bit-stream nodes read in _AttachBaseArchRegDefBitStreams.
          IStateNavIterator archRegDefinitionsNavs = this._tdefs.GetTables(logicalNode, "ArchRegDefs");
          IStateNavIterator archRegInternalDefNavs = this._tdefs.GetTables(logicalNode, "ArchRegInternalDefs");

          // When no definition tables come back, nothing is built and LoadableVertex.Load is never
          // called; cleanup still runs.
          if (archRegDefinitionsNavs != null)
          {
            foreach (IStateNav ArchRegDefsNav in archRegDefinitionsNavs)
            {
              // Each child of a table node starts a recursive walk, attached under the shared root
              // vertex with no parent definition.
              foreach (IStateNav ArchRegStateRootNav in ArchRegDefsNav.GetNextGenNodes())
              {
                this._GetArchRegStateRootHelper(ArchRegStateRootNav, archRegInternalDefNavs, this._VertexStateRoot, null);
              }
            }

            // The tracking register has to wait until the walk ends, since its length is the
            // number of names collected during it. Cache setup comes after that so it also covers
            // the track register's nodes, which are then in _NavigatorIndex.
            this._HandleTrackingRegister();
            this._SetupCachingContainerForAllRegisters();

            // Load is called only after every vertex, binding and tag is in place.
            LoadableVertex.Load(this._VertexStateRoot);
          }
        }
        finally
        {
          this._Cleanup();
        }
      }
    }
    /// <summary>
    /// Returns null; this class supplies no loaders at tree initialization and does all its work in
    /// LoadVertex.
    /// </summary>
    public List<TargetStateLoader> LoadOnTreeInitialization(Node TargetDevice)
    {
      return null;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Binds cache storage in two passes over state built by the walk.
    /// </summary>
    private void _SetupCachingContainerForAllRegisters()
    {
      // Virtual registers go first. Their real sub-registers get bindings into the virtual
      // register's data here, and the second pass skips anything tagged as bound to a virtual
      // register, so those bindings are not replaced.
      foreach (BaseArchRegDef Register in this._VirtualStateRegisters)
      {
        this._HandleVirtualStateRegister(Register);
      }

      foreach (string VertexName in this._NavigatorIndex.Keys)
      {
        foreach (KeyValuePair<IStateNav, BaseArchRegDef> StateNode in this._NavigatorIndex[VertexName])
        {
          // Only cacheable definitions that own storage get a cache binding: a physical register,
          // or an indexed logical register directly under a physical indexed register. A plain
          // LogicalArchRegDef is skipped because _CreateVertexForArchRegDef makes it a bit range
          // inside its parent's vertex.
          if (StateNode.Value.CacheType != ECacheType.eNotCacheable)
          {
            if (StateNode.Value.GetType() == typeof(PhysicalArchRegDef)
            ||
              (StateNode.Value.GetType() == typeof(LogicalIndexArchRegDef)
              && StateNode.Value.ArchRegParent != null
              && StateNode.Value.ArchRegParent.GetType() == typeof(PhysicalIndexArchRegDef))
            )
            {
              // Excludes the virtual register's own vertex and every register whose definition
              // names a virtual register it binds to; both are served by the virtual register's
              // data.
              if (!StateNode.Key.Vertex.Properties.HasTag(ArchReg.Properties.ArchReg.Default.VirtualStateRegisterTag)
                && !StateNode.Value.Tags.ContainsKey(ArchReg.Properties.ArchReg.Default.BindsToVirtualStateRegisterTag)
                )
              {
                this._SetupCacheContainerForRegister(StateNode);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Acts only when the navigator reports no value, so a node bound earlier keeps its binding.
    /// The initial data is a BitData of the navigator's size, marked not valid. A
    /// default-cache-value tag string takes priority; otherwise a physical definition's
    /// DefaultCacheValue of zero or more is used, and either one marks the store valid. For
    /// example, the track register carries the tag "0", so it starts valid.
    /// </summary>
    private void _SetupCacheContainerForRegister(KeyValuePair<IStateNav, BaseArchRegDef> StateNode)
    {
      if (!StateNode.Key.HasValue)
      {
        StateNode.Key.Container = this._CacheContainer;

        BitData bdCacheValue = new BitData((uint)StateNode.Key.Size);
        bool bDataStoreValid = false;
        string strTagCacheValue;

        PhysicalArchRegDef pard = StateNode.Value as PhysicalArchRegDef;
        if (StateNode.Value.Tags.TryGetValue(ArchReg.Properties.ArchReg.Default.DefaultCacheValueTag, out strTagCacheValue))
        {
          bdCacheValue = new BitData((uint)StateNode.Key.Size, strTagCacheValue);
          bDataStoreValid = true;
        }
        else if (pard != null && pard.DefaultCacheValue > -1)
        {
          bdCacheValue = new BitData((uint)StateNode.Key.Size, pard.DefaultCacheValue);
          bDataStoreValid = true;
        }

        // The binding offset is the definition's StartLocation, and the store allows both read and
        // write.
        BindDescriptorDataStoreValid binderValid = new BindDescriptorDataStoreValid() { IsValid = bDataStoreValid, Data = bdCacheValue, Offset = StateNode.Value.StartLocation, Perms = EPerm.eReadWrite };
        this._StateFactory.SetDataStoreBinding(StateNode.Key, binderValid);

        // Writes the initial value through the navigator once the binding exists, so the container
        // starts out holding it.
        StateNode.Key.Write(bdCacheValue);
      }
    }

    /// <summary>
    /// Collects every indexed pair whose definition has a binds-to tag naming this virtual
    /// register, compared case-insensitively. Only physical registers and indexed logical registers
    /// under a physical indexed register are kept, and any node whose own vertex is a virtual state
    /// register is dropped. The result follows the index's enumeration order, and that order later
    /// decides each sub-register's bit offset.
    /// </summary>
    private List<KeyValuePair<IStateNav, BaseArchRegDef>> GetVirtualStateSubRegisters(string VirtualRegisterName)
    {
      string strBindsToVirtualStateRegisterTag = ArchReg.Properties.ArchReg.Default.BindsToVirtualStateRegisterTag;
      string leafVirtualRegisterName;
      List<KeyValuePair<IStateNav, BaseArchRegDef>> VirtualStateSubRegisters = new List<KeyValuePair<IStateNav, BaseArchRegDef>>();

      foreach (string VertexName in this._NavigatorIndex.Keys)
      {
        foreach (KeyValuePair<IStateNav, BaseArchRegDef> Current in this._NavigatorIndex[VertexName])
        {
          if (Current.Value.Tags.TryGetValue(strBindsToVirtualStateRegisterTag, out leafVirtualRegisterName)
            && string.Compare(leafVirtualRegisterName, VirtualRegisterName, true) == 0
            )
          {
            if (Current.Value.GetType() == typeof(PhysicalArchRegDef)
              ||
              (Current.Value.GetType() == typeof(LogicalIndexArchRegDef)
                &&
                Current.Value.ArchRegParent != null
                && Current.Value.ArchRegParent.GetType() == typeof(PhysicalIndexArchRegDef)
              )
            )
            {
              if (!Current.Key.Vertex.Properties.HasTag(ArchReg.Properties.ArchReg.Default.VirtualStateRegisterTag))
              {
                VirtualStateSubRegisters.Add(Current);
              }
            }
          }
        }
      }

      return VirtualStateSubRegisters;
    }

    /// <summary>
    /// Resolves each listed name with Select from the root navigator, and a name with no match
    /// throws. Each result is checked with _IsCacheable, which also accepts a cacheable ancestor.
    /// Non-cacheable results are skipped with a warning, unless the last result is non-cacheable
    /// and none before it was cacheable. For example, with three results where the first two are
    /// not cacheable, iCount becomes 2 and then 1 and both only warn; the third reaches 0 and
    /// throws if it is also non-cacheable.
    /// </summary>
    private List<KeyValuePair<IStateNav, BaseArchRegDef>> GetVirtualStateSubRegisters(string VirtualRegisterName, List<string> RegisterList)
    {
      List<KeyValuePair<IStateNav, BaseArchRegDef>> VirtualStateSubRegisters = new List<KeyValuePair<IStateNav, BaseArchRegDef>>();

      if (RegisterList != null && RegisterList.Count > 0)
      {
        foreach (string RegisterName in RegisterList)
        {
          IStateNavIterator RegisterNavs = this._StateRootNav.Select(RegisterName);
          if (RegisterNavs == null || RegisterNavs.Count == 0)
          {
            throw new ArchRegSetupException(string.Format(ArchReg.Properties.ArchReg.Default.MissingVirtualStateRegisterNameException, VirtualRegisterName, RegisterName));
          }

          int iCount = RegisterNavs.Count;
          bool bCacheableNodeFound = false;

          foreach (IStateNav RegisterNav in RegisterNavs)
          {
            --iCount;
            BaseArchRegDef RegisterDef = this._GetRegisterDef(RegisterNav);
            if (RegisterDef == null)
            {
              throw new ArchRegArgumentNullException("_GetRegisterDef(RegisterNav)");
            }

            if (!this._IsCacheable(RegisterDef))
            {
              // A single-node result that is not cacheable always throws here, because iCount is
              // already 0 and no cacheable node has been seen.
              if (iCount < 1 && !bCacheableNodeFound)
              {
                throw new ArchRegSetupException(string.Format(ArchReg.Properties.ArchReg.Default.NonCacheableRegisterInVirtualStateRegisterException, RegisterDef.Name));
              }
              else
              {
                // issue 488005 - assume user KNOWS what they're doing - In case of "CeGetMsrAddr" we return an indexed collection
                // where we only care about the flags of the first register {packageIndex=0and threadIndex=0}
                s_logger.WarnFormat("While Creating a Virtual State Register (e.g. minstate) we encountered an SNL string '{0}' that returned more than one node and was not cacheable!", RegisterName);
                continue;
              }
            }
            bCacheableNodeFound = true;

            VirtualStateSubRegisters.Add(new KeyValuePair<IStateNav, BaseArchRegDef>(RegisterNav, RegisterDef));
          }
        }
      }

      return VirtualStateSubRegisters;
    }

    /// <summary>
    /// Places the sub-registers back to back in the virtual register. Each one's start-location tag
    /// is the running total before its own length is added. For lengths 8, 16 and 4 the tags are
    /// "0", "8" and "24", and 28 is returned as the virtual length.
    /// </summary>
    private int InitializeVirtualStateSubRegisters(string VirtualRegisterDefName, List<KeyValuePair<IStateNav, BaseArchRegDef>> VirtualStateSubRegisters)
    {
      int VirtualRegisterDefLength = 0;

      foreach (KeyValuePair<IStateNav, BaseArchRegDef> SubRegister in VirtualStateSubRegisters)
      {
        BaseArchRegDef LeafDef = SubRegister.Value;
        IStateNav LeafNav = SubRegister.Key;

        // The navigator is cloned so the caller's pair keeps its original position.
        this._TagNodes(LeafDef, LeafNav.Clone(), ArchReg.Properties.ArchReg.Default.VirtualStateRegisterStartLocationTag, VirtualRegisterDefLength.ToString(), false);
        VirtualRegisterDefLength += LeafDef.Length;

        // For a plain logical sub-register, or an indexed logical one under an indexed logical
        // parent, the parent chain is also marked with the descendants-bind tag naming the virtual
        // register.
        if (typeof(LogicalArchRegDef) == LeafDef.GetType()
          ||
          (typeof(LogicalIndexArchRegDef) == LeafDef.GetType()
            && LeafDef.ArchRegParent != null
            && typeof(LogicalIndexArchRegDef) == LeafDef.ArchRegParent.GetType()
          )
        )
        {
          // Cloned because _TagNodes moves the navigator upward as it climbs through the
          // ancestors.
          IStateNav ParentNav = LeafNav.Clone();
          ParentNav.MoveToParent();

          this._TagNodes(LeafDef.ArchRegParent, ParentNav, ArchReg.Properties.ArchReg.Default.DescendantsBindToVirtualStateRegisterTag, VirtualRegisterDefName, true);
        }
      }

      return VirtualRegisterDefLength;
    }

    /// <summary>
    /// Creates the virtual register's vertex under the root through _CreateVertexForArchRegDef, so
    /// it is indexed and bound like any other register. Its navigator is then bound to the cache
    /// container over the given BitData at offset 0, marked not valid, and the data is written
    /// through it. The same BitData object is passed to each sub-register's binding in
    /// _CreateSubRegister.
    /// </summary>
    private void CreateVirtualStateNav(BaseArchRegDef VirtualRegisterDef, out IStateVertex VirtualStateVertex, out IStateNav VirtualStateNav, BitData bdVirtualStateData)
    {
      VirtualStateVertex = this._CreateVertexForArchRegDef(this._VertexStateRoot, VirtualRegisterDef);
      VirtualStateNav = this._StateFactory.CreateNavAtFirstInstances(VirtualStateVertex);
      if (VirtualStateNav == null)
      {
        throw new ArchRegArgumentNullException(string.Format(ArchReg.Properties.ArchReg.Default.MissingVirtualStateRegisterNavigatorException, VirtualRegisterDef.Name));
      }

      BindDescriptorDataStoreValid binderForObjectPersistency = new BindDescriptorDataStoreValid() { IsValid = false, Data = bdVirtualStateData, Offset = 0, Perms = EPerm.eReadWrite };

      VirtualStateNav.Container = this._CacheContainer;
      this._StateFactory.SetDataStoreBinding(VirtualStateNav, binderForObjectPersistency);

      VirtualStateNav.Write(bdVirtualStateData);
    }

    /// <summary>
    /// Adds a hidden, cacheable logical child under the virtual register's vertex, named after the
    /// real sub-register plus the track postfix. It sits at startLocation in the parent, or at the
    /// source's own StartLocation for nested calls, which pass -1. At the top level the real
    /// sub-register's navigator is also bound to the cache container over the virtual register's
    /// BitData, at its start-location tag offset. The call then recurses into the source's
    /// children, which get only the hidden mirror vertices.
    /// </summary>
    private void _CreateSubRegister(IStateVertex ParentVertex, BaseArchRegDef pard, IStateNav VSRChildNav, BaseArchRegDef VSRChildBard, BitData bdVirtualStateData, int startLocation)
    {
      LogicalArchRegDef child = new LogicalArchRegDef();
      child.Name = VSRChildBard.Name + ArchReg.Properties.ArchReg.Default.TrackRegisterPostfix;
      child.Length = VSRChildBard.Length;
      if (startLocation > -1)
        child.StartLocation = startLocation;
      else
        child.StartLocation = VSRChildBard.StartLocation;

      child.CacheType = ECacheType.eCacheable;
      child.Visible = false;

      // Adding to the parent's children by name throws if two sub-registers produce the same
      // postfixed name.
      pard.ArchRegChildren.Add(child.Name, child);

      IStateVertex VSRChildVertex = this._StateFactory.CreateVertex(new NodeProps() { BitIndices = new IndexListSizeBased(child.Length) }, child.Name);
      IndexListOffsetSize vertexStartKey = new IndexListOffsetSize(child.StartLocation, child.Length);
      this._StateFactory.AddChild(ParentVertex, VSRChildVertex, child.Name, vertexStartKey);

      child.ArchRegParent = pard;
      this._AttachDefinitionToArchRegContainer(VSRChildVertex, child);

      if (startLocation > -1)
      {
        // Parses the start-location tag written by InitializeVirtualStateSubRegisters, so that
        // call must come first or the tag lookup throws.
        BindDescriptorDataStoreValid binderValid = new BindDescriptorDataStoreValid() { IsValid = false, Data = bdVirtualStateData, Offset = int.Parse(VSRChildBard.Tags[ArchReg.Properties.ArchReg.Default.VirtualStateRegisterStartLocationTag]), Perms = EPerm.eReadWrite };
        VSRChildNav.Container = this._CacheContainer;
        this._StateFactory.SetDataStoreBinding(VSRChildNav, binderValid);
      }

      if (VSRChildBard.ArchRegChildren != null)
      {
        foreach (BaseArchRegDef VSRGrandchildBard in VSRChildBard.ArchRegChildren.Values)
        {
          // A fresh clone per grandchild keeps the current navigator fixed while each child is
          // reached by name.
          IStateNav VSRGrandchildNav = VSRChildNav.Clone();
          VSRGrandchildNav.MoveToChild(VSRGrandchildBard.Name);

          this._CreateSubRegister(VSRChildVertex, child, VSRGrandchildNav, VSRGrandchildBard, bdVirtualStateData, -1);
        }
      }
    }

    /// <summary>
    /// Requires the register-list-service tag and accepts only the exact value
    /// "IServiceExecutionControl"; anything else throws. When no sub-register binds to it, the
    /// definition gets no vertex at all. Otherwise its Length becomes the sum of the sub-register
    /// lengths before its vertex and data are created.
    /// </summary>
    private void _HandleVirtualStateRegister(BaseArchRegDef VirtualRegisterDef)
    {
      if (VirtualRegisterDef == null)
      {
        throw new ArchRegSetupException(string.Format(ArchReg.Properties.ArchReg.Default.MissingVirtualRegisterException, "VirtualRegisterDef is null"));
      }

      // A missing tag means the register list would have to come from attributes, which is
      // rejected with an exception.
      bool bUseAttributesAsRegisterList = !VirtualRegisterDef.Tags.ContainsKey(ArchReg.Properties.ArchReg.Default.RegisterListServiceTag);
      if (bUseAttributesAsRegisterList)
      {
        throw new ArchRegSetupException(string.Format(ArchReg.Properties.ArchReg.Default.MissingRegisterListServiceAttributeException, VirtualRegisterDef.Name));
      }

      List<KeyValuePair<IStateNav, BaseArchRegDef>> VirtualStateSubRegisters = new List<KeyValuePair<IStateNav, BaseArchRegDef>>();

      string strVirtualStateRegisterUsingServiceTag = VirtualRegisterDef.Tags[ArchReg.Properties.ArchReg.Default.RegisterListServiceTag];

      if (strVirtualStateRegisterUsingServiceTag == "IServiceExecutionControl")
      {
        VirtualStateSubRegisters = this.GetVirtualStateSubRegisters(VirtualRegisterDef.Name);
      }
      else
      {
        throw new ArchRegSetupException(string.Format(ArchReg.Properties.ArchReg.Default.RegisterListServiceNotSupportedException, VirtualRegisterDef.Tags[ArchReg.Properties.ArchReg.Default.RegisterListServiceTag], VirtualRegisterDef.Name));
      }

      if (VirtualStateSubRegisters.Count > 0)
      {
        VirtualRegisterDef.Length = this.InitializeVirtualStateSubRegisters(VirtualRegisterDef.Name, VirtualStateSubRegisters);

        IStateVertex VirtualRegisterVertex = null;
        IStateNav VirtualRegisterNav = null;
        BitData bdVirtualStateData = new BitData((uint)VirtualRegisterDef.Length);
        this.CreateVirtualStateNav(VirtualRegisterDef, out VirtualRegisterVertex, out VirtualRegisterNav, bdVirtualStateData);

        // Offsets here advance in the same order and by the same lengths as the start-location
        // tags, so each mirror child lines up with its sub-register's slice of the data.
        int startLocationInParent = 0;
        foreach (KeyValuePair<IStateNav, BaseArchRegDef> SubRegister in VirtualStateSubRegisters)
        {
          this._CreateSubRegister(VirtualRegisterVertex, VirtualRegisterDef, SubRegister.Key, SubRegister.Value, bdVirtualStateData, startLocationInParent);
          startLocationInParent += SubRegister.Value.Length;
        }
      }
    }

    /// <summary>
    /// Writes the tag into the definition and into its vertex's NodeProps, creating the vertex's
    /// tag dictionary if needed. With bIncludeAncestors set, it moves the navigator to its parent
    /// and recurses with ArchRegParent. Definition and vertex therefore climb together until the
    /// definition chain ends in null, and the passed navigator is left moved.
    /// </summary>
    private void _TagNodes(BaseArchRegDef RegisterDef, IStateNav RegisterNav, string strTagName, string strTagValue, bool bIncludeAncestors)
    {
      if (RegisterDef != null && RegisterNav != null)
      {
        RegisterDef.Tags[strTagName] = strTagValue;

        if ((RegisterNav.Vertex.Properties as NodeProps).Tags == null)
          (RegisterNav.Vertex.Properties as NodeProps).Tags = new Dictionary<string, string>();

        (RegisterNav.Vertex.Properties as NodeProps).Tags[strTagName] = strTagValue;

        if (bIncludeAncestors)
        {
          RegisterNav.MoveToParent();
          this._TagNodes(RegisterDef.ArchRegParent, RegisterNav, strTagName, strTagValue, bIncludeAncestors);
        }
      }
    }

    /// <summary>
    /// A definition counts as cacheable if it, or any ancestor, is not eNotCacheable; null gives
    /// false. For example, a non-cacheable field under a cacheable physical register is cacheable.
    /// </summary>
    private bool _IsCacheable(BaseArchRegDef RegisterDef)
    {
      bool bCacheable = false;

      if (RegisterDef != null)
      {
        bCacheable = !(RegisterDef.CacheType == ECacheType.eNotCacheable);
        if (!bCacheable)
        {
          bCacheable = this._IsCacheable(RegisterDef.ArchRegParent);
        }
      }

      return bCacheable;
    }

    /// <summary>
    /// Points the navigator at the definitions container and reads the bound definition object.
    /// This changes the caller's navigator container as a side effect. Only when that read gives
    /// null does it fall back to _NavigatorIndex.
    /// </summary>
    private BaseArchRegDef _GetRegisterDef(IStateNav RegisterNav)
    {
      BaseArchRegDef RegisterDef = null;

      RegisterNav.Container = this._DefinitionsContainer;

      // We must try and avoid using the NavigatorIndex, as there is a possibility that the index will contain multiple registers with the same name, only one of which can be correctly found this way.
      RegisterDef = (BaseArchRegDef)RegisterNav.ReadObj();

      if (RegisterDef == null)
      {
        if (this._NavigatorIndex.ContainsKey(RegisterNav.Name))
        {
          if (this._NavigatorIndex[RegisterNav.Name].Count == 1) // if there is only one register in the index with that name we may use it, otherwise we resort to the check below.
          {
            RegisterDef = this._NavigatorIndex[RegisterNav.Name][0].Value;
          }
          else
          {
            foreach (KeyValuePair<IStateNav, BaseArchRegDef> kvp in this._NavigatorIndex[RegisterNav.Name])
            {
              // Vertices are compared by reference to pick the entry created for this exact
              // vertex.
              if (kvp.Key.Vertex == RegisterNav.Vertex)
              {
                RegisterDef = kvp.Value;
                break;
              }
            }
          }
        }
      }

      return RegisterDef;
    }

    /// <summary>
    /// The cache container's name is the configured prefix followed by the enum name of the default
    /// temporality; it has per-thread scope and is reused if it already exists.
    /// </summary>
    private ITargetStateContainer _ObtainTargetStateContainerCacheTemplate()
    {
      ECacheInvalidationTemporality eCacheTemporality = ArchReg.Properties.ArchReg.Default.DefaultCacheInvalidationTemporality;
      string strContainerTemplateName = string.Format("{0}{1}", ArchReg.Properties.ArchReg.Default.ArchRegCacheNamePrefix, eCacheTemporality.ToString());

      return this._ObtainTargetStateContainerTemplate(strContainerTemplateName, eCacheTemporality, ETargetStateContainerScope.ePerThread);
    }

    /// <summary>
    /// Recursive walk over one definition node. A Category node becomes a vertex under parentVertex
    /// that carries all its innate tags. The four register kinds become definitions, and a
    /// SideEffects node is loaded into the parent definition pard without any vertex. Children are
    /// walked with the new vertex and definition as parents. After a side-effects node or an
    /// unknown type both are null, so children below it get no parent definition.
    /// </summary>
    private BaseArchRegDef _GetArchRegStateRootHelper(IStateNav ArchRegDefNav, IStateNavIterator ArchRegInternalDefNavs, IStateVertex parentVertex, BaseArchRegDef pard)
    {
      IStateVertex StateRootVertex = null;
      BaseArchRegDef bard = null;
      string strCategoryName = string.Empty;
      bool bVirtualStateRegister = false;

      if (ArchRegDefNav == null)
      {
        return null;
      }

      ETargetDefNodeName eTagName;
      string strTagValue;
      if (ArchRegDefNav.TryGetTagValue("type", out strTagValue) && !string.IsNullOrEmpty(strTagValue) && this.dictTargetDefNodeNames.TryGetValue(strTagValue, out eTagName))
      {
        switch (eTagName)
        {
          case ETargetDefNodeName.Category:
            strCategoryName = ArchRegDefNav.Name;
            break;

          case ETargetDefNodeName.PhysicalArchRegDef:
            bard = new PhysicalArchRegDef();
            break;

          case ETargetDefNodeName.PhysicalIndexArchRegDef:
            bard = new PhysicalIndexArchRegDef();
            break;

          case ETargetDefNodeName.LogicalArchRegDef:
            bard = new LogicalArchRegDef();
            break;

          case ETargetDefNodeName.LogicalIndexArchRegDef:
            bard = new LogicalIndexArchRegDef();
            break;

          case ETargetDefNodeName.SideEffects:
            this._LoadArchRegSideEffects(ArchRegDefNav, pard);
            break;
        }
      }

      if (!string.IsNullOrEmpty(strCategoryName))
      {
        Dictionary<string, string> tags = new Dictionary<string, string>();
        this._AttachTags(ArchRegDefNav, tags);
        StateRootVertex = this._StateFactory.CreateVertex(new NodeProps() { Tags = tags }, strCategoryName);

        this._StateFactory.AddChild(parentVertex, StateRootVertex, strCategoryName, -1);
      }
      else if (bard != null)
      {
        // Looks for a child with this register's name in the internal definition tables; the
        // result may be null, and it is passed to Init as is.
        IStateNav currentArchRegInternalDefNav = this.GetInternalDefNav(ArchRegDefNav.Name, ArchRegInternalDefNavs);

        // BaseArchReg completes itself from the _baseArch definition and from the Instructions Xml definition;
        // It then returns itself.
        bard.Init(ArchRegDefNav, currentArchRegInternalDefNav);
        // Tags must be attached before _CompleteSetupOfBaseArchRegDef, which reads the
        // write-back-ranges tag. Validation must come after it, because validation uses the linked
        // parent and any length inherited from it.
        this._AttachBaseArchRegDefBitStreams(ArchRegInternalDefNavs, bard);
        this._AttachTags(ArchRegDefNav, bard.Tags);
        this._CompleteSetupOfBaseArchRegDef(ArchRegDefNav, pard, bard); // at this stage we should have all missing RI XML attributes Loaded.

        this._ValidateArchRegDefinition(bard);
        // A virtual state register gets no vertex here and its subtree is not walked; it is queued
        // for _HandleVirtualStateRegister.
        bVirtualStateRegister = bard.Tags != null && bard.Tags.ContainsKey(ArchReg.Properties.ArchReg.Default.VirtualStateRegisterTag);
        if (!bVirtualStateRegister)
        {
          StateRootVertex = this._CreateVertexForArchRegDef(parentVertex, bard);
        }
        else
        {
          this._VirtualStateRegisters.Add(bard);
        }
      }

      if (!bVirtualStateRegister)
      {
        foreach (IStateNav ArchRegChildDefNav in ArchRegDefNav.GetNextGenNodes())
        {
          this._GetArchRegStateRootHelper(ArchRegChildDefNav, ArchRegInternalDefNavs, StateRootVertex, bard);
        }
      }

      return bard;
    }

    /// <summary>
    /// Resets the shared iterator and scans the tables in order; the first table with a child of
    /// this name wins. A clone positioned on that child is returned so the iterator's own current
    /// node does not move, and null is returned when nothing matches or there are no tables.
    /// </summary>
    private IStateNav GetInternalDefNav(string strRegisterName, IStateNavIterator InternalDefs)
    {
      if (InternalDefs == null)
      {
        return null;
      }

      InternalDefs.Reset();
      while (InternalDefs.MoveNext())
      {
        IStateNav currentInternalDefNav = InternalDefs.Current.Clone();
        if (currentInternalDefNav.MoveToChild(strRegisterName))
        {
          return currentInternalDefNav;
        }
      }

      return null;
    }

    /// <summary>
    /// Copies every innate tag with a non-empty key into the dictionary, overwriting any value
    /// already under that key.
    /// </summary>
    private void _AttachTags(IStateNav ArchRegDefNav, Dictionary<string, string> tags)
    {
      string attrVal = string.Empty;

      foreach(string attrKey in ArchRegDefNav.GetAllInnateTags())
      {
        if (!string.IsNullOrEmpty(attrKey))
        {
          if (ArchRegDefNav.TryGetTagValue(attrKey, out attrVal))
            tags[attrKey] = attrVal;
        }
      }
    }

    /// <summary>
    /// Creates the register's vertex and chooses how it joins the parent. Physical, physical
    /// indexed, and indexed logical registers not under an indexed logical parent are added as
    /// standalone children. A plain logical register, or an indexed logical register under an
    /// indexed logical parent, with Length above 0 is added as a bit range: Length 4 at
    /// StartLocation 8 covers bits 8 to 11 of the parent. Every vertex is then bound to its
    /// definition and checked for tracking tags.
    /// </summary>
    private IStateVertex _CreateVertexForArchRegDef(IStateVertex ParentVertex, BaseArchRegDef CurrentBard)
    {
      IStateVertex CurrentVertex = null;

      NodeProps properties = _GetNodeProperties(CurrentBard);
      CurrentVertex = this._StateFactory.CreateVertex(properties, CurrentBard.Name);

      if (CurrentBard.GetType() == typeof(PhysicalArchRegDef)
        || CurrentBard.GetType() == typeof(PhysicalIndexArchRegDef)
        || (CurrentBard.GetType() == typeof(LogicalIndexArchRegDef)
           && (CurrentBard.ArchRegParent == null || CurrentBard.ArchRegParent.GetType() != typeof(LogicalIndexArchRegDef))
          )
      )
      {
        this._StateFactory.AddChild(ParentVertex, CurrentVertex, CurrentVertex.Name, -1);
      }
      else if (CurrentBard.GetType() == typeof(LogicalArchRegDef)
        || (CurrentBard.GetType() == typeof(LogicalIndexArchRegDef)
          && CurrentBard.ArchRegParent != null
          && CurrentBard.ArchRegParent.GetType() == typeof(LogicalIndexArchRegDef)
        )
      )
      {
        IndexList indexKey = IndexListConsts.SINGLE_0;
        if (CurrentBard.Length > 0)
        {
          IndexListOffsetSize vertexStartKey = new IndexListOffsetSize(CurrentBard.StartLocation, CurrentBard.Length);
          this._StateFactory.AddChild(ParentVertex, CurrentVertex, CurrentVertex.Name, indexKey, vertexStartKey, CurrentBard.Length, null);
        }
        else
        {
          this._StateFactory.AddChild(ParentVertex, CurrentVertex, CurrentVertex.Name, -1);
        }
      }

      this._AttachDefinitionToArchRegContainer(CurrentVertex, CurrentBard);
      this._AddTrackRegister(CurrentBard, CurrentVertex, EArchRegOperation.eRead, ArchReg.Properties.ArchReg.Default.TrackWhenReadTag);
      this._AddTrackRegister(CurrentBard, CurrentVertex, EArchRegOperation.eWrite, ArchReg.Properties.ArchReg.Default.TrackWhenWrittenTag);

      return CurrentVertex;
    }

    #endregion

    /// <summary>
    /// Builds vertex properties from the definition. The standard tags come first: cache type,
    /// length, start location, visibility, and is-indexed, which is true only for
    /// PhysicalIndexArchRegDef. A definition tag is copied only when its key is not already
    /// present, so the standard values win. Bit indices are set only for a positive length.
    /// </summary>
    private NodeProps _GetNodeProperties(BaseArchRegDef CurrentBard)
    {
      NodeProps properties = new NodeProps();
      if (properties.Tags == null)
        properties.Tags = new Dictionary<string, string>();

      if (properties.Tags != null)
      {
        properties.Tags.Add(ArchReg.Properties.ArchReg.Default.CacheTypeTag, CurrentBard.CacheType.ToString());
        properties.Tags.Add(ArchReg.Properties.ArchReg.Default.LengthTag, CurrentBard.Length.ToString());
        properties.Tags.Add(ArchReg.Properties.ArchReg.Default.StartLocationTag, CurrentBard.StartLocation.ToString());
        properties.Tags.Add(ArchReg.Properties.ArchReg.Default.VisibleTag, CurrentBard.Visible.ToString());
        properties.Tags.Add(ArchReg.Properties.ArchReg.Default.IsIndexedTag, (CurrentBard.GetType() == typeof(PhysicalIndexArchRegDef)).ToString());

        // Add any remainging tags specified by the user.
        foreach (string key in CurrentBard.Tags.Keys)
        {
          if (!properties.Tags.ContainsKey(key))
            properties.Tags.Add(key, CurrentBard.Tags[key]);
        }


        if (CurrentBard.Length > 0)
        {
          properties.BitIndices = new IndexListSizeBased(CurrentBard.Length);
        }
      }

      return properties;
    }

    /// <summary>
    /// Acts only when the tag's value equals "True" case-insensitively. The tracked definition is
    /// always the storage owner: a physical register, or an indexed logical register under a
    /// physical indexed register, is tracked itself; any other indexed logical register uses
    /// LogicalIndexRoot, and a plain logical one uses PhysicalParent. For example, fields of one
    /// physical register add it once.
    /// </summary>
    private void _AddTrackRegister(BaseArchRegDef bard, IStateVertex CurrentVertex, EArchRegOperation eArchRegOperation, string strTrackRegisterTagName)
    {
      if (bard != null && bard.Tags.ContainsKey(strTrackRegisterTagName))
      {
        if (string.Compare(true.ToString(), bard.Tags[strTrackRegisterTagName], true) == 0)
        {
          BaseArchRegDef RegisterToTrack = null;

          if (typeof(PhysicalArchRegDef) == bard.GetType() || (typeof(LogicalIndexArchRegDef) == bard.GetType() && bard.ArchRegParent != null && typeof(PhysicalIndexArchRegDef) == bard.ArchRegParent.GetType()))
          {
            RegisterToTrack = bard;
          }
          else if (typeof(LogicalIndexArchRegDef) == bard.GetType())
          {
            RegisterToTrack = ((LogicalIndexArchRegDef)bard).LogicalIndexRoot;
          }
          else if (typeof(LogicalArchRegDef) == bard.GetType())
          {
            RegisterToTrack = ((LogicalArchRegDef)bard).PhysicalParent;
          }

          if (RegisterToTrack != null && !this._RegistersToTrack[eArchRegOperation].Contains(RegisterToTrack))
          {
            this._RegistersToTrack[eArchRegOperation].Add(RegisterToTrack);
            this._RegisterTrackGroups[eArchRegOperation].Add(RegisterToTrack.Name);

            // Group names are read from the tracked owner's tags, not from the tagged child, and
            // split on commas without trimming; "a,b" on register R gives tracking names R, a and
            // b.
            if (RegisterToTrack.Tags.TryGetValue(ArchReg.Properties.ArchReg.Default.TrackRegisterGroupsTag, out string groups))
            {
              foreach (string strTrackRegisterGroup in groups.Split(new char[] { ',' }))
              {
                this._RegisterTrackGroups[eArchRegOperation].Add(strTrackRegisterGroup);
              }
            }
          }
        }
      }
    }

    private void _AttachDefinitionToArchRegContainer(IStateVertex CurrentVertex, BaseArchRegDef CurrentBard)
    {
      IStateNav CurrentDefinitionNav = this._StateFactory.CreateNavAtFirstInstances(CurrentVertex);
      if (CurrentDefinitionNav != null)
      {
        CurrentDefinitionNav.Container = this._DefinitionsContainer;
        this._StateFactory.SetObjectBinding(CurrentDefinitionNav, CurrentBard, EPerm.eRead);

        //Attach Def in RegisterList for Caching support
        // issue 380909
        // We need to make sure that the vertexes list is made up of unique items, meaning 
        // that if we have someone visiting the same branch of the tree with seperate instances of the available tree.
        // IT CAN'T HAPPEN!!. .. we don't allow recursive XML and different instances are always found in different branches.

        string strAttributeValueIsNotUnique = "IsNotUnique";
        // Only visible definitions that are cacheable or indexed are published to the target state
        // service's navigator table, so hidden nodes such as track and mirror registers stay out
        // of it.
        if (CurrentBard.Visible)
        {
          if (CurrentBard.CacheType == ECacheType.eCacheable || CurrentBard.CacheType == ECacheType.eIndexed)
          {
            this._TargetStateService.AddToNavigatorTable(CurrentBard.Name, CurrentDefinitionNav);
          }
        }

        // Add the vertex to the index for use later
        if (!this._NavigatorIndex.ContainsKey(CurrentVertex.Name))
        {
          this._NavigatorIndex.Add(CurrentVertex.Name, new List<KeyValuePair<IStateNav, BaseArchRegDef>>());
        }
        else
        {
          // We will add the attribute to the current node we are processing and also the first node that was added at the previous time a node with the same name was added.
          // (as we know no index ever had more than two nodes with it's name).
          this._SetVertexTag(CurrentVertex, strAttributeValueIsNotUnique, true.ToString());
          // A count of exactly one means this vertex is the second with this name, so the first
          // one is tagged at that point and later duplicates tag only themselves.
          if (this._NavigatorIndex[CurrentVertex.Name].Count == 1)
          {
            this._SetVertexTag(this._NavigatorIndex[CurrentVertex.Name][0].Key.Vertex, strAttributeValueIsNotUnique, true.ToString());
          }
        }

        this._NavigatorIndex[CurrentVertex.Name].Add(new KeyValuePair<IStateNav, BaseArchRegDef>(CurrentDefinitionNav, CurrentBard));
      }
    }

    /// <summary>
    /// Sets a tag on the vertex's NodeProps, creating the tag dictionary on first use.
    /// </summary>
    private void _SetVertexTag(IStateVertex CurrentVertex, string strTagName, string strTagValue)
    {
      if ((CurrentVertex.Properties as NodeProps).Tags == null)
        (CurrentVertex.Properties as NodeProps).Tags = new Dictionary<string, string>();

      (CurrentVertex.Properties as NodeProps).Tags[strTagName] = strTagValue;

    }
    /// <summary>
    /// Creates the container only when the service holds no template of that name. The template is
    /// then read back from the service, which can return null; callers check for that.
    /// </summary>
    private ITargetStateContainer _ObtainTargetStateContainerTemplate(string strContainerName, ECacheInvalidationTemporality eTemporality, ETargetStateContainerScope eScope)
    {
      if (this._TargetStateService.GetContainerTemplate(strContainerName) == null)
      {
        this._TargetStateService.CreateAndSetContainer(strContainerName, eTemporality, eScope);
      }

      return this._TargetStateService.GetContainerTemplate(strContainerName);
    }

    /// <summary>
    /// Creates the hidden, cache-only track register under the root, one bit per tracking name; for
    /// example, 3 read names and 2 write names give 5 bits. Its "0" default-cache-value tag makes
    /// cache setup give it a valid initial value.
    /// </summary>
    private IStateVertex _CreateTrackingRegisterVertex(out PhysicalArchRegDef TrackRegisterDef)
    {
      TrackRegisterDef = new PhysicalArchRegDef() { CacheType = ECacheType.eCacheable, Name = ArchReg.Properties.ArchReg.Default.TrackRegisterName, Visible = false, Length = this._RegisterTrackGroups[EArchRegOperation.eRead].Count + this._RegisterTrackGroups[EArchRegOperation.eWrite].Count };
      if (TrackRegisterDef.Tags == null)
        TrackRegisterDef.Tags = new Dictionary<string, string>();

      TrackRegisterDef.Tags[ArchReg.Properties.ArchReg.Default.DefaultCacheValueTag] = "0";
      TrackRegisterDef.Tags[ArchReg.Properties.ArchReg.Default.VisibleTag] = false.ToString();

      TrackRegisterDef.Tags[TargetState.Properties.TargetState.Default.EStateAccessTypeTag] = TargetState.EStateAccessType.ECacheOnly.ToString();

      NodeProps properties = new NodeProps();
      properties.BitIndices = new IndexListSizeBased(TrackRegisterDef.Length);
      // The vertex properties use the same dictionary object as the definition's Tags, so both see
      // the same tags.
      properties.Tags = TrackRegisterDef.Tags;
      IStateVertex TrackRegisterVertex = this._StateFactory.CreateVertex(properties, TrackRegisterDef.Name);

      this._StateFactory.AddChild(this._VertexStateRoot, TrackRegisterVertex, TrackRegisterVertex.Name, -1);
      this._AttachDefinitionToArchRegContainer(TrackRegisterVertex, TrackRegisterDef);

      return TrackRegisterVertex;
    }

    /// <summary>
    /// The track register is built only when at least one register asked to be tracked.
    /// </summary>
    private void _HandleTrackingRegister()
    {
      if (this._RegistersToTrack[EArchRegOperation.eRead].Count > 0 || this._RegistersToTrack[EArchRegOperation.eWrite].Count > 0)
      {
        PhysicalArchRegDef TrackRegisterDef = null;
        IStateVertex VertexTrackRegister = this._CreateTrackingRegisterVertex(out TrackRegisterDef);

        this._AttachStateOntoTrackRegister(VertexTrackRegister, TrackRegisterDef);
      }
    }

    /// <summary>
    /// For each operation with tracked registers, adds a group child named after the operation's
    /// enum name in lower case, with one 1-bit leaf per tracking name. iBindDescriptorOffset runs
    /// on across groups. With read names {A,B} and write name {C}, read is at 0 with A at 0 and B
    /// at 1, and write is at 2 with C at local 0.
    /// </summary>
    private void _AttachStateOntoTrackRegister(IStateVertex VertexTrackRegister, PhysicalArchRegDef TrackRegisterDef)
    {
      int iBindDescriptorOffset = 0;
      string strVertexPath = string.Format("{0}.{1}", ArchReg.Properties.ArchReg.Default.LoadableVertexName, VertexTrackRegister.Name);

      foreach (EArchRegOperation eTrackGroup in this._RegistersToTrack.Keys)
      {
        if (this._RegistersToTrack[eTrackGroup].Count > 0)
        {
          LogicalArchRegDef trackGroupDef = new LogicalArchRegDef(TrackRegisterDef);
          trackGroupDef.Name = eTrackGroup.ToString().ToLower();
          trackGroupDef.Length = this._RegisterTrackGroups[eTrackGroup].Count;

          TrackRegisterDef.ArchRegChildren.Add(trackGroupDef.Name, trackGroupDef);

          IStateVertex currentTrackGroupVertex = this._StateFactory.CreateVertex(new NodeProps() { BitIndices = new IndexListSizeBased(trackGroupDef.Length) }, trackGroupDef.Name);

          this._StateFactory.AddChild(VertexTrackRegister, currentTrackGroupVertex, trackGroupDef.Name, iBindDescriptorOffset);
          this._AttachDefinitionToArchRegContainer(currentTrackGroupVertex, trackGroupDef);

          string strTrackGroupPath = string.Format("{0}.{1}", strVertexPath, trackGroupDef.Name);
          string strArchRegAttribute = eTrackGroup == EArchRegOperation.eRead ? ArchReg.Properties.ArchReg.Default.TrackWhenReadRegisterTag : ArchReg.Properties.ArchReg.Default.TrackWhenWrittenRegisterTag;
          string strArchRegGroupsAttribute = ArchReg.Properties.ArchReg.Default.TrackRegisterGroupsTag;
          // Leaves get their absolute bit as StartLocation but are added at an offset relative to
          // their group, so the group's base is saved here.
          int iInnerBindDescriptorOffsetBase = iBindDescriptorOffset;
          foreach (string strArchRegLeafName in this._RegisterTrackGroups[eTrackGroup])
          {
            LogicalArchRegDef trackRegisterDefLeaf = new LogicalArchRegDef(trackGroupDef);
            trackRegisterDefLeaf.Name = string.Format("{0}{1}", strArchRegLeafName, ArchReg.Properties.ArchReg.Default.TrackRegisterPostfix);
            trackRegisterDefLeaf.Length = 1;
            trackRegisterDefLeaf.StartLocation = iBindDescriptorOffset++;

            trackGroupDef.ArchRegChildren.Add(trackRegisterDefLeaf.Name, trackRegisterDefLeaf);

            IStateVertex currentTrackRegisterNode = this._StateFactory.CreateVertex(new NodeProps() { BitIndices = new IndexListSizeBased(trackRegisterDefLeaf.Length) }, trackRegisterDefLeaf.Name);

            this._StateFactory.AddChild(currentTrackGroupVertex, currentTrackRegisterNode, trackRegisterDefLeaf.Name, trackRegisterDefLeaf.StartLocation - iInnerBindDescriptorOffsetBase);
            this._AttachDefinitionToArchRegContainer(currentTrackRegisterNode, trackRegisterDefLeaf);
          }

          // Each tracked register gets a tag listing the full paths of its own bit and its groups'
          // bits, joined by commas; for a register named A this includes the loadable vertex name,
          // then the track register name, the group name, and A plus the postfix, separated by
          // dots.
          foreach (BaseArchRegDef ard in this._RegistersToTrack[eTrackGroup])
          {
            // A register that already carries this attribute keeps its existing value.
            if (!ard.Tags.ContainsKey(strArchRegAttribute))
            {
              List<string> trackedRegisterNames = new List<string>();
              List<string> relatedRegisters = new List<string>();
              trackedRegisterNames.Add(ard.Name);
              if (ard.Tags.ContainsKey(strArchRegGroupsAttribute))
              {
                trackedRegisterNames.AddRange(ard.Tags[strArchRegGroupsAttribute].Split(new char[] { ',' }));
              }

              foreach (string subName in trackedRegisterNames)
              {
                string strArchRegPath = string.Format("{0}.{1}{2}", strTrackGroupPath, subName, ArchReg.Properties.ArchReg.Default.TrackRegisterPostfix);
                relatedRegisters.Add(strArchRegPath);
              }

              string strArchRegCumulativeValue = string.Join(",", relatedRegisters.ToArray());

              ard.Tags.Add(strArchRegAttribute, strArchRegCumulativeValue);
            }
          }
        }
      }
    }
    /// <summary>
    /// For a node named "Category" (ignoring case), reflects it into a CategoryDef and returns its
    /// name; an empty name throws. Any other node gives an empty string.
    /// </summary>
    private string _GetCategoryName(IStateNav ArchRegDefNav)
    {
      string strCategoryName = string.Empty;

      if (string.Compare(ArchRegDefNav.Name, "Category", true) == 0)
      {
        CategoryDef catDef = IStateReflector.CreateObject(ArchRegDefNav, typeof(CategoryDef)) as CategoryDef;
        if (catDef != null)
        {
          if (!string.IsNullOrEmpty(catDef.Name))
          {
            strCategoryName = catDef.Name;
          }
          else
          {
            throw new ArchRegSetupException(ArchReg.Properties.ArchReg.Default.CategoryNameIsMissingException);
          }
        }
      }

      return strCategoryName;
    }

  /// <summary>
  /// Acts only when the definition converts to PhysicalArchRegDef. Among the tables, the first node
  /// with the register's name and at least one child is used: new read and write bit-stream
  /// definitions are created and filled from its Read and Write strings. Without a match the
  /// existing streams are left as they are.
  /// </summary>
  private void _AttachBaseArchRegDefBitStreams(IStateNavIterator ArchRegBitStreamDefNavs, BaseArchRegDef bard)
    {
      if (bard == null)
      {
        throw new ArchRegArgumentNullException("bard");
      }

      PhysicalArchRegDef pard = bard as PhysicalArchRegDef;

      if (ArchRegBitStreamDefNavs != null && pard != null)
      {
        // Reset is required because GetInternalDefNav also iterates this same iterator.
        ArchRegBitStreamDefNavs.Reset();
        foreach (IStateNav bitStreamDefsNav in ArchRegBitStreamDefNavs)
        {
          IStateNav archRegBitStreamNav = bitStreamDefsNav.SelectSingleNode(pard.Name);
          if (archRegBitStreamNav != null && archRegBitStreamNav.ChildCount > 0)
          {
            pard.ReadBitstream = new BitStreamDef();
            pard.WriteBitstream = new BitStreamDef();

            BitStreamTargetDefsLoader streamsHolder = IStateReflector.CreateObject(archRegBitStreamNav, typeof(BitStreamTargetDefsLoader)) as BitStreamTargetDefsLoader;
            if (streamsHolder == null)
            {
              throw new ArchRegSetupException(string.Format(ArchReg.Properties.ArchReg.Default.UnableToReadBitStreamsFromRegisterException, pard.Name));
            }

            if (!string.IsNullOrEmpty(streamsHolder.Read))
            {
              pard.ReadBitstream.BitStreamDefinition.AddRange(BitstreamHandler.GetBitStreams(streamsHolder.Read));
            }

            if (!string.IsNullOrEmpty(streamsHolder.Write))
            {
              pard.WriteBitstream.BitStreamDefinition.AddRange(BitstreamHandler.GetBitStreams(streamsHolder.Write));
            }
            break;
          }
        }
      }
    }

    /// <summary>
    /// Links the definition to its parent. A zero Length inherits the parent's length, and the
    /// definition is added to the parent's children by name, which throws on a duplicate name under
    /// the same parent. The write-back-ranges tag has "__COMMA__" turned into "," before parsing,
    /// so "0__COMMA__4" becomes "0,4".
    /// </summary>
    private void _CompleteSetupOfBaseArchRegDef(IStateNav ArchRegDefNav, BaseArchRegDef pard, BaseArchRegDef bard)
    {
      if (ArchRegDefNav == null)
      {
        throw new ArchRegArgumentNullException("ArchRegDefNav");
      }

      if (bard == null)
      {
        throw new ArchRegArgumentNullException("bard");
      }

      s_logger.DebugFormat("_CompleteSetupOfBaseArchRegDef()");

      // Attach Parent register definition and Pars XML defenition to each register including default values.
      bard.ArchRegParent = pard;
      if (bard.ArchRegParent != null)
      {
        if (bard.Length == 0)
        {
          bard.Length = bard.ArchRegParent.Length;
        }

        bard.ArchRegParent.ArchRegChildren.Add(bard.Name, bard);
      }

      if (bard.Tags.ContainsKey(ArchReg.Properties.ArchReg.Default.WriteBackRangesAttribute))
      {
        bard.Tags[ArchReg.Properties.ArchReg.Default.WriteBackRangesAttribute] = bard.Tags[ArchReg.Properties.ArchReg.Default.WriteBackRangesAttribute].Replace("__COMMA__", ",");

        bard.WriteBackRanges = new IndexListStandard(bard.Tags[ArchReg.Properties.ArchReg.Default.WriteBackRangesAttribute], EIndexListFactorySide.eBinded);
      }
    }

    /// <summary>
    /// A name is required. A logical or indexed logical register with a parent must fit inside it:
    /// with a parent length of 32, start 28 and length 8 give 36 and throw. A cacheable plain
    /// logical register, or an indexed logical register under an indexed logical parent, throws,
    /// because only storage owners are cached. Root definitions get only the name check.
    /// </summary>
    private void _ValidateArchRegDefinition(BaseArchRegDef bard)
    {
      // test for all possible mandatory fields
      if (string.IsNullOrEmpty(bard.Name))
      {
        throw new ArchRegArgumentNullException(ArchReg.Properties.ArchReg.Default.MissingRegisterNameException);
      }

      if (bard.ArchRegParent != null)
      {
        if (bard.GetType() == typeof(LogicalArchRegDef) || bard.GetType() == typeof(LogicalIndexArchRegDef))
        {
          if (bard.Length > bard.ArchRegParent.Length)
          {
            throw new Intel.DAL.Services.TargetDefinitions.ParseTargetDefinitionException(string.Format(ArchReg.Properties.ArchReg.Default.LogicalArchRegLargerThanPhysicalArchRegException, bard.Name, bard.Length, bard.ArchRegParent.Name, bard.ArchRegParent.Length));
          }

          if (bard.StartLocation + bard.Length > bard.ArchRegParent.Length)
          {
            throw new Intel.DAL.Services.TargetDefinitions.ParseTargetDefinitionException(string.Format(ArchReg.Properties.ArchReg.Default.LogicalArchRegOutsidePhysicalArchRegRangeException, bard.Name, bard.StartLocation, bard.Length, bard.ArchRegParent.Name, bard.ArchRegParent.Length));
          }
        }

        if (bard.CacheType != ECacheType.eNotCacheable)
        {
          if (bard.GetType() == typeof(LogicalArchRegDef) || (bard.GetType() == typeof(LogicalIndexArchRegDef) && bard.ArchRegParent.GetType() == typeof(LogicalIndexArchRegDef)))
          {
            // We don't have anything else to cache but the physical node (What Child is always cached?).
            throw new Intel.DAL.Services.TargetDefinitions.ParseTargetDefinitionException(string.Format(ArchReg.Properties.ArchReg.Default.LogicalArchRegAreNotCacheableException, bard.Name));
          }
        }
      }
    }

    /// <summary>
    /// Each child's name is parsed case-insensitively as an EArchRegOperation. The child is
    /// reflected into an ArchRegSideEffect, its innate tags go into Parameters, and it is grouped
    /// by operation and then by Location. An empty method name throws, and every failure, including
    /// that one, is wrapped in a ParseTargetDefinitionException. When there is no parent
    /// definition, nothing is loaded.
    /// </summary>
    private void _LoadArchRegSideEffects(IStateNav SideEffectsNav, BaseArchRegDef bard)
    {
      if (SideEffectsNav == null)
      {
        throw new ArchRegArgumentNullException("SideEffectsNav");
      }

      if (bard != null)
      {
        s_logger.DebugFormat("_LoadArchRegSideEffects(): bard={0}", bard.Name);
        try
        {
          foreach (IStateNav archGroupSideEffectsNav in SideEffectsNav.GetNextGenNodes())
          {
            EArchRegOperation eOperation = (EArchRegOperation)Enum.Parse(typeof(EArchRegOperation), archGroupSideEffectsNav.Name, true);
            ArchRegSideEffect sideEffect = IStateReflector.CreateObject(archGroupSideEffectsNav, typeof(ArchRegSideEffect)) as ArchRegSideEffect;
            this._AttachTags(archGroupSideEffectsNav, sideEffect.Parameters);

            if (!bard.SideEffects.ContainsKey(eOperation))
            {
              bard.SideEffects.Add(eOperation, new Dictionary<EArchRegSideEffectLocation, List<ArchRegSideEffect>>());
            }

            if (!bard.SideEffects[eOperation].ContainsKey(sideEffect.Location))
            {
              bard.SideEffects[eOperation].Add(sideEffect.Location, new List<ArchRegSideEffect>());
            }

            if (!string.IsNullOrEmpty(sideEffect.Method))
            {
              bard.SideEffects[eOperation][sideEffect.Location].Add(sideEffect);
            }
            else
            {
              throw new ArchRegSetupException(string.Format(ArchReg.Properties.ArchReg.Default.SideEffectMethodNameMissingException, bard.Name, eOperation.ToString()));
            }
          }
        }
        catch (Exception e)
        {
          throw new Intel.DAL.Services.TargetDefinitions.ParseTargetDefinitionException(ArchReg.Properties.ArchReg.Default.UnableToLoadSideEffectsException, e);
        }
      }
    }

  }
}
