/*
 * Unit tests that fix the behaviour of shared core helpers: failure kinds and mapping on Result,
 * paging on PagedResult, OID prefix and index parsing, vendor lookup by sysObjectID, and how
 * configured paths resolve. Each test builds its inputs inline. The file-resolution test creates a
 * temporary directory and deletes it in a finally block, so it cleans up even when an assertion
 * fails.
 */
using NetMon.Core.Common;
using NetMon.Core.Domain.Enums;

namespace NetMon.Tests.Core;

public class ResultTests
{
    [Fact]
    public void Failures_carry_their_kind_and_message_and_hide_the_value()
    {
        var notFound = Result<int>.NotFound("Device 7");
        // Viewing the failure as the base Result shows that the kind and the message can be read
        // without knowing the value type.
        Result asBase = notFound;

        Assert.True(asBase.IsFailure);
        Assert.Equal(ResultErrorKind.NotFound, asBase.ErrorKind);
        Assert.Contains("Device 7", asBase.Error);
        Assert.Throws<InvalidOperationException>(() => notFound.Value);
        // Value throws on a failure, while ValueOrDefault gives default(int), which is 0.
        Assert.Equal(0, notFound.ValueOrDefault);
        Assert.Equal(ResultErrorKind.Validation, Result.Failure("bad", ResultErrorKind.Validation).ErrorKind);
        // A failure created without a kind reports None.
        Assert.Equal(ResultErrorKind.None, Result.Failure("bad").ErrorKind);
    }

    [Fact]
    public void Map_transforms_a_success_and_passes_a_failure_through()
    {
        Assert.Equal("42", Result<int>.Success(42).Map(v => v.ToString()).Value);

        // Mapping a failure still yields a failure, and the new Result<string> keeps the Conflict
        // kind and the message.
        var mapped = Result<int>.Conflict("taken").Map(v => v.ToString());
        Assert.True(mapped.IsFailure);
        Assert.Equal(ResultErrorKind.Conflict, mapped.ErrorKind);
        Assert.Equal("taken", mapped.Error);
    }

    [Theory]
    [InlineData(1, 2, 5, true)]
    [InlineData(3, 2, 5, false)]
    [InlineData(2, 2, 4, false)]
    [InlineData(1, 50, 0, false)]
    public void HasNext_is_true_while_rows_remain_after_the_page(int page, int pageSize, int total, bool hasNext)
    {
        // Page 1 of size 2 ends at row 2 of 5, so rows remain and the answer is true. Page 3 would
        // start after row 4 and reach past row 5, so it is false. Page 2 ends exactly at row 4 of
        // 4, so it is false. A total of 0 gives false.
        Assert.Equal(hasNext, new PagedResult<int>(Array.Empty<int>(), total, page, pageSize).HasNext);
    }
}

public class OidHelperTests
{
    [Fact]
    public void IsUnder_matches_whole_components_only()
    {
        // A leading dot is ignored on either argument.
        Assert.True(OidHelper.IsUnder(".1.3.6.1.4.1.9.1.1", "1.3.6.1.4.1.9"));
        Assert.True(OidHelper.IsUnder("1.3.6.1.4.1.9", ".1.3.6.1.4.1.9"));
        // Here 90 starts with 9 as text but is a different component, so the OID is not under the
        // prefix.
        Assert.False(OidHelper.IsUnder("1.3.6.1.4.1.90.1", "1.3.6.1.4.1.9"));
        Assert.False(OidHelper.IsUnder(null, "1.3.6.1.4.1.9"));
    }

    [Fact]
    public void Table_indexes_are_taken_apart()
    {
        Assert.Equal("7", OidHelper.SuffixAfter("1.3.6.1.2.1.2.2.1.2.7", "1.3.6.1.2.1.2.2.1.2"));
        // An OID equal to the prefix has no suffix, and component 20 is not under prefix component
        // 2.
        Assert.Null(OidHelper.SuffixAfter("1.3.6.1.2.1.2.2.1.2", "1.3.6.1.2.1.2.2.1.2"));
        Assert.Null(OidHelper.SuffixAfter("1.3.6.1.2.1.2.2.1.20.7", "1.3.6.1.2.1.2.2.1.2"));
        Assert.Equal(12, OidHelper.LastIndex("1.3.6.1.2.1.2.2.1.2.12"));
        Assert.Equal(-1, OidHelper.LastIndex(""));
        // The first four components form the address and the trailing 0 is dropped; 300 is out of
        // octet range, and three components are too few.
        Assert.Equal("10.0.0.1", OidHelper.DecodeIpv4Index("10.0.0.1.0"));
        Assert.Null(OidHelper.DecodeIpv4Index("10.0.300.1"));
        Assert.Null(OidHelper.DecodeIpv4Index("10.0.1"));
    }

    [Fact]
    public void EnsureScalar_appends_the_instance_once()
    {
        // The leading dot is removed and .0 is added only when it is not already there.
        Assert.Equal("1.3.6.1.2.1.1.5.0", OidHelper.EnsureScalar(".1.3.6.1.2.1.1.5"));
        Assert.Equal("1.3.6.1.2.1.1.5.0", OidHelper.EnsureScalar("1.3.6.1.2.1.1.5.0"));
    }
}

public class VendorRegistryTests
{
    [Fact]
    public void The_deepest_matching_prefix_wins()
    {
        // The deeper registered prefix under 9.1.818 sets WirelessController, while 9.1.1208
        // matches only the shorter Cisco prefix, whose category is Unknown.
        var controller = VendorRegistry.Find(".1.3.6.1.4.1.9.1.818.3");
        Assert.Equal(DeviceCategory.WirelessController, controller?.DefaultCategory);

        var cisco = VendorRegistry.Find("1.3.6.1.4.1.9.1.1208");
        Assert.Equal(DeviceVendor.Cisco, cisco?.Vendor);
        Assert.Equal(DeviceCategory.Unknown, cisco?.DefaultCategory);

        Assert.Equal(DeviceVendor.MikroTik, VendorRegistry.Find("1.3.6.1.4.1.14988.1")?.Vendor);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("1.3.6.1.4.1.99999999.1")]
    public void Unknown_or_empty_identifiers_find_nothing(string? sysObjectId)
    {
        // Null, whitespace and an unregistered enterprise number all return null rather than a
        // default vendor.
        Assert.Null(VendorRegistry.Find(sysObjectId));
    }
}

public class PlatformPathsTests
{
    [Fact]
    public void Configured_directories_override_the_fallback()
    {
        var absolute = Path.Combine(Path.GetTempPath(), "netmon-reports");
        // A blank setting falls back, an absolute one is used as given, and a relative one comes
        // back rooted.
        Assert.Equal("/fallback", PlatformPaths.ResolveDirectory("  ", "/fallback"));
        Assert.Equal(absolute, PlatformPaths.ResolveDirectory(absolute, "/fallback"));
        Assert.True(Path.IsPathRooted(PlatformPaths.ResolveDirectory("reports", "/fallback")));
    }

    [Fact]
    public void Configured_files_resolve_against_the_base_and_name_a_file_in_a_directory()
    {
        var baseDirectory = Directory.CreateTempSubdirectory("netmon-config").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(baseDirectory, "certs"));

            // A name that does not exist becomes a file in the base, an existing directory gets
            // the default file name appended, and a trailing slash is treated as a directory even
            // when it does not exist.
            Assert.Equal(Path.Combine(baseDirectory, "site.pfx"), PlatformPaths.ResolveFile("site.pfx", "netmon.pfx", baseDirectory));
            Assert.Equal(Path.Combine(baseDirectory, "certs", "netmon.pfx"), PlatformPaths.ResolveFile("certs", "netmon.pfx", baseDirectory));
            Assert.Equal(Path.Combine(baseDirectory, "new", "netmon.pfx"), PlatformPaths.ResolveFile("new/", "netmon.pfx", baseDirectory));
        }
        finally
        {
            Directory.Delete(baseDirectory, recursive: true);
        }
    }
}
