namespace NetMon.Core.Domain.Entities;

/// <summary>A MIB the user has loaded into the system. Built-in modules ship with the install; custom modules are uploaded and their source
/// .my / .mib file is parsed to catalogue the objects they define.</summary>
public class MibModule : EntityBase, IAuditableEntity
{
    /// <summary>The MIB module name (e.g. SNMPv2-MIB, IF-MIB, APC-SMART-UPS-MIB).</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The original file name the module was uploaded as; null for built-ins.</summary>
    public string? FileName { get; set; }

    /// <summary>Where the source is stored on disk; null for built-ins.</summary>
    public string? StoragePath { get; set; }

    /// <summary>
    /// Size of the uploaded source file in bytes, kept apart from ContentHash, which is what
    /// actually decides whether a re-upload changed anything.
    /// </summary>
    public long SizeBytes { get; set; }

    /// <summary>A hash of the source content, used to detect unchanged re-uploads.</summary>
    public string? ContentHash { get; set; }

    /// <summary>The modules this one IMPORTS.</summary>
    public string? Imports { get; set; }

    /// <summary>The count of OBJECT-TYPE definitions parsed out (object identifiers, scalars and table columns).</summary>
    public int ObjectCount { get; set; }

    /// <summary>The count of NOTIFICATION-TYPE (trap) definitions parsed out.</summary>
    public int NotificationCount { get; set; }

    /// <summary>True for the modules that ship with the app; false for user uploads.</summary>
    public bool IsBuiltIn { get; set; }

    /// <summary>
    /// A disabled module keeps its row and its parsed objects; this flag is the only thing that
    /// sets it apart from an enabled one.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Anything the parser noticed (unresolvable imports, syntax it skipped) – surfaced rather than failed on, as a real-world MIB is never perfectly clean.</summary>
    public string? ParseWarnings { get; set; }

    /// <summary>
    /// Null for built-in modules, which no user creates.
    /// </summary>
    public int? CreatedByUserId { get; set; }
    public int? UpdatedByUserId { get; set; }

    /// <summary>
    /// Every parsed definition points back here through MibObject.ModuleId, so ObjectCount and
    /// NotificationCount are only as current as the last parse that filled this list.
    /// </summary>
    public ICollection<MibObject> Objects { get; set; } = new List<MibObject>();
}

/// <summary>One definition out of a MIB module – an OBJECT-TYPE (an OID identifier, a scalar, or a table column) or a NOTIFICATION-TYPE (a trap).</summary>
public class MibObject
{
    /// <summary>
    /// A long key, because a single large MIB can define thousands of objects.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Required link to the owning module; the Module navigation is declared non-null and is
    /// expected to be loaded along with it.
    /// </summary>
    public int ModuleId { get; set; }
    public MibModule Module { get; set; } = null!;

    /// <summary>The object's own name (e.g. sysDescr, ifInOctets, linkUp).</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The full numeric object identifier (e.g. 1.3.6.1.2.1.1.1).</summary>
    public string Oid { get; set; } = string.Empty;

    /// <summary>True for a NOTIFICATION-TYPE (trap) definition; false for an OBJECT-TYPE.</summary>
    public bool IsNotification { get; set; }

    /// <summary>Whether this is a conceptual table row (has an AUGMENTS/INDEX clause rather than a SYNTAX).</summary>
    public bool IsTable { get; set; }

    /// <summary>For a table row, the INDEX clause (AUGMENTS when it augments another table).</summary>
    public string? IndexColumns { get; set; }

    /// <summary>For a scalar or table column, the SYNTAX as written (e.g. "OCTET STRING (SIZE (0..255))").</summary>
    public string? Syntax { get; set; }

    /// <summary>The UNITS clause, when the definition has one.</summary>
    public string? Units { get; set; }

    /// <summary>The named values of an enumerated SYNTAX, when it has any.</summary>
    public string? EnumValues { get; set; }

    /// <summary>The MAX-ACCESS (or ACCESS) - not-accessible / read-only / read-write / accessible-for-notify - so a "writable" OID is obvious.</summary>
    public string? Access { get; set; }

    /// <summary>
    /// The STATUS clause as written (current, deprecated, obsolete), stored as text with no
    /// mapping.
    /// </summary>
    public string? Status { get; set; }

    /// <summary>The vendor's own DESCRIPTION text.</summary>
    public string? Description { get; set; }
}
