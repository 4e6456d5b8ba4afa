using System;
using System.Collections.Generic;
using System.Reflection;
using Intel.Composite.Interface;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.ArchReg.Private;
using Intel.DAL.Services.TargetState;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Builders;
using log4net;

namespace Intel.DAL.Services.ArchReg.Impl
{
    /// <summary>
    /// ServiceArchReg
    /// </summary>
    public class ServiceArchReg : MarshalByRefObject, IServiceArchRegPrivate, IServiceArchReg
    {
        private LNodeThread _deviceNode;

        private readonly IEventBroker _eventBroker;
        /// <summary>
        /// Maps each subscriber key to the register names exactly as the client passed them; this
        /// is what GetRegisterChangedEventsFilter(key) hands back.
        /// </summary>
        private Dictionary<string, string[]> _dictRegisterChangedEventRepository = new Dictionary<string, string[]>();
        /// <summary>
        /// Physical register name -&gt; subscriber key -&gt; client register names that resolve to
        /// it; a physical entry exists only while at least one key still marks it.
        /// </summary>
        private Dictionary<string, Dictionary<string, HashSet<string>>> _listRegisterChangedEventFilters = new Dictionary<string, Dictionary<string, HashSet<string>>>();

        /// <summary>
        /// When off, names are neither checked against the definitions nor mapped to physical
        /// registers, so each name is filed under itself.
        /// </summary>
        private bool _bValidationModeEnabled = true;

        private static readonly ILog s_logger = LogManager.GetLogger(typeof (ServiceArchReg));

        /// <summary>
        /// Guards both subscription dictionaries on enable and disable, and PublishRegisterChangedEvent's
        /// copy of a register's keyed filters; the parameterless filter getter reads them without it.
        /// </summary>
        private readonly object _objSynchronization = new object();

        #region - constructor -

        /// <summary>
        /// Ctor
        /// </summary>
        public ServiceArchReg(IServiceRegistry serviceRegistry, IEventBroker eventBroker, LNodeThread node)
        {
            _deviceNode = node;
            _eventBroker = eventBroker;
        }

        #endregion - constructor -

        #region - implement IService Interface -

        /// <summary>
        /// Query for List of Documentation Nodes given a Search Name Language
        /// </summary>
        /// <param name="strSNL">strSNL</param>
        public List<BaseArchRegDef> QueryRegisterDefs(string strSNL)
        {
            // Every query resolves through the device's target state service, so a service built
            // without a device cannot answer anything.
            if (_deviceNode == null)
            {
                throw new ArchRegArgumentNullException("ServiceArchReg.Device");
            }
            if (String.IsNullOrEmpty(strSNL))
            {
                throw new ArchRegArgumentNullException("strSNL");
            }

            s_logger.DebugFormat("QueryRegisterDefs(): Device={0},strSNL={1}", _deviceNode.Name, strSNL);

            List<BaseArchRegDef> listArchRegDefs = new List<BaseArchRegDef>();

            try
            {
                // A null result means the query matched nothing; it yields an empty list, not an
                // exception.
                List<TargetStatePackage> listTargetStatenav = _deviceNode.GetService<IServiceTargetState>().ResolveStateNavigationLanguageIntoTargetStatePackageList(strSNL);

                // Don't throw exception if query was empty, simply let caller decide how to handle this!
                if (listTargetStatenav != null)
                {
					// Several packages can resolve to the same definition; this set keeps the
					// first occurrence and drops repeats while the list keeps the resolve order.
					HashSet<BaseArchRegDef> hashSet_archRegDefHistory = new HashSet<BaseArchRegDef>();
                    foreach (TargetStatePackage targetStatePkg in listTargetStatenav)
                    {
                        // In order for the SNL result to be logically correct, we need instead
                        // ask target's state service to supply us with
                        // the proper ArchReg.Defs from our dedicated ArchReg.Def container
                        // with no cross contribution ArchReg.Def temptation
                        IStateContainer istateContainer = targetStatePkg.TargetStateNav.DeviceNode.
                            GetService<IServiceTargetState>().
                                GetContainer(ArchReg.Properties.ArchReg.Default.ArchRegDefinitionsContainerName);

                        if (istateContainer != null)
                        {
                            // Points the navigator at the definitions container before reading, so
                            // ReadObj returns a definition rather than an object from another
                            // container.
                            targetStatePkg.TargetStateNav.Container = istateContainer;

                            // Obtain stateObjClone of ArchReg.Def from Singleton! READ OBJECT ONLY
                            BaseArchRegDef archRegDef = (BaseArchRegDef)targetStatePkg.TargetStateNav.ReadObj();

                            if (archRegDef != null)
                            {
                                if (!hashSet_archRegDefHistory.Contains(archRegDef))
                                {
                                    listArchRegDefs.Add(archRegDef);
                                    hashSet_archRegDefHistory.Add(archRegDef);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including errors from the state service, reaches callers as
                // ArchRegExecutionException with the original as inner exception.
                throw new ArchRegExecutionException(ex.Message, ex);
            }

            return listArchRegDefs;
        }


        public List<string> QueryRegisterSNLs(string strSNL)
        {
            if (_deviceNode == null)
            {
                throw new ArchRegArgumentNullException("ServiceArchReg");
            }
            if (String.IsNullOrEmpty(strSNL))
            {
                throw new ArchRegArgumentNullException("strSNL");
            }

            s_logger.DebugFormat("QueryRegisterSNLs(): Device={0},strSNL={1}", _deviceNode.Name, strSNL);

            List<string> listSNL = new List<string>();

            try
            {
                List<TargetStatePackage> listTargetStatenav = _deviceNode.GetService<IServiceTargetState>().ResolveStateNavigationLanguageIntoTargetStatePackageList(strSNL);

                // Don't throw exception if query was empty, simply let caller decide how to handle this!
                if (listTargetStatenav != null)
                {
                    foreach (TargetStatePackage targetStatePkg in listTargetStatenav)
                    {
                        // Gives one path per resolved package, in resolve order, with no removal
                        // of duplicates.
                        listSNL.Add(targetStatePkg.TargetStateNav.Path);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ArchRegExecutionException(ex.Message, ex);
            }

            return listSNL;
        }

        public void EnableRegisterChangedEvents(string strKey, string[] listRegisterNames)
        {
            if (String.IsNullOrEmpty(strKey))
            {
                throw new ArchRegArgumentNullException("Invalid Key passed in.");
            }

            // validate every element of the list!!
            Dictionary<string, HashSet<string>> dictPhysicalRegisterToClientRegisterMapping = _ValidatePhysicalRegisterList(listRegisterNames);

            lock (_objSynchronization)
            {
                // throw exception immediately if this key is already in the repository
                if (_dictRegisterChangedEventRepository.ContainsKey(strKey))
                {
                    // A key holds one subscription at a time; enabling it again without disabling
                    // first throws instead of merging.
                    throw new ArchRegSetupException(string.Format("Key '{0}' already exists! Please disable first or create a new key.", strKey));
                }

                // The caller's array is stored as given, so later changes to that array show up in
                // what GetRegisterChangedEventsFilter returns.
                _dictRegisterChangedEventRepository.Add(strKey, listRegisterNames);
                _AddRegisterChangedEventFilter(strKey, dictPhysicalRegisterToClientRegisterMapping);
            }
        }

        public bool TryGetRegisterChangedEventsFilter(string strKey, out string[] PhysicalRegisterNames)
        {
            bool retVal = false;
            PhysicalRegisterNames = null;

            // A null or empty key returns false with a null out value instead of throwing.
            if (!String.IsNullOrEmpty(strKey))
            {
                lock (_objSynchronization)
                {
                    retVal = _dictRegisterChangedEventRepository.TryGetValue(strKey, out PhysicalRegisterNames);
                }
            }
            return retVal;
        }

        public string[] GetRegisterChangedEventsFilter(string strKey)
        {
            if (String.IsNullOrEmpty(strKey))
            {
                throw new ArchRegArgumentNullException("Invalid Key passed in.");
            }

            string[] PhysicalRegisterNames;

            if (!TryGetRegisterChangedEventsFilter(strKey, out PhysicalRegisterNames))
            {
                throw new ArchRegSetupException(string.Format("Key '{0}' did not yield any previously enabled RegisterChangedEvent Filters!", strKey));
            }

            return PhysicalRegisterNames;
        }

        public void DisableRegisterChangedEvents(string strKey)
        {
            // validate the key!
            GetRegisterChangedEventsFilter(strKey);

            lock (_objSynchronization)
            {
                _dictRegisterChangedEventRepository.Remove(strKey);
                _RemoveRegisterChangedEventFilter(strKey);
            }
        }



        public void PublishRegisterChangedEvent(string strPhysicalRegisterName)
        {
            // The general event fires for every write, keyed or not, so consumers that watch all
            // registers need no key.
            RegisterChangedEvent archRegevt = _eventBroker.GetEvent<RegisterChangedEvent>();
            // contributions that need read all,
            // like SimpleView, read the Filters with no Key as opposed to
            // using the Filter with a Key to read a finite set of Registers.
            // this is to minimize the amount of Events that are fired since
            // the number of registers in SNR, and the number of times
            // any given register is changed are unbounded.
            // SNR will always be calling this PublishRegisterChangedEvent on each register it sets.
            // SNR is unaware of event consumers, so it behooves consumers to read @ fidelity
            archRegevt.Publish(new RegisterChangedEventPayload(_deviceNode, strPhysicalRegisterName));

            // additionally, see if we have any other Keyed Filters set for this Register
            Dictionary<string, HashSet<string>> dictPhysicalRegisterToClientRegisterMapping;
            // Copied under the lock and published outside it, so a key enabled or disabled during a
            // publish may or may not be seen by it.
            lock (_objSynchronization)
            {
                if (_listRegisterChangedEventFilters.TryGetValue(strPhysicalRegisterName, out dictPhysicalRegisterToClientRegisterMapping))
                {
                    dictPhysicalRegisterToClientRegisterMapping = new Dictionary<string, HashSet<string>>(dictPhysicalRegisterToClientRegisterMapping);
                }
            }
            if (dictPhysicalRegisterToClientRegisterMapping != null)
            {
                foreach (var key in dictPhysicalRegisterToClientRegisterMapping.Keys)
                {
                    // get the specific byDiscriminator evt for this key!
                    // call the eventBroker with the key to
                    // fetch the evt that the clients are subscribed to
                    archRegevt = _eventBroker.GetEventByDiscriminatorInstance<
                                            RegisterChangedEvent,
                                            string>(key);

                    // Publishes once per client name that maps to this physical register; e.g. a
                    // subscription to a physical register and one of its logical registers gives
                    // two events on the same keyed event for one write.
                    foreach (string strClientRegisterNameEnabledForThisKey in dictPhysicalRegisterToClientRegisterMapping[key])
                    {
                        // the clients are all configured to listen to this evt;
                        // the client needs to examine the payload to determine which
                        // register names they actually care about
                        archRegevt.Publish(new RegisterChangedEventPayload(_deviceNode, strClientRegisterNameEnabledForThisKey));
                    }
                }
            }
        }

        public Dictionary<string, Dictionary<string, HashSet<string>>> GetRegisterChangedEventsFilter()
        {
            // Returns the live internal dictionary, not a copy.
            return _listRegisterChangedEventFilters;
        }

        public void SetValidationMode(bool bEnable)
        {
            _bValidationModeEnabled = bEnable;
        }

        #endregion - implement IService Interface -

        /// <summary>
        /// function that takes in a list of registers and validates that they all exist
        /// in the current Intel.Dal architecture.
        /// It also translates these registers into a Dictionary of physical register
        /// to client registers so that users can provide us with a list of
        /// names which may include program registers or logical registers.
        /// </summary>
        /// <param name="listRegisterNames"></param>
        /// <returns></returns>
        private Dictionary<string, HashSet<string>> _ValidatePhysicalRegisterList(string[] listRegisterNames)
        {
            if ((listRegisterNames == null) || (listRegisterNames.Length == 0))
            {
                throw new ArchRegArgumentNullException("Missing List of Register Names!");
            }

            Dictionary<string, HashSet<string>> dictPhysicalRegisterToClientRegisterMapping = new Dictionary<string, HashSet<string>>();

            foreach (string strRegisterName in listRegisterNames)
            {
                // default is to assume the physical register is the register itself.
                string strPhysicalRegisterName = strRegisterName;

                if (_bValidationModeEnabled)
                {
                    // validate every single register name
                    BaseArchRegDef bard = _ValidateRegisterName(strRegisterName);
                    // A logical name is filed under its physical parent, so writes to the parent
                    // reach subscribers of the logical name.
                    strPhysicalRegisterName = _GetPhysicalRegisterName(strRegisterName, bard);
                }

                HashSet<string> hashsetClientRegisterHistory;

                if (!dictPhysicalRegisterToClientRegisterMapping.TryGetValue(strPhysicalRegisterName, out hashsetClientRegisterHistory))
                {
                    hashsetClientRegisterHistory = new HashSet<string>();
                    // Several client names may share one physical entry.
                    dictPhysicalRegisterToClientRegisterMapping[strPhysicalRegisterName] = hashsetClientRegisterHistory;
                }

                if (!hashsetClientRegisterHistory.Contains(strRegisterName))
                {
                    hashsetClientRegisterHistory.Add(strRegisterName);
                }
            }
            return dictPhysicalRegisterToClientRegisterMapping;
        }

        private BaseArchRegDef _ValidateRegisterName(string strRegisterName)
        {
            if (String.IsNullOrEmpty(strRegisterName))
            {
                throw new ArchRegArgumentNullException("Empty or Missing Register Name!");
            }

            // The name is looked up under the loadable vertex, so it must resolve to exactly one
            // definition there.
            List<BaseArchRegDef> archRegDefs =
                            QueryRegisterDefs(string.Format(
                                          "{0}.{1}",
                                          Intel.DAL.Services.ArchReg.Properties.ArchReg.Default.LoadableVertexName,
                                          strRegisterName));

            // can't find this register
            if ((archRegDefs == null) || (archRegDefs.Count == 0))
            {
                throw new MissingArchRegException(string.Format("Physical Register '{0}' does not exist!", strRegisterName));
            }
            // should return only one!
            else if (archRegDefs.Count > 1)
            {
                throw new InvalidArchRegException(string.Format("Register '{0}' referred to more than one node!", strRegisterName));
            }
            else if (archRegDefs[0] == null)
            {
                throw new ArchRegSetupException(string.Format("Register '{0}' returned a null Query Def!", strRegisterName));
            }

            return archRegDefs[0];
        }

        /// <summary>
        /// Helper function to obtain the Physical Register for a given Register, and also the Physical Register
        /// path for a Logical Register.
        /// </summary>
        /// <param name="strRegisterName"></param>
        /// <param name="bard"></param>
        /// <returns></returns>
        private string _GetPhysicalRegisterName(string strRegisterName, BaseArchRegDef bard)
        {
            if ((bard != null) && (bard is LogicalArchRegDef) && (((LogicalArchRegDef) bard).PhysicalParent != null))
            {
                strRegisterName = ((LogicalArchRegDef) bard).PhysicalParent.Name;
            }
            // Runs after the logical check, so for a definition of both kinds the index root's
            // name wins.
            if ((bard != null) && (bard is LogicalIndexArchRegDef))
            {
                LogicalIndexArchRegDef logicalIndexRoot = (bard as LogicalIndexArchRegDef).LogicalIndexRoot;
                if (logicalIndexRoot != null)
                {
                    strRegisterName = logicalIndexRoot.Name;
                }
            }
            return strRegisterName;
        }

        /// <summary>
        /// Annotates each physical register filter with the key and its client registers
        /// </summary>
        /// <param name="strKey"></param>
        /// <param name="dictPhysicalRegistertoClientHistory"></param>
        private void _AddRegisterChangedEventFilter(string strKey, Dictionary<string, HashSet<string>> dictPhysicalRegistertoClientHistory)
        {
            foreach (string strPhysicalRegisterName in dictPhysicalRegistertoClientHistory.Keys)
            {
                // step 1 create the filter if it does not exist
                Dictionary<string, HashSet<string>> dictRegFilterPerKey;

                if (!_listRegisterChangedEventFilters.TryGetValue(strPhysicalRegisterName, out dictRegFilterPerKey))
                {
                    dictRegFilterPerKey = new Dictionary<string, HashSet<string>>();
                    _listRegisterChangedEventFilters[strPhysicalRegisterName] = dictRegFilterPerKey;
                }

                // step 2 annotate this register with the key (replacing set only in situations when key already exists)
                dictRegFilterPerKey[strKey] = dictPhysicalRegistertoClientHistory[strPhysicalRegisterName];
            }
        }
        private void _RemoveRegisterChangedEventFilter(string strKey)
        {
            // step 1 remove all the marks that the filters made / enumerate over all keys!
            List<string> listRegisterHistoryFiltersWithoutKeys = new List<string>();

            // Entries are collected here and removed afterwards, because removing from a
            // Dictionary while enumerating its keys throws.
            foreach (string registerFilterKeyForDictionary in _listRegisterChangedEventFilters.Keys)
            {
                // each key has its own filter so remove only those which
                // contain a mark for this key that you are passing in!
                if (_listRegisterChangedEventFilters[registerFilterKeyForDictionary].ContainsKey(strKey))
                {
                    _listRegisterChangedEventFilters[registerFilterKeyForDictionary].Remove(strKey);

                    // it may no longer contain any filters for any keys, add it to the list
                    if (_listRegisterChangedEventFilters[registerFilterKeyForDictionary].Count == 0)
                    {
                        listRegisterHistoryFiltersWithoutKeys.Add(registerFilterKeyForDictionary);
                    }
                }
            }

            // step 2 remove old filters without keys all together
            // so that we can quickly determine if we need to do anything
            // when we do a given name write
            foreach (string registerHistoryFilterWithoutKeys in listRegisterHistoryFiltersWithoutKeys)
            {
                _listRegisterChangedEventFilters.Remove(registerHistoryFilterWithoutKeys);
            }
        }

    }
}
