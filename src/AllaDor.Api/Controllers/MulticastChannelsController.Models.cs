/*
 * Request bodies for the multicast channel endpoints: create and rename carry only a name, and the
 * address update carries a host and port.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;

namespace AllaDor.Api.Controllers;

public sealed record CreateMulticastChannelRequest(string Name);
public sealed record RenameMulticastChannelRequest(string Name);
public sealed record UpdateMulticastChannelAddressRequest(string Host, int Port);
