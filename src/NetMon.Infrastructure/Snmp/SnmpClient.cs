using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Infrastructure.Snmp;

/// <summary>
/// <see cref="ISnmpClient"/> over UDP with the project's own BER codec: v1, v2c and v3 (USM).
/// Each call uses a socket of its own; a request is sent 1 + <see cref="SnmpTarget.Retries"/> times,
/// each waiting <see cref="SnmpTarget.TimeoutMs"/> for the matching answer, after which the call
/// reports <see cref="SnmpErrorKind.Timeout"/>.
/// <para>
/// v3: the agent's engine id, boots and time are discovered once per host and port (a request
/// with no user, answered by a usmStatsUnknownEngineIDs report) and kept, with the time advanced
/// locally; a usmStatsNotInTimeWindows report resynchronises and the request is sent again. A
/// target's <see cref="SnmpTarget.EngineId"/> (hex) is taken as the engine id instead of
/// discovering it. Reports of unknown user names, wrong digests, decryption errors and unsupported
/// security levels, and an answer whose digest or encryption does not check out, are
/// <see cref="SnmpErrorKind.Authentication"/>. Targets come from ICredentialResolver, which has
/// already expanded "Auto" protocols into concrete ones.
/// </para>
/// <para>
/// Cancellation through the token is reported as <see cref="SnmpErrorKind.Cancelled"/> by the calls
/// that return a response; <see cref="WalkTableAsync"/>, which has no place for an error, throws
/// <see cref="OperationCanceledException"/>.
/// </para>
/// </summary>
public sealed class SnmpClient : ISnmpClient
{
    private const string SysDescr = "1.3.6.1.2.1.1.1.0";
    private const string SysObjectId = "1.3.6.1.2.1.1.2.0";
    private const string SysUpTime = "1.3.6.1.2.1.1.3.0";
    private const string SysName = "1.3.6.1.2.1.1.5.0";

    private const string UsmStats = "1.3.6.1.6.3.15.1.1";
    private const string UnsupportedSecLevels = UsmStats + ".1.0";
    private const string NotInTimeWindows = UsmStats + ".2.0";
    private const string UnknownUserNames = UsmStats + ".3.0";
    private const string UnknownEngineIds = UsmStats + ".4.0";
    private const string WrongDigests = UsmStats + ".5.0";
    private const string DecryptionErrors = UsmStats + ".6.0";

    /// <summary>v1 error-status noSuchName, which in a GETNEXT walk means the end of the MIB.</summary>
    private const int NoSuchName = 2;

    private static readonly string[] ErrorNames =
    [
        "noError", "tooBig", "noSuchName", "badValue", "readOnly", "genErr", "noAccess", "wrongType",
        "wrongLength", "wrongEncoding", "wrongValue", "noCreation", "inconsistentValue",
        "resourceUnavailable", "commitFailed", "undoFailed", "authorizationError", "notWritable",
        "inconsistentName"
    ];

    private readonly ConcurrentDictionary<string, EngineState> _engines = new(StringComparer.Ordinal);
    private readonly Usm _usm = new();
    private int _requestId = RandomNumberGenerator.GetInt32(1, int.MaxValue / 2);

    public async Task<SnmpResponse> GetAsync(SnmpTarget target, IReadOnlyList<string> oids, CancellationToken ct = default) =>
        await RequestAsync(target, SnmpPduType.Get, Nulls(oids), 0, 0, ct);

    public async Task<SnmpVarBind> GetOneAsync(SnmpTarget target, string oid, CancellationToken ct = default)
    {
        var response = await GetAsync(target, [oid], ct);
        if (!response.Success) return new SnmpVarBind(OidHelper.Normalize(oid), SnmpDataType.Null, null, response.Error ?? response.ErrorKind.ToString());
        return response.VarBinds.Count > 0
            ? response.VarBinds[0]
            : new SnmpVarBind(OidHelper.Normalize(oid), SnmpDataType.Null, null, "The response held no var bind.");
    }

    public async Task<SnmpResponse> GetNextAsync(SnmpTarget target, IReadOnlyList<string> oids, CancellationToken ct = default) =>
        await RequestAsync(target, SnmpPduType.GetNext, Nulls(oids), 0, 0, ct);

    /// <summary>GETBULK with no non-repeaters. SNMPv1 has no GETBULK, so a v1 target gets one GETNEXT.</summary>
    public async Task<SnmpResponse> GetBulkAsync(SnmpTarget target, IReadOnlyList<string> oids, int maxRepetitions, CancellationToken ct = default) =>
        target.Version == SnmpVersion.V1
            ? await RequestAsync(target, SnmpPduType.GetNext, Nulls(oids), 0, 0, ct)
            : await RequestAsync(target, SnmpPduType.GetBulk, Nulls(oids), 0, Math.Max(1, maxRepetitions), ct);

    /// <summary>
    /// Every instance strictly below <paramref name="rootOid"/>, by GETBULK (v2c, v3) or GETNEXT
    /// (v1). The walk ends at the first OID outside the subtree, at endOfMibView or v1's
    /// noSuchName, or at an OID that does not increase (an agent looping). A failure part-way
    /// returns the var binds read so far with Success false.
    /// </summary>
    public async Task<SnmpResponse> WalkAsync(SnmpTarget target, string rootOid, CancellationToken ct = default)
    {
        using var session = new Session(this, target);
        return await WalkAsync(session, OidHelper.Normalize(rootOid), ct);
    }

    /// <summary>
    /// Walks each column in turn and files every instance under its column (as the caller spelled
    /// it) and its index suffix. A column that fails to a timeout, network or authentication error
    /// ends the table walk with the rows read so far; other failures only skip that column.
    /// </summary>
    public async Task<SnmpTable> WalkTableAsync(SnmpTarget target, IReadOnlyList<string> columnOids, CancellationToken ct = default)
    {
        var table = new SnmpTable();
        using var session = new Session(this, target);
        foreach (var column in columnOids)
        {
            var normalized = OidHelper.Normalize(column);
            var response = await WalkAsync(session, normalized, ct);
            foreach (var vb in response.VarBinds)
            {
                var index = OidHelper.SuffixAfter(vb.Oid, normalized);
                if (index is not null) table.Add(column, index, vb);
            }
            if (response.ErrorKind == SnmpErrorKind.Cancelled) ct.ThrowIfCancellationRequested();
            if (response.ErrorKind is SnmpErrorKind.Timeout or SnmpErrorKind.Network or SnmpErrorKind.Authentication) break;
        }
        return table;
    }

    public async Task<SnmpResponse> SetAsync(SnmpTarget target, IReadOnlyList<SnmpVarBind> varBinds, CancellationToken ct = default) =>
        await RequestAsync(target, SnmpPduType.Set,
            varBinds.Select(v => v with { Oid = OidHelper.Normalize(v.Oid) }).ToList(), 0, 0, ct);

    /// <summary>GET of sysDescr.0, sysObjectID.0, sysUpTime.0 and sysName.0.</summary>
    public Task<SnmpResponse> ProbeAsync(SnmpTarget target, CancellationToken ct = default) =>
        GetAsync(target, [SysDescr, SysObjectId, SysUpTime, SysName], ct);

    private static List<SnmpVarBind> Nulls(IEnumerable<string> oids) =>
        oids.Select(o => new SnmpVarBind(OidHelper.Normalize(o), SnmpDataType.Null, null)).ToList();

    private async Task<SnmpResponse> RequestAsync(SnmpTarget target, SnmpPduType type, List<SnmpVarBind> varBinds,
        int errorStatus, int errorIndex, CancellationToken ct)
    {
        using var session = new Session(this, target);
        return await session.ExchangeAsync(type, varBinds, errorStatus, errorIndex, ct);
    }

    private static async Task<SnmpResponse> WalkAsync(Session session, string root, CancellationToken ct)
    {
        var collected = new List<SnmpVarBind>();
        var bulk = session.Target.Version != SnmpVersion.V1;
        var repetitions = session.Target.MaxRepetitions > 0 ? session.Target.MaxRepetitions : 25;
        var last = root;
        while (true)
        {
            var response = bulk
                ? await session.ExchangeAsync(SnmpPduType.GetBulk, Nulls([last]), 0, repetitions, ct)
                : await session.ExchangeAsync(SnmpPduType.GetNext, Nulls([last]), 0, 0, ct);
            if (!response.Success)
            {
                return session.LastErrorStatus == NoSuchName && !bulk
                    ? new SnmpResponse { Success = true, VarBinds = collected }
                    : response with { VarBinds = collected };
            }
            if (response.VarBinds.Count == 0) break;
            foreach (var vb in response.VarBinds)
            {
                if (vb.Type == SnmpDataType.EndOfMibView || !OidHelper.IsUnder(vb.Oid, root) || Oid.Compare(vb.Oid, last) <= 0)
                    return new SnmpResponse { Success = true, VarBinds = collected };
                collected.Add(vb);
                last = vb.Oid;
            }
        }
        return new SnmpResponse { Success = true, VarBinds = collected };
    }

    private static SnmpResponse Fail(SnmpErrorKind kind, string error) => new() { Success = false, ErrorKind = kind, Error = error };

    private int NextId() => Interlocked.Increment(ref _requestId) & int.MaxValue;

    /// <summary>An agent's engine as last heard: the time advances locally from <see cref="Heard"/>.</summary>
    private sealed record EngineState(byte[] EngineId, int Boots, int Time, long Heard)
    {
        public int TimeNow => (int)Math.Min(int.MaxValue, Time + (long)Stopwatch.GetElapsedTime(Heard).TotalSeconds);
    }

    /// <summary>One call against one target: its socket, the resolved address, the engine it uses.</summary>
    private sealed class Session(SnmpClient client, SnmpTarget target) : IDisposable
    {
        private Socket? _socket;
        private IPEndPoint? _endpoint;
        private readonly byte[] _buffer = new byte[65535];

        public SnmpTarget Target { get; } = target;

        /// <summary>The error-status of the last response, so a v1 walk can tell noSuchName (its end) from failure.</summary>
        public int LastErrorStatus { get; private set; }

        public void Dispose() => _socket?.Dispose();

        public async Task<SnmpResponse> ExchangeAsync(SnmpPduType type, List<SnmpVarBind> varBinds, int errorStatus,
            int errorIndex, CancellationToken ct)
        {
            LastErrorStatus = 0;
            try
            {
                var error = await ConnectAsync(ct);
                if (error is not null) return error;
                var pdu = new SnmpPdu
                {
                    Type = type,
                    RequestId = client.NextId(),
                    ErrorStatus = errorStatus,
                    ErrorIndex = errorIndex,
                    VarBinds = varBinds
                };
                var (answer, failure) = Target.Version == SnmpVersion.V3
                    ? await ExchangeV3Async(pdu, ct)
                    : await SendReceiveAsync(() => CommunityMessage(pdu), m => Matches(m, pdu), ct);
                if (failure is not null) return failure;
                return Interpret(answer!.Pdu!);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return Fail(SnmpErrorKind.Cancelled, "The operation was cancelled.");
            }
            catch (SocketException ex)
            {
                return Fail(SnmpErrorKind.Network, $"{Target}: {ex.Message}");
            }
            catch (Exception ex) when (ex is BerException or FormatException or InvalidCastException or OverflowException
                                           or ArgumentException or CryptographicException)
            {
                // Only the request can get here (answers that do not decode are skipped): a value
                // that does not fit its type, an OID that is not numeric, a key the cipher refuses.
                return Fail(SnmpErrorKind.Unknown, "The request could not be encoded: " + ex.Message);
            }
        }

        private SnmpResponse Interpret(SnmpPdu response)
        {
            LastErrorStatus = response.ErrorStatus;
            if (response.ErrorStatus == 0)
                return new SnmpResponse { Success = true, ErrorKind = SnmpErrorKind.None, VarBinds = response.VarBinds };

            var name = response.ErrorStatus >= 0 && response.ErrorStatus < ErrorNames.Length ? ErrorNames[response.ErrorStatus] : "error " + response.ErrorStatus;
            var at = response.ErrorIndex > 0 && response.ErrorIndex <= response.VarBinds.Count
                ? $" at {response.VarBinds[response.ErrorIndex - 1].Oid}"
                : string.Empty;
            var kind = response.ErrorStatus switch
            {
                NoSuchName => SnmpErrorKind.NoSuchObject,
                16 => SnmpErrorKind.Authentication, // authorizationError: the access control refused it
                _ => SnmpErrorKind.AgentError
            };
            return new SnmpResponse
            {
                Success = false,
                ErrorKind = kind,
                Error = $"The agent answered {name} ({response.ErrorStatus}){at}.",
                VarBinds = response.VarBinds
            };
        }

        private async Task<SnmpResponse?> ConnectAsync(CancellationToken ct)
        {
            if (_socket is not null) return null;
            if (string.IsNullOrWhiteSpace(Target.Host)) return Fail(SnmpErrorKind.Network, "The target has no host.");
            if (!IPAddress.TryParse(Target.Host.Trim(), out var address))
            {
                try
                {
                    var addresses = await Dns.GetHostAddressesAsync(Target.Host.Trim(), ct);
                    address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
                }
                catch (SocketException ex)
                {
                    return Fail(SnmpErrorKind.Network, $"{Target.Host} could not be resolved: {ex.Message}");
                }
                if (address is null) return Fail(SnmpErrorKind.Network, $"{Target.Host} has no address.");
            }
            _endpoint = new IPEndPoint(address, Target.Port > 0 ? Target.Port : 161);
            _socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            return null;
        }

        private SnmpMessage CommunityMessage(SnmpPdu pdu) => new()
        {
            Version = Target.Version,
            Community = Encoding.UTF8.GetBytes(Target.Community ?? string.Empty),
            Pdu = pdu
        };

        private static bool Matches(SnmpMessage answer, SnmpPdu request) =>
            answer.Pdu is { Type: SnmpPduType.Response } pdu && pdu.RequestId == request.RequestId;

        /// <summary>
        /// Sends the message built by <paramref name="build"/> (again on each retry, so a v3 message
        /// carries the current engine time) and waits for a datagram that decodes and matches.
        /// </summary>
        private async Task<(SnmpMessage? Answer, SnmpResponse? Failure)> SendReceiveAsync(Func<SnmpMessage> build,
            Func<SnmpMessage, bool> matches, CancellationToken ct, Func<SnmpMessage, byte[]>? encode = null)
        {
            var attempts = 1 + Math.Max(0, Target.Retries);
            var timeout = TimeSpan.FromMilliseconds(Target.TimeoutMs > 0 ? Target.TimeoutMs : 2000);
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                var message = build();
                var bytes = encode is null ? message.Encode() : encode(message);
                await _socket!.SendToAsync(bytes, SocketFlags.None, _endpoint!, ct);

                using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                wait.CancelAfter(timeout);
                try
                {
                    while (true)
                    {
                        var received = await _socket.ReceiveFromAsync(_buffer, SocketFlags.None,
                            new IPEndPoint(_endpoint!.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0),
                            wait.Token);
                        SnmpMessage answer;
                        try
                        {
                            answer = SnmpMessage.Decode(_buffer.AsSpan(0, received.ReceivedBytes).ToArray());
                        }
                        catch (BerException)
                        {
                            continue;
                        }
                        if (matches(answer)) return (answer, null);
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // This attempt timed out; the next one sends again.
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // An ICMP port unreachable from an earlier send: nothing listens, wait it out.
                    await Task.Delay(timeout, ct);
                }
            }
            return (null, Fail(SnmpErrorKind.Timeout, $"{Target}: no answer within {attempts} x {timeout.TotalMilliseconds:0} ms."));
        }

        // ------------------------------------------------------------------ v3

        private async Task<(SnmpMessage? Answer, SnmpResponse? Failure)> ExchangeV3Async(SnmpPdu pdu, CancellationToken ct)
        {
            var key = _endpoint!.ToString();
            var auth = Target.SecurityLevel is SnmpSecurityLevel.AuthNoPriv or SnmpSecurityLevel.AuthPriv;
            var priv = Target.SecurityLevel == SnmpSecurityLevel.AuthPriv;
            if (auth && (Target.AuthProtocol is SnmpAuthProtocol.None or SnmpAuthProtocol.Auto || string.IsNullOrEmpty(Target.AuthPassphrase)))
                return (null, Fail(SnmpErrorKind.Authentication, "The v3 target names no authentication protocol or passphrase."));
            if (priv && (Target.PrivacyProtocol is SnmpPrivacyProtocol.None or SnmpPrivacyProtocol.Auto || string.IsNullOrEmpty(Target.PrivacyPassphrase)))
                return (null, Fail(SnmpErrorKind.Authentication, "The v3 target names no privacy protocol or passphrase."));

            if (!client._engines.TryGetValue(key, out var engine))
            {
                if (ParseEngineId(Target.EngineId) is { } configured)
                {
                    engine = new EngineState(configured, 0, 0, Stopwatch.GetTimestamp());
                }
                else
                {
                    var (discovered, failure) = await DiscoverAsync(ct);
                    if (failure is not null) return (null, failure);
                    engine = discovered!;
                }
                client._engines[key] = engine;
            }

            // One more round after learning a new engine id or time from a report, and one after that.
            for (var round = 0; round < 3; round++)
            {
                var current = engine;
                var messageId = client.NextId();
                var (answer, failure) = await SendReceiveAsync(
                    () => V3Message(pdu, current, messageId, auth, priv),
                    m => m.Version == SnmpVersion.V3 && m.MessageId == messageId,
                    ct,
                    m => Protect(m, current, auth, priv));
                if (failure is not null) return (null, failure);

                var a = answer!;
                if (Unprotect(a, auth, priv) is { } securityFailure) return (null, Fail(SnmpErrorKind.Authentication, securityFailure));
                if ((a.Flags & SnmpMessage.FlagAuth) != 0)
                {
                    // An authenticated answer carries the engine's current boots and time.
                    engine = new EngineState(a.EngineId, a.EngineBoots, a.EngineTime, Stopwatch.GetTimestamp());
                    client._engines[key] = engine;
                }

                if (a.Pdu!.Type != SnmpPduType.Report)
                {
                    return a.Pdu.Type == SnmpPduType.Response
                        ? (a, null)
                        : (null, Fail(SnmpErrorKind.Unknown, $"The agent answered with a {a.Pdu.Type} PDU."));
                }

                var report = a.Pdu.VarBinds.FirstOrDefault()?.Oid ?? string.Empty;
                switch (report)
                {
                    case UnknownEngineIds when !a.EngineId.AsSpan().SequenceEqual(current.EngineId) && a.EngineId.Length > 0:
                    case NotInTimeWindows:
                        engine = new EngineState(a.EngineId, a.EngineBoots, a.EngineTime, Stopwatch.GetTimestamp());
                        client._engines[key] = engine;
                        continue;
                    case UnknownUserNames:
                    case WrongDigests:
                    case DecryptionErrors:
                    case UnsupportedSecLevels:
                        return (null, Fail(SnmpErrorKind.Authentication, $"The agent rejected the v3 credential ({ReportName(report)})."));
                    default:
                        return (null, Fail(SnmpErrorKind.AgentError, $"The agent answered with a report ({ReportName(report)})."));
                }
            }
            return (null, Fail(SnmpErrorKind.Authentication, "The agent kept reporting the engine id or time out of step."));
        }

        /// <summary>
        /// Checks an answer's digest and decrypts its scoped PDU; the reason it fails, or null. A
        /// report of a security failure comes back unauthenticated and is taken as it is.
        /// </summary>
        private string? Unprotect(SnmpMessage answer, bool auth, bool priv)
        {
            if ((answer.Flags & SnmpMessage.FlagAuth) == 0)
            {
                if (answer.Pdu is null) return "The answer is encrypted but not authenticated.";
                return auth && answer.Pdu.Type != SnmpPduType.Report ? "The agent answered without authentication." : null;
            }
            if (!auth) return "The agent answered with authentication the request did not use.";
            var authKey = client._usm.AuthKey(Target.AuthProtocol, Target.AuthPassphrase!, answer.EngineId);
            if (!Usm.Verify(answer.Encoded, answer.AuthParametersOffset, answer.AuthParameters, Target.AuthProtocol, authKey))
                return "The answer's digest does not match the authentication key.";
            if (answer.EncryptedPdu is null) return null;
            if (!priv || (answer.Flags & SnmpMessage.FlagPriv) == 0) return "The agent answered with encryption the request did not use.";
            try
            {
                var privKey = client._usm.PrivKey(Target.AuthProtocol, Target.PrivacyProtocol, Target.PrivacyPassphrase!, answer.EngineId);
                answer.ReadScopedPdu(Usm.Decrypt(Target.PrivacyProtocol, privKey, answer.EngineBoots, answer.EngineTime,
                    answer.PrivParameters, answer.EncryptedPdu));
                return null;
            }
            catch (Exception ex) when (ex is CryptographicException or BerException)
            {
                return "The answer could not be decrypted with the privacy key.";
            }
        }

        /// <summary>RFC 3414 4: an unauthenticated request with no engine id and no user, answered by a report.</summary>
        private async Task<(EngineState?, SnmpResponse?)> DiscoverAsync(CancellationToken ct)
        {
            var messageId = client.NextId();
            var probe = new SnmpMessage
            {
                Version = SnmpVersion.V3,
                MessageId = messageId,
                Flags = SnmpMessage.FlagReportable,
                Pdu = new SnmpPdu { Type = SnmpPduType.Get, RequestId = client.NextId() }
            };
            var (answer, failure) = await SendReceiveAsync(() => probe, m => m.Version == SnmpVersion.V3 && m.MessageId == messageId, ct);
            if (failure is not null) return (null, failure);
            if (answer!.EngineId.Length == 0)
                return (null, Fail(SnmpErrorKind.AgentError, "The agent did not reveal its engine id."));
            return (new EngineState(answer.EngineId, answer.EngineBoots, answer.EngineTime, Stopwatch.GetTimestamp()), null);
        }

        private SnmpMessage V3Message(SnmpPdu pdu, EngineState engine, int messageId, bool auth, bool priv) => new()
        {
            Version = SnmpVersion.V3,
            MessageId = messageId,
            Flags = (byte)(SnmpMessage.FlagReportable | (auth ? SnmpMessage.FlagAuth : 0) | (priv ? SnmpMessage.FlagPriv : 0)),
            EngineId = engine.EngineId,
            EngineBoots = engine.Boots,
            EngineTime = engine.TimeNow,
            UserName = Encoding.UTF8.GetBytes(Target.SecurityName ?? string.Empty),
            AuthParameters = auth ? new byte[Usm.DigestLength(Target.AuthProtocol)] : [],
            ContextEngineId = engine.EngineId,
            ContextName = Encoding.UTF8.GetBytes(Target.ContextName ?? string.Empty),
            Pdu = pdu
        };

        /// <summary>Encrypts the scoped PDU and signs the message as the security level asks.</summary>
        private byte[] Protect(SnmpMessage message, EngineState engine, bool auth, bool priv)
        {
            if (priv)
            {
                var privKey = client._usm.PrivKey(Target.AuthProtocol, Target.PrivacyProtocol, Target.PrivacyPassphrase!, engine.EngineId);
                message.EncryptedPdu = client._usm.Encrypt(Target.PrivacyProtocol, privKey, message.EngineBoots, message.EngineTime,
                    message.EncodeScopedPdu(), out var salt);
                message.PrivParameters = salt;
            }
            var bytes = message.Encode();
            if (auth)
            {
                // Decoding the encoded message is the plainest way to find where the digest goes.
                var offset = SnmpMessage.Decode(bytes).AuthParametersOffset;
                Usm.Sign(bytes, offset, Target.AuthProtocol, client._usm.AuthKey(Target.AuthProtocol, Target.AuthPassphrase!, engine.EngineId));
            }
            return bytes;
        }

        private static string ReportName(string oid) => oid switch
        {
            UnsupportedSecLevels => "usmStatsUnsupportedSecLevels",
            NotInTimeWindows => "usmStatsNotInTimeWindows",
            UnknownUserNames => "usmStatsUnknownUserNames",
            UnknownEngineIds => "usmStatsUnknownEngineIDs",
            WrongDigests => "usmStatsWrongDigests",
            DecryptionErrors => "usmStatsDecryptionErrors",
            "" => "no var bind",
            _ => oid
        };

        /// <summary>Hex digits, optionally with a 0x prefix and colon, space or dash separators; null when absent or not hex.</summary>
        private static byte[]? ParseEngineId(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var hex = new string(text.Trim().Where(c => c is not (':' or ' ' or '-')).ToArray());
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex[2..];
            try
            {
                return hex.Length is > 0 and <= 64 ? Convert.FromHexString(hex) : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
