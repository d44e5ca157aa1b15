/*
 * Device POST outcome: dropped-connection flag, HTTP status and response body.
 */
using System.Net;

namespace AllaDor.Device.Http;

internal readonly record struct SylaraOpenHttpResult(
    bool ConnectionDropped,
    HttpStatusCode Status,
    string Body);
