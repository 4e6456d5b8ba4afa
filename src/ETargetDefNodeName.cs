namespace Intel.DAL.Services.ArchReg.Impl
{
    /// <summary>
    /// Contains the names of the XML nodes as they appear in the target definition section. 
    /// For example, "Category" represents the name of the &lt;Category&gt;&lt;/Category&gt;
    /// XML node.
    /// </summary>
    enum ETargetDefNodeName
    {
        /// <summary>
        /// Each member's name must match the XML element name exactly, since it stands for that
        /// node's tag text.
        /// </summary>
        Category,
        SideEffects,
        PhysicalArchRegDef,
        PhysicalIndexArchRegDef,
        LogicalArchRegDef,
        LogicalIndexArchRegDef,
    };
}
