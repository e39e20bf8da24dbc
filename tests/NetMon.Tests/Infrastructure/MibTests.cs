/*
 * Integration tests import SMI module text through a stream into the MIB resolver, then resolve
 * names and OIDs and check the stored module record. MibTestBase gives each test class its own
 * service provider, whose DbContext points at the fixture's database, and its own temporary
 * folder. NewResolver builds resolvers that share both, so a second resolver reads what the first
 * imported. Dispose removes the provider and the folder. The warning test imports TEST-MIB first
 * because TEST-V1-MIB places its objects under testMIB.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Infrastructure.Data;
using NetMon.Infrastructure.Mib;

namespace NetMon.Tests.Infrastructure;

/// <summary>A resolver over a database of its own and a MIB folder of its own; each test class gets a fresh pair.</summary>
public abstract class MibTestBase : IDisposable
{
    /// <summary>
    /// The module sits under enterprises 99999, with two object groups, two objects, one
    /// notification and a textual convention that the counts below leave out. testLevel has a
    /// comment inside its enumeration and a two-line description, to exercise normalisation.
    /// </summary>
    protected const string TestMib = """
        TEST-MIB DEFINITIONS ::= BEGIN

        IMPORTS
            MODULE-IDENTITY, OBJECT-TYPE, NOTIFICATION-TYPE, enterprises
                FROM SNMPv2-SMI
            DisplayString
                FROM SNMPv2-TC;

        testMIB MODULE-IDENTITY
            LAST-UPDATED "202601010000Z"
            ORGANIZATION "NetMon tests"
            CONTACT-INFO "none"
            DESCRIPTION  "A module written for the NetMon tests."
            ::= { enterprises 99999 }

        TestLevel ::= TEXTUAL-CONVENTION
            STATUS      current
            DESCRIPTION "A level."
            SYNTAX      INTEGER { low(1), high(2) }

        testObjects       OBJECT IDENTIFIER ::= { testMIB 1 }
        testNotifications OBJECT IDENTIFIER ::= { testMIB 0 }

        testName OBJECT-TYPE
            SYNTAX      DisplayString (SIZE (0..64))
            MAX-ACCESS  read-only
            STATUS      current
            DESCRIPTION "The name of the thing."
            ::= { testObjects 1 }

        testLevel OBJECT-TYPE
            SYNTAX      INTEGER { low(1), -- the usual
                                  high(2) }
            UNITS       "steps"
            MAX-ACCESS  read-write
            STATUS      current
            DESCRIPTION
                "The level of the thing,
                 in steps."
            ::= { testObjects 2 }

        testAlarm NOTIFICATION-TYPE
            OBJECTS     { testName, testLevel }
            STATUS      current
            DESCRIPTION "The thing raised an alarm."
            ::= { testNotifications 1 }

        END
        """;

    /// <summary>An SMIv1 module hanging off TEST-MIB, with one line that is not SMI and one definition whose parent is unknown.</summary>
    protected const string TestV1Mib = """
        TEST-V1-MIB DEFINITIONS ::= BEGIN
        IMPORTS
            OBJECT-TYPE FROM RFC-1212
            TRAP-TYPE FROM RFC-1215
            testMIB FROM TEST-MIB;

        testV1 OBJECT IDENTIFIER ::= { testMIB 9 }

        testV1Count OBJECT-TYPE
            SYNTAX  Counter
            ACCESS  read-only
            STATUS  mandatory
            ::= { testV1 1 }
        this line is not SMI at all
        testV1Lost OBJECT-TYPE SYNTAX INTEGER ACCESS read-only STATUS mandatory ::= { testMissing 1 }

        testV1Trap TRAP-TYPE
            ENTERPRISE testV1
            VARIABLES  { testV1Count }
            DESCRIPTION "A v1 trap."
            ::= 3
        END
        """;

    protected readonly TestDatabase _database;
    /// <summary>
    /// A GUID-named folder per instance, so separate test classes write their module files to
    /// separate places.
    /// </summary>
    protected readonly string _directory = Path.Combine(Path.GetTempPath(), $"netmon-mibs-{Guid.NewGuid():N}");
    private readonly ServiceProvider _services;

    protected MibTestBase(TestDatabase database)
    {
        _database = database;
        var services = new ServiceCollection();
        // The resolver gets a scope factory rather than a context, so it opens its own contexts
        // against the same database.
        services.AddDbContext<NetMonDbContext>(o => o.UseNpgsql(database.ConnectionString));
        _services = services.BuildServiceProvider();
    }

    public void Dispose()
    {
        _services.Dispose();
        // The recursive delete also removes the module files that the imports wrote.
        if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
    }

    protected MibResolver NewResolver() => new(_services.GetRequiredService<IServiceScopeFactory>(), _directory);

    /// <summary>
    /// Feeds module text to ImportAsync as UTF-8 bytes.
    /// </summary>
    protected static MemoryStream Source(string text) => new(Encoding.UTF8.GetBytes(text));

}

public class MibResolverTests(TestDatabase database) : MibTestBase(database), IClassFixture<TestDatabase>
{
    [Fact]
    public async Task Imported_module_resolves_both_ways_survives_a_reload_and_a_reupload_changes_nothing()
    {
        var resolver = NewResolver();
        var module = await resolver.ImportAsync("test-mib.my", Source(TestMib));

        // The five objects are testMIB, testObjects, testNotifications, testName and testLevel,
        // and the notification is testAlarm. Imports lists the source module names joined by a
        // comma, and an import without warnings stores null.
        Assert.Equal(("TEST-MIB", "SNMPv2-SMI, SNMPv2-TC", 5, 1, null), (module.Name, module.Imports, module.ObjectCount, module.NotificationCount, module.ParseWarnings));
        // The stored file is named after the module, not after the uploaded file, and it keeps the
        // text unchanged.
        Assert.Equal(Path.Combine(_directory, "TEST-MIB.my"), module.StoragePath);
        Assert.Equal(TestMib, await File.ReadAllTextAsync(module.StoragePath!));

        // enterprises is 1.3.6.1.4.1, so testAlarm, the first child of testNotifications
        // (99999.0), becomes 99999.0.1.
        Assert.Equal("1.3.6.1.4.1.99999.0.1", resolver.ResolveOid("testAlarm"));
        Assert.Equal("testAlarm", resolver.ResolveName("1.3.6.1.4.1.99999.0.1"));
        // A leading dot is accepted, and an instance suffix past a known object is kept as .0.
        Assert.Equal("testName.0", resolver.ResolveName(".1.3.6.1.4.1.99999.1.1.0"));
        Assert.Equal("1.3.6.1.4.1.99999.1.2.0", resolver.ResolveOid("TEST-MIB::testLevel.0"));
        // Names from the base SNMP modules resolve without being imported.
        Assert.Equal("sysUpTime.0", resolver.ResolveName("1.3.6.1.2.1.1.3.0"));
        // An OID with no known object is named from its nearest known ancestor plus the remaining
        // arcs.
        Assert.Equal("enterprises.8072.4", resolver.ResolveName("1.3.6.1.4.1.8072.4"));
        Assert.Null(resolver.ResolveOid("noSuchObject"));

        var level = resolver.Lookup("1.3.6.1.4.1.99999.1.2")!;
        // Syntax drops the inline comment and collapses whitespace; EnumValues is the list inside
        // the braces.
        Assert.Equal(("INTEGER { low(1), high(2) }", "low(1), high(2)", "steps", "read-write", "current"),
            (level.Syntax, level.EnumValues, level.Units, level.Access, level.Status));
        // Continuation lines of a description lose their indentation but keep the line break.
        Assert.Equal("The level of the thing,\nin steps.", level.Description);
        Assert.Equal("DisplayString (SIZE (0..64))", resolver.Lookup("1.3.6.1.4.1.99999.1.1")!.Syntax);
        Assert.True(resolver.Lookup("1.3.6.1.4.1.99999.0.1")!.IsNotification);

        // A second resolver starts from the database.
        var reloaded = NewResolver();
        Assert.Equal("testAlarm", reloaded.ResolveName("1.3.6.1.4.1.99999.0.1"));
        Assert.Equal("TEST-MIB", reloaded.Lookup("1.3.6.1.4.1.99999.1.1")!.Module.Name);

        var again = await reloaded.ImportAsync("test-mib.my", Source(TestMib));
        // Importing identical text again returns the existing module and leaves UpdatedUtc unset.
        Assert.Equal((module.Id, null), (again.Id, again.UpdatedUtc));
        await using var db = _database.NewContext();
        // The six rows are the five objects plus the notification, so the second import wrote no
        // duplicates.
        Assert.Equal(6, await db.MibObjects.CountAsync(o => o.ModuleId == module.Id));
    }

}

public class MibParseWarningTests(TestDatabase database) : MibTestBase(database), IClassFixture<TestDatabase>
{
    [Fact]
    public async Task Broken_lines_and_unknown_parents_become_warnings_and_the_rest_is_imported()
    {
        var resolver = NewResolver();
        // Imported first so that the v1 module can resolve testMIB.
        await resolver.ImportAsync("TEST-MIB.mib", Source(TestMib));
        var module = await resolver.ImportAsync("test-v1.txt", Source(TestV1Mib));

        // The objects are testV1 and testV1Count; testV1Lost is skipped, and the trap is the only
        // notification.
        Assert.Equal(("TEST-V1-MIB", 2, 1), (module.Name, module.ObjectCount, module.NotificationCount));
        // Warnings are stored as one newline-separated string, each numbered by its line within
        // the module text.
        var warnings = module.ParseWarnings!.Split('\n');
        Assert.Equal(2, warnings.Length);
        Assert.StartsWith("line 14: unexpected text \"this line is not SMI at all\"", warnings[0]);
        Assert.StartsWith("line 15: testMissing is neither defined here nor imported", warnings[1]);

        // An SMIv1 trap is enterprise.0.specific.
        Assert.Equal("testV1Trap", resolver.ResolveName("1.3.6.1.4.1.99999.9.0.3"));
        // The definition with the unknown parent is not resolvable.
        Assert.Null(resolver.ResolveOid("testV1Lost"));

        // Text with no module definition at all is rejected rather than imported empty.
        await Assert.ThrowsAsync<InvalidDataException>(() => resolver.ImportAsync("notes.txt", Source("just some notes")));
    }
}
