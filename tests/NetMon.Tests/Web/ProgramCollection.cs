namespace NetMon.Tests.Web;

/// <summary>
/// Every test class that starts the program (WebApplicationFactory&lt;Program&gt;) belongs here, so the
/// hosts start one after another: Program.cs sets up Serilog's static bootstrap logger, which a
/// second host starting at the same moment finds already frozen.
/// </summary>
[CollectionDefinition("Program")]
public sealed class ProgramCollection;
