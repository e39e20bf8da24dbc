using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Common;

/// <summary>One row of the enterprise-OID vendor registry.</summary>
public readonly record struct VendorEntry(
    string Prefix,
    string VendorName,
    DeviceVendor Vendor,
    DeviceCategory DefaultCategory);
