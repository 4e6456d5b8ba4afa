/*
 * Supplies fixed names and message texts as read-only properties, normally read through the one
 * shared Default instance. They cover the vertex, container and cache names, the tag and attribute
 * names of register definitions, the track and virtual-state register names, and error messages.
 * No property has a setter, so every value is the one its initializer gives. The message texts use
 * composite-format placeholders. If one is passed to string.Format with fewer arguments than its
 * highest index needs, formatting throws FormatException.
 */
using Intel.DAL.Services.TargetState;

namespace Intel.DAL.Services.ArchReg.Properties
{
    /// <summary>
    ///     The ArchReg service's settings: the names of the definition attributes and vertices it reads and writes,
    ///     and its messages ({n} placeholders as each caller formats them)
    /// </summary>
    public class ArchReg
    {
        /// <summary>
        /// Created once by the static initializer; the public default constructor still allows
        /// other instances, which hold the same values.
        /// </summary>
        public static ArchReg Default { get; } = new ArchReg();

        public string LoadableVertexName { get; } = "ArchReg";
        public bool AllowNullSteppingInDeviceFamilyName { get; } = false;
        public string ArchRegDefinitionsContainerName { get; } = "ArchRegDefinitions";
        public string ArchRegCacheNamePrefix { get; } = "ArchRegCache_";
        public ECacheInvalidationTemporality DefaultCacheInvalidationTemporality { get; } = ECacheInvalidationTemporality.eOnTargetRun;

        /// <summary>
        /// Init of BaseArchRegDef reads these four tag names as its own string literals, so
        /// renaming Length, StartLocation, CacheType or Visible here does not change what it reads.
        /// </summary>
        public string LengthTag { get; } = "Length";
        public string StartLocationTag { get; } = "StartLocation";
        public string CacheTypeTag { get; } = "CacheType";
        public string VisibleTag { get; } = "Visible";
        public string IsIndexedTag { get; } = "IsIndexed";
        public string DefaultCacheValueTag { get; } = "DefaultCacheValue";
        public string WriteBackRangesAttribute { get; } = "WriteBackRanges";

        public string TrackRegisterName { get; } = "TrackRegister";
        public string TrackRegisterPostfix { get; } = "_Track";
        public string TrackRegisterGroupsTag { get; } = "TrackRegisterGroups";
        public string TrackWhenReadTag { get; } = "TrackWhenRead";
        public string TrackWhenWrittenTag { get; } = "TrackWhenWritten";
        public string TrackWhenReadRegisterTag { get; } = "TrackWhenReadRegister";
        public string TrackWhenWrittenRegisterTag { get; } = "TrackWhenWrittenRegister";

        public string VirtualStateRegisterTag { get; } = "VirtualStateRegister";
        public string VirtualStateRegisterStartLocationTag { get; } = "VirtualStateRegisterStartLocation";
        public string BindsToVirtualStateRegisterTag { get; } = "BindsToVirtualStateRegister";
        public string DescendantsBindToVirtualStateRegisterTag { get; } = "DescendantsBindToVirtualStateRegister";
        public string RegisterListServiceTag { get; } = "RegisterListService";

        public string UnableToCreateDefinitionsContainerException { get; } = "Unable to create the ArchReg definitions container.";
        public string UnableToCreateCacheContainerException { get; } = "Unable to create the ArchReg cache container.";
        public string CategoryNameIsMissingException { get; } = "A category has no name.";
        public string MissingRegisterNameException { get; } = "A register definition has no name.";
        /// <summary>
        /// Takes four arguments in order: logical name, logical length, parent name and parent
        /// length. For example, A, 64, B, 32 gives "Logical register 'A' (64 bits) is longer than
        /// its parent 'B' (32 bits)."
        /// </summary>
        public string LogicalArchRegLargerThanPhysicalArchRegException { get; } = "Logical register '{0}' ({1} bits) is longer than its parent '{2}' ({3} bits).";
        /// <summary>
        /// Uses {1} twice and prints the end of the range as text, not as a sum. For example, L, 8,
        /// 16, P, 16 gives "(bits 8 to 8+16)" and then "lies outside its parent 'P' (16 bits)."
        /// </summary>
        public string LogicalArchRegOutsidePhysicalArchRegRangeException { get; } = "Logical register '{0}' (bits {1} to {1}+{2}) lies outside its parent '{3}' ({4} bits).";
        public string LogicalArchRegAreNotCacheableException { get; } = "Logical register '{0}' can't be cacheable.";
        public string SideEffectMethodNameMissingException { get; } = "A side effect of register '{0}' on {1} has no method.";
        public string UnableToLoadSideEffectsException { get; } = "Unable to load register side effects.";
        public string UnableToReadBitStreamsFromRegisterException { get; } = "Unable to read the bitstreams of register '{0}'.";
        public string MissingVirtualRegisterException { get; } = "Missing virtual state register: {0}.";
        public string MissingRegisterListServiceAttributeException { get; } = "Virtual state register '{0}' names no register list service.";
        public string RegisterListServiceNotSupportedException { get; } = "Register list service '{0}' of virtual state register '{1}' is not supported.";
        /// <summary>
        /// Takes two arguments: the virtual state register first, then the name of the register it
        /// lacks.
        /// </summary>
        public string MissingVirtualStateRegisterNameException { get; } = "Virtual state register '{0}' names the missing register '{1}'.";
        public string NonCacheableRegisterInVirtualStateRegisterException { get; } = "Register '{0}' of a virtual state register is not cacheable.";
        public string MissingVirtualStateRegisterNavigatorException { get; } = "No navigator for virtual state register '{0}'.";
    }
}
