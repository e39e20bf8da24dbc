namespace NetMon.Web.Api;

/// <summary>
/// Device import result – how many rows were imported
/// and which source file was read.
/// </summary>
public sealed record DeviceImportResponse(
    int Imported,
    string FileName);
