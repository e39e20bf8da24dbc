/*
 * Names four HTTPS certificate sources, which take default values zero through three.
 */
using Microsoft.AspNetCore.Http.Extensions;

namespace NetMon.Web.Hosting;

internal enum HttpsCertificateSource
{
    Configured,
    SelfSigned,
    Developer,
    None,
}
