/*
 * Exception type with only a parameterless constructor and no message.
 */
using System;

namespace LanriNia.Common;

internal class SubscriptionExpiredException : Exception
{
    public SubscriptionExpiredException() { }
}
