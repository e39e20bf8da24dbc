using System;

namespace NetMon.Web.Api;

/// <param name="ExpiresUtc">Kiedy token wygasa (UTC). null = bez expiry.</param>
public sealed record UserApiTokenRequest(
    DateTime? ExpiresUtc
);

/// <param name="Token">Wygenerowany token.</param>
/// <param name="ExpiresUtc">Kiedy token wygasa (UTC); null jeśli bez expiry.</param>
public sealed record UserApiTokenResponse(
    string Token,
    DateTime? ExpiresUtc
);
