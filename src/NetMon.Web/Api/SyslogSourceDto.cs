namespace NetMon.Web.Api;

/// <summary>One row in the "top sources" rollup.</summary>
public sealed record SyslogSourceDto(int? DeviceId, string SourceIp, int Count);
